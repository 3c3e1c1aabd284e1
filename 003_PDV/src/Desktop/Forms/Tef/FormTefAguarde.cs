/*
 * Shows one interactive SiTef step described by a TefFuncaoInterativa. It is a plain message with
 * only an OK button when the data type is neither Numeric nor Currency, and an input box
 * otherwise. Confirmar checks and normalizes the typed text and stores it in Resposta. Cancelar
 * sets Interromper, so the caller can tell a cancel apart from a confirmation. Through KeyPreview,
 * Enter and Escape reach these two methods from any control.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using PDV.Integrations.Tef;

namespace PDV.Desktop.Forms.Tef;

/// <summary>
/// Tela do SiTef para mensagem que aguarda o operador (comando 22) e para entrada de número ou
/// valor (comandos 30 e 34), com os tamanhos mínimo e máximo pedidos pelo SiTef.
/// </summary>
public class FormTefAguarde : Form
{
    private readonly TefFuncaoInterativa _funcao;
    private readonly TextBox? _txt;
    private readonly Label _lblErro;
    private static readonly CultureInfo PtBr = new("pt-BR");

    /// <summary>Texto digitado (valor no formato 0,00 quando é moeda).</summary>
    public string? Resposta { get; private set; }

    /// <summary>
    /// True only after Cancelar; stays false when the operator confirms.
    /// </summary>
    public bool Interromper { get; private set; }

    public FormTefAguarde(TefFuncaoInterativa f)
    {
        _funcao = f;
        // Input mode decides the sizes and positions, the label text, and whether the text box and
        // cancel button exist.
        bool entrada = f.DataType == TefDataTypeEnum.Numeric || f.DataType == TefDataTypeEnum.Currency;

        Text = "TEF";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(480, entrada ? 250 : 200);
        BackColor = Color.FromArgb(30, 30, 50);
        Font = new Font("Segoe UI", 11f);
        KeyPreview = true;

        var lblMensagem = new Label
        {
            Text = entrada ? f.Titulo : (string.IsNullOrWhiteSpace(f.Mensagem) ? "Aguarde ....." : f.Mensagem),
            Font = new Font("Segoe UI", 13f, FontStyle.Bold),
            ForeColor = Color.White,
            TextAlign = ContentAlignment.MiddleCenter,
            Location = new Point(20, 16),
            Size = new Size(440, entrada ? 70 : 110)
        };
        Controls.Add(lblMensagem);

        _lblErro = new Label
        {
            ForeColor = Color.FromArgb(255, 160, 150),
            Location = new Point(20, entrada ? 136 : 126),
            Size = new Size(440, 22),
            TextAlign = ContentAlignment.MiddleCenter
        };
        Controls.Add(_lblErro);

        if (entrada)
        {
            _txt = new TextBox
            {
                Location = new Point(90, 94),
                Size = new Size(300, 36),
                Font = new Font("Segoe UI", 16f, FontStyle.Bold),
                TextAlign = HorizontalAlignment.Center,
                BackColor = Color.FromArgb(50, 50, 70),
                ForeColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle
            };
            // Only numeric input is capped while typing; currency text is reformatted in
            // Confirmar, so its length is checked after formatting.
            if (f.TamanhoMaximo > 0 && f.DataType == TefDataTypeEnum.Numeric)
                _txt.MaxLength = f.TamanhoMaximo;
            Controls.Add(_txt);
        }

        var btnOk = FormTefMenu.CriarBotao(entrada ? "✔ ENTER - Confirmar" : "✔ ENTER - OK",
            Color.FromArgb(27, 94, 32), new Point(entrada ? 130 : 160, entrada ? 180 : 150));
        btnOk.Click += (_, _) => Confirmar();
        Controls.Add(btnOk);

        if (entrada)
        {
            var btnCancelar = FormTefMenu.CriarBotao("✖ ESC - Cancelar", Color.FromArgb(183, 28, 28), new Point(300, 180));
            btnCancelar.Click += (_, _) => Cancelar();
            Controls.Add(btnCancelar);
        }

        KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Confirmar(); }
            else if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; Cancelar(); }
        };
        // In message-only mode there is no text box, so the null-conditional skips the focus call.
        Shown += (_, _) => _txt?.Focus();
    }

    private void Confirmar()
    {
        // Message-only mode just acknowledges the message, and Resposta stays null.
        if (_txt == null)
        {
            DialogResult = DialogResult.OK;
            return;
        }

        var texto = _txt.Text.Trim();
        if (_funcao.DataType == TefDataTypeEnum.Currency)
        {
            // Dots become commas before the pt-BR parse, so "10.5" and "10,5" both give 10.5,
            // which is then rewritten as "10,50".
            if (!decimal.TryParse(texto.Replace('.', ','), NumberStyles.Number, PtBr, out var valor) || valor < 0)
            {
                _lblErro.Text = "Informe um valor válido (ex.: 10,50).";
                return;
            }
            texto = valor.ToString("0.00", PtBr);
        }
        else if (!texto.All(char.IsDigit))
        {
            _lblErro.Text = "Informe apenas números.";
            return;
        }

        // Length is counted on the final text, so "10,50" counts 5; an empty entry passes the
        // digit test but fails here when TamanhoMinimo is above 0, and a TamanhoMaximo of 0 means
        // no upper limit.
        if (texto.Length < _funcao.TamanhoMinimo || (_funcao.TamanhoMaximo > 0 && texto.Length > _funcao.TamanhoMaximo))
        {
            _lblErro.Text = $"Informe de {_funcao.TamanhoMinimo} a {_funcao.TamanhoMaximo} caracteres.";
            return;
        }

        Resposta = texto;
        Interromper = false;
        DialogResult = DialogResult.OK;
    }

    /// <summary>
    /// Reached from the cancel button or from Escape, including in message-only mode where no
    /// cancel button exists.
    /// </summary>
    private void Cancelar()
    {
        Interromper = true;
        DialogResult = DialogResult.Cancel;
    }
}
