using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using PDV.Integrations.Tef;

namespace PDV.Desktop.Forms.Tef;

/// <summary>
/// Menu interativo do SiTef (comando 21): lista os itens "código:texto" sob o título e devolve o
/// código escolhido. Cancelar (ESC) fecha com Cancel, e o TefFormHandler interrompe a transação.
/// </summary>
public class FormTefMenu : Form
{
    private readonly ListBox _lista;

    /// <summary>Código do item escolhido (o texto antes de ':').</summary>
    public string? RespostaSelecionada { get; private set; }

    public bool Interromper { get; private set; }

    public FormTefMenu(TefFuncaoInterativa f)
    {
        Text = "TEF";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(520, 400);
        BackColor = Color.FromArgb(30, 30, 50);
        Font = new Font("Segoe UI", 11f);
        KeyPreview = true;

        var lblTitulo = new Label
        {
            Text = string.IsNullOrWhiteSpace(f.Titulo) ? "TEF - Selecione uma opção" : f.Titulo,
            Font = new Font("Segoe UI", 13f, FontStyle.Bold),
            ForeColor = Color.White,
            TextAlign = ContentAlignment.MiddleCenter,
            Dock = DockStyle.Top,
            Height = 56
        };

        _lista = new ListBox
        {
            Location = new Point(20, 66),
            Size = new Size(480, 260),
            IntegralHeight = false,
            BackColor = Color.FromArgb(50, 50, 70),
            ForeColor = Color.White,
            BorderStyle = BorderStyle.None
        };
        _lista.Items.AddRange(f.ItensMenu.Cast<object>().ToArray());
        // The first item is preselected, so Enter confirms it without a click.
        if (_lista.Items.Count > 0) _lista.SelectedIndex = 0;
        _lista.DoubleClick += (_, _) => Confirmar();

        var btnOk = CriarBotao("✔ ENTER - Confirmar", Color.FromArgb(27, 94, 32), new Point(170, 340));
        btnOk.Click += (_, _) => Confirmar();
        var btnCancelar = CriarBotao("✖ ESC - Cancelar", Color.FromArgb(183, 28, 28), new Point(340, 340));
        btnCancelar.Click += (_, _) => Cancelar();

        KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Confirmar(); }
            else if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; Cancelar(); }
        };

        Controls.Add(lblTitulo);
        Controls.Add(_lista);
        Controls.Add(btnOk);
        Controls.Add(btnCancelar);
    }

    /// <summary>
    /// Shared by the other TEF forms. The size is fixed at 160x44 unless the caller changes it
    /// afterwards.
    /// </summary>
    internal static Button CriarBotao(string texto, Color cor, Point local)
    {
        var btn = new Button
        {
            Text = texto,
            Font = new Font("Segoe UI", 10f, FontStyle.Bold),
            Size = new Size(160, 44),
            Location = local,
            FlatStyle = FlatStyle.Flat,
            BackColor = cor,
            ForeColor = Color.White,
            Cursor = Cursors.Hand
        };
        btn.FlatAppearance.BorderSize = 0;
        return btn;
    }

    private void Confirmar()
    {
        // Without a selection, Enter or OK does nothing and the dialog stays open.
        if (_lista.SelectedItem is not string item) return;
        // "2:Reimpressão" → "2"; um item sem ':' é devolvido inteiro.
        var sep = item.IndexOf(':');
        // sep > 0 rather than >= 0, so an item starting with ':' is returned whole instead of as
        // an empty code.
        RespostaSelecionada = (sep > 0 ? item.Substring(0, sep) : item).Trim();
        Interromper = false;
        DialogResult = DialogResult.OK;
    }

    private void Cancelar()
    {
        Interromper = true;
        DialogResult = DialogResult.Cancel;
    }
}
