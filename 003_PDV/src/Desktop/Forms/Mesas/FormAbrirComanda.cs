/*
 * Shows a small dialog that collects the number of a new comanda, plus an optional customer name
 * and phone, either for a given table or as a standalone comanda. The two-argument constructor
 * stores the list of already open comandas and the table, then builds the controls and pre-fills
 * the number from that list. When OK is clicked the number is checked against the same list. If it
 * is free, the results are left in the public properties for the caller to read once the dialog
 * returns OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using PDV.Core.Domain.Entities;

namespace PDV.Desktop.Forms.Mesas;

[System.ComponentModel.DesignerCategory("Form")]
public class FormAbrirComanda : FormLayoutPadrao
{
    // Campos de dados
    public string NumeroComanda { get; private set; } = string.Empty;
    public string? ClienteNome { get; private set; }
    public string? ClienteFone { get; private set; }

    /// <summary>
    /// Open comandas of the context, used twice: to suggest the next number when the UI is built
    /// and to reject duplicates on OK.
    /// </summary>
    private List<Comanda> _abertas;
    private Mesa? _mesa;

    private NumericUpDown nudNumero = null!;
    private TextBox txtClienteNome = null!;
    private TextBox txtClienteFone = null!;
    private Button btnOk = null!;
    private Button btnCancelar = null!;

    public FormAbrirComanda() { }

    public FormAbrirComanda(List<Comanda> abertas, Mesa? mesa) : this()
    {
        _abertas = abertas;
        _mesa = mesa;
        BuildUi();
    }

    private void BuildUi()
    {
        // The title names the table when there is one; a null table means a standalone comanda.
        Text = _mesa != null ? $"Abrir Comanda — {_mesa.Nome}" : "Nova Comanda Avulsa";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(320, 280);
        MaximizeBox = false;
        MinimizeBox = false;

        // Próximo número após o maior já aberto
        int primeiro = 1;
        // Suggests one more than the highest open number, capped at 9999. Leading zeros are trimmed first, so
        // "007" counts as 7 and the suggestion becomes 8. Numbers that do not parse count as 0,
        // and null numbers are ignored.
        if (_abertas.Any())
        {
            var numeros = _abertas
                .Where(c => c.Comanda_Numero != null)
                .Select(c => int.TryParse(c.Comanda_Numero!.TrimStart('0'), out var n) ? n : 0)
                .ToList();
            // The cap keeps the suggestion inside the NumericUpDown range below, which rejects a
            // Value above Maximum. A highest number of 41 gives 42, and 9999 gives 9998 + 1 =
            // 9999.
            primeiro = numeros.Any() ? Math.Min(numeros.Max(), 9998) + 1 : 1;
        }

        // Running vertical offset: each label/field pair takes its row and advances y for the next
        // one.
        int y = 20;

        var lblNumero = new Label { Text = "Número da comanda:", Location = new Point(15, y), AutoSize = true };
        nudNumero = new NumericUpDown
        {
            Location = new Point(15, y + 20),
            Width = 120,
            Minimum = 1,
            Maximum = 9999,
            Value = primeiro
        };
        y += 58;

        var lblNome = new Label { Text = "Nome do cliente (opcional):", Location = new Point(15, y), AutoSize = true };
        txtClienteNome = new TextBox { Location = new Point(15, y + 20), Width = 270 };
        y += 56;

        var lblFone = new Label { Text = "Telefone (opcional):", Location = new Point(15, y), AutoSize = true };
        txtClienteFone = new TextBox { Location = new Point(15, y + 20), Width = 270, PlaceholderText = "(00) 00000-0000" };
        y += 60;

        btnOk = new Button
        {
            Text = "Abrir Comanda",
            Location = new Point(15, y),
            Size = new Size(130, 34),
            BackColor = Color.FromArgb(56, 142, 60),
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            DialogResult = DialogResult.OK
        };
        btnOk.FlatAppearance.BorderSize = 0;
        btnOk.Click += BtnOk_Click;

        btnCancelar = new Button
        {
            Text = "Cancelar",
            Location = new Point(155, y),
            Size = new Size(130, 34),
            BackColor = Color.FromArgb(97, 97, 97),
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            DialogResult = DialogResult.Cancel
        };
        btnCancelar.FlatAppearance.BorderSize = 0;

        Controls.AddRange(new Control[] { lblNumero, nudNumero, lblNome, txtClienteNome, lblFone, txtClienteFone, btnOk, btnCancelar });
        // Enter triggers the OK button and Esc the cancel button.
        AcceptButton = btnOk;
        CancelButton = btnCancelar;
    }

    private void BtnOk_Click(object sender, EventArgs e)
    {
        var num = (int)nudNumero.Value;
        // Stored numbers are padded to at least three digits: 7 becomes "007", while 1234 stays
        // "1234".
        var numStr = num.ToString().PadLeft(3, '0');

        // Verificar duplicado
        if (_abertas.Any(c => c.Comanda_Numero?.TrimStart('0') == num.ToString()))
        {
            MessageBox.Show($"Comanda {numStr} já está aberta.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // btnOk carries DialogResult.OK, so the form would close after this handler; resetting
            // to None keeps it open for another number.
            DialogResult = DialogResult.None;
            return;
        }

        NumeroComanda = numStr;
        // Whitespace-only input is stored as null rather than an empty string; the same applies to
        // the phone on the next line.
        ClienteNome = txtClienteNome.Text.Trim().Length > 0 ? txtClienteNome.Text.Trim() : null;
        ClienteFone = txtClienteFone.Text.Trim().Length > 0 ? txtClienteFone.Text.Trim() : null;
    }
}
