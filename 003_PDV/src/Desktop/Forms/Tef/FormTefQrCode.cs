using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using PDV.Integrations.Tef;
using QRCoder;

namespace PDV.Desktop.Forms.Tef;

/// <summary>
/// Painel não modal do QR Code (comando 50 do SiTef, ex.: PIX). O SiTef o fecha pelos comandos 51
/// e 52; o botão Cancelar só marca <see cref="Interromper"/>, que o SiTef lê no comando 52.
/// </summary>
public class FormTefQrCode : Form
{
    private readonly Label _lblStatus;
    private readonly Button _btnCancelar;

    public string? Resposta { get; private set; } = "0";

    public bool Interromper { get; private set; }

    public FormTefQrCode(TefFuncaoInterativa f)
    {
        Text = "TEF - QR Code";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ControlBox = false;
        TopMost = true;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(400, 500);
        BackColor = Color.FromArgb(30, 30, 50);
        Font = new Font("Segoe UI", 11f);

        var lblTitulo = new Label
        {
            Text = "Leia o QR Code para pagar",
            Font = new Font("Segoe UI", 13f, FontStyle.Bold),
            ForeColor = Color.White,
            TextAlign = ContentAlignment.MiddleCenter,
            Dock = DockStyle.Top,
            Height = 48
        };

        var picQr = new PictureBox
        {
            Location = new Point(50, 56),
            Size = new Size(300, 300),
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Color.White,
            Image = GerarQrCode(f.Mensagem ?? "")
        };

        _lblStatus = new Label
        {
            Text = "Aguardando pagamento...",
            ForeColor = Color.FromArgb(210, 245, 255),
            TextAlign = ContentAlignment.MiddleCenter,
            Location = new Point(20, 366),
            Size = new Size(360, 40)
        };

        _btnCancelar = FormTefMenu.CriarBotao("✖ Cancelar", Color.FromArgb(183, 28, 28), new Point(120, 420));
        _btnCancelar.Click += (_, _) =>
        {
            Interromper = true;
            Resposta = "";
            _btnCancelar.Enabled = false;
            _lblStatus.Text = "Cancelando...";
        };

        Controls.Add(lblTitulo);
        Controls.Add(picQr);
        Controls.Add(_lblStatus);
        Controls.Add(_btnCancelar);
    }

    private static Image? GerarQrCode(string conteudo)
    {
        if (string.IsNullOrWhiteSpace(conteudo)) return null;
        using var gen = new QRCodeGenerator();
        var data = gen.CreateQrCode(conteudo, QRCodeGenerator.ECCLevel.Q);
        var png = new PngByteQRCode(data).GetGraphic(10);
        using var ms = new MemoryStream(png);
        // Cópia em Bitmap: Image.FromStream exige o stream aberto enquanto a imagem viver.
        using var img = Image.FromStream(ms);
        return new Bitmap(img);
    }
}
