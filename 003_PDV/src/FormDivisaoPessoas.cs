/*
 * Shows a dialog that splits a fixed total among 1 to 20 people. Each person gets an editable
 * amount, and the first person's row is preselected. AtualizarDivisao fills ValoresPorPessoa with
 * an even split and rebuilds the rows. Edits write back into that list, and AtualizarRestante
 * compares the list's sum with the total. Aplicar is enabled only when the sum matches, and it
 * publishes the selected person's share in ValorSelecionado.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

/// <summary>
/// Formulário para divisão de valor por pessoa.
/// Permite informar o total que cada pessoa tem para pagar.
/// </summary>
public class FormDivisaoPessoas : Form
{
    private readonly decimal _totalReceber;
    /// <summary>
    /// Reentrancy flag: while it is true, AtualizarDivisao returns at once and TxtValor_Leave
    /// ignores any Leave event, so rebuilding or refilling rows cannot feed values back into the
    /// list.
    /// </summary>
    private bool _atualizando;
    private Label lblRestante;
    private System.ComponentModel.IContainer components;
    private Panel pnlHeader;
    private Label lblIcone;
    private Label lblTitulo;
    private Panel pnlBody;
    private Panel pnlTotalFaixa;
    private Label lblTotalLabel;
    private Label lblTotalValor;
    private Panel pnlNumPessoas;
    private Label lblNumLabel;
    private NumericUpDown nudPessoas;
    private Button btnIgual;
    private TableLayoutPanel pnlPessoas;
    private Panel pnlFooter;
    private Button btnCancelar;
    private Button btnAplicar;
    public decimal ValorSelecionado { get; private set; }
    public int PessoaSelecionada { get; private set; }
    /// <summary>
    /// One entry per person, indexed by row; each TextBox's Tag holds the index into this list.
    /// </summary>
    public List<decimal> ValoresPorPessoa { get; private set; } = new List<decimal>();

    private int _numPessoas = 1;
    /// <summary>
    /// Comma is the decimal separator in this culture, which the parsing and "F2" formatting rely
    /// on.
    /// </summary>
    private readonly System.Globalization.CultureInfo _ptBR = new System.Globalization.CultureInfo("pt-BR");

    public FormDivisaoPessoas(decimal totalReceber)
    {
        _totalReceber = totalReceber;
        InitializeComponent();

        lblTotalValor.Text = totalReceber.ToString("C", _ptBR);
        // The designer already sets 2, so this likely raises no ValueChanged; the explicit call
        // below builds the first split either way.
        nudPessoas.Value = 2;
        AtualizarDivisao();
    }

    private void AtualizarDivisao()
    {
        if (_atualizando) return;
        _atualizando = true;

        // The NumericUpDown bounds this to 1..20, so the division below never divides by zero.
        _numPessoas = (int)nudPessoas.Value;
        ValoresPorPessoa.Clear();

        // Rounding to cents can leave a remainder; it is pushed onto the first person. Example:
        // 100 / 3 gives 33.33, remainder 100 - 99.99 = 0.01, so the values are 33.34, 33.33,
        // 33.33.
        decimal porPessoa = Math.Round(_totalReceber / _numPessoas, 2);
        decimal diferenca = _totalReceber - (porPessoa * _numPessoas);

        for (int i = 0; i < _numPessoas; i++)
        {
            decimal val = i == 0 ? porPessoa + diferenca : porPessoa;
            ValoresPorPessoa.Add(val);
        }

        ReconstruirLinhas();
        AtualizarRestante();
        _atualizando = false;
    }

    private void ReconstruirLinhas()
    {
        // Discards all rows, including lblRestante, which is recreated at the end; edited values
        // do not survive a change in head count.
        pnlPessoas.Controls.Clear();
        pnlPessoas.RowCount = _numPessoas + 1; // +1 para mostrar o restante no final
        pnlPessoas.RowStyles.Clear();
        // Matches the first RadioButton being checked; radios in the same panel are mutually
        // exclusive, so only one person is selected.
        PessoaSelecionada = 0;

        for (int gi = 0; gi < _numPessoas; gi++)
        {
            int idx = gi; // captura para closure

            pnlPessoas.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));

            var btn = new RadioButton
            {
                Text = $"  Pessoa {gi + 1}",
                Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                ForeColor = Color.FromArgb(20, 20, 80),
                Dock = DockStyle.Fill,
                Margin = new Padding(4, 6, 4, 4),
                Tag = idx,
                Checked = (gi == 0),
                Cursor = Cursors.Hand
            };
            btn.CheckedChanged += (s, e) => { if (btn.Checked) PessoaSelecionada = idx; };
            pnlPessoas.Controls.Add(btn, 0, gi);

            var txt = new TextBox
            {
                Text = ValoresPorPessoa[gi].ToString("F2", _ptBR),
                Font = new Font("Segoe UI", 11f, FontStyle.Bold),
                TextAlign = HorizontalAlignment.Right,
                Dock = DockStyle.Fill,
                Margin = new Padding(4, 8, 4, 4),
                BackColor = Color.White,
                ForeColor = Color.FromArgb(0, 0, 192),
                BorderStyle = BorderStyle.FixedSingle,
                Tag = idx,
                Name = $"txtPessoa{gi}"
            };
            txt.Enter += (s, e) => txt.SelectAll();
            txt.KeyPress += (s, e) =>
            {
                // Allows only digits, both decimal marks and backspace; anything else is
                // swallowed.
                if (!char.IsDigit(e.KeyChar) && e.KeyChar != ',' && e.KeyChar != '.' && e.KeyChar != (char)Keys.Back)
                    e.Handled = true;
            };
            txt.Leave += TxtValor_Leave;
            txt.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Enter)
                {
                    e.SuppressKeyPress = true;
                    // Enter commits the same way as leaving the field, so the total updates
                    // without moving focus.
                    TxtValor_Leave(txt, EventArgs.Empty);
                }
            };
            pnlPessoas.Controls.Add(txt, 1, gi);
        }

        // Linha de rodapé: exibe o restante atual
        pnlPessoas.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
        var lblRestLabel = new Label
        {
            Text = "Restante:",
            Font = new Font("Segoe UI", 9f, FontStyle.Italic),
            ForeColor = Color.FromArgb(150, 150, 150),
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleRight,
            Margin = new Padding(4, 4, 4, 2)
        };
        pnlPessoas.Controls.Add(lblRestLabel, 0, _numPessoas);

        lblRestante = new Label
        {
            Name = "lblRestante",
            Text = "R$ 0,00",
            Font = new Font("Segoe UI", 9f, FontStyle.Bold),
            ForeColor = Color.FromArgb(39, 174, 96),
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleRight,
            Margin = new Padding(4, 4, 8, 2)
        };
        pnlPessoas.Controls.Add(lblRestante, 1, _numPessoas);
    }

    private void TxtValor_Leave(object sender, EventArgs e)
    {
        if (_atualizando) return;
        var txt = (TextBox)sender;
        int idx = (int)txt.Tag;

        // A period is turned into a comma before parsing with pt-BR, so "12.5" and "12,5" both
        // give 12.50. If parsing fails, the stored value is restored.
        if (!decimal.TryParse(txt.Text.Trim().Replace(".", ","), System.Globalization.NumberStyles.Any, _ptBR, out decimal val))
        {
            // Desfaz o valor inválido
            val = ValoresPorPessoa[idx];
        }
        // Clamped to non-negative and cents, so the list always holds 2-decimal values.
        val = Math.Max(0, Math.Round(val, 2));
        ValoresPorPessoa[idx] = val;

        // Recalcula et reformata o campo
        txt.Text = val.ToString("F2", _ptBR);

        AtualizarRestante();
    }

    private void AtualizarRestante()
    {
        decimal totalDigitado = ValoresPorPessoa.Sum();
        decimal diferenca = _totalReceber - totalDigitado;

        // lblRestante exists only after ReconstruirLinhas has run at least once.
        if (lblRestante != null)
        {
            // Values are kept to cents, so any real mismatch is at least 0.01; the half-cent
            // tolerance treats only an exact match as balanced.
            if (Math.Abs(diferenca) < 0.005m)
            {
                lblRestante.Text = "R$ 0,00";
                lblRestante.ForeColor = Color.FromArgb(39, 174, 96); // Verde
                btnAplicar.Enabled = true;
                btnAplicar.BackColor = Color.FromArgb(0, 0, 192);
            }
            else
            {
                lblRestante.Text = diferenca.ToString("C", _ptBR);
                // A positive difference means part of the total is still unassigned; a negative
                // one means the assigned amounts exceed it.
                lblRestante.ForeColor = diferenca > 0
                    ? Color.FromArgb(200, 80, 0)   // Laranja = ainda falta
                    : Color.FromArgb(200, 40, 40);  // Vermelho = passou

                // Desabilita Aplicar enquanto não fechar o total
                btnAplicar.Enabled = false;
                btnAplicar.BackColor = Color.FromArgb(150, 150, 150);
            }
        }
    }

    /// <summary>
    /// Re-splits evenly for the current head count, using the same remainder rule as
    /// AtualizarDivisao. It overwrites the list in place and only refreshes the text, so the rows
    /// and the selected person are kept.
    /// </summary>
    private void BtnIgual_Click(object sender, EventArgs e)
    {
        _atualizando = true;
        decimal porPessoa = Math.Round(_totalReceber / _numPessoas, 2);
        decimal diferenca = _totalReceber - (porPessoa * _numPessoas);

        for (int i = 0; i < _numPessoas; i++)
        {
            decimal val = i == 0 ? porPessoa + diferenca : porPessoa;
            ValoresPorPessoa[i] = val;
        }

        // Atualiza os campos de texto na tela
        foreach (Control ctrl in pnlPessoas.Controls)
        {
            if (ctrl is TextBox txt && txt.Tag is int gi)
                txt.Text = ValoresPorPessoa[gi].ToString("F2", _ptBR);
        }

        _atualizando = false;
        AtualizarRestante();
    }

    private void BtnAplicar_Click(object sender, EventArgs e)
    {
        // Reachable only while the split is balanced, because AtualizarRestante disables the
        // button otherwise.
        ValorSelecionado = ValoresPorPessoa[PessoaSelecionada];
        DialogResult = DialogResult.OK;
        Close();
    }

    private void BtnCancelar_Click(object sender, EventArgs e)
    {
        DialogResult = DialogResult.Cancel;
        Close();
    }

    private void NudPessoas_ValueChanged(object sender, EventArgs e)
    {
        // Any change in head count resets every amount to an even split.
        AtualizarDivisao();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
            pnlHeader = new Panel();
            lblTitulo = new Label();
            lblIcone = new Label();
            pnlBody = new Panel();
            pnlPessoas = new TableLayoutPanel();
            pnlNumPessoas = new Panel();
            lblNumLabel = new Label();
            nudPessoas = new NumericUpDown();
            btnIgual = new Button();
            pnlTotalFaixa = new Panel();
            lblTotalLabel = new Label();
            lblTotalValor = new Label();
            pnlFooter = new Panel();
            btnAplicar = new Button();
            btnCancelar = new Button();
            pnlHeader.SuspendLayout();
            pnlBody.SuspendLayout();
            pnlNumPessoas.SuspendLayout();
            nudPessoas.BeginInit();
            pnlTotalFaixa.SuspendLayout();
            pnlFooter.SuspendLayout();
            SuspendLayout();
            // 
            // pnlHeader
            // 
            pnlHeader.BackColor = Color.FromArgb(7, 58, 133);
            pnlHeader.Controls.Add(lblTitulo);
            pnlHeader.Controls.Add(lblIcone);
            pnlHeader.Dock = DockStyle.Top;
            pnlHeader.Location = new Point(0, 0);
            pnlHeader.Name = "pnlHeader";
            pnlHeader.Padding = new Padding(14, 0, 14, 0);
            pnlHeader.Size = new Size(480, 56);
            pnlHeader.TabIndex = 0;
            // 
            // lblTitulo
            // 
            lblTitulo.Font = new Font("Segoe UI", 15F, FontStyle.Bold);
            lblTitulo.ForeColor = Color.White;
            lblTitulo.Location = new Point(56, 8);
            lblTitulo.Name = "lblTitulo";
            lblTitulo.Size = new Size(320, 40);
            lblTitulo.TabIndex = 1;
            lblTitulo.Text = "Divisão por Pessoas";
            lblTitulo.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // lblIcone
            // 
            lblIcone.Font = new Font("Segoe UI", 18F);
            lblIcone.ForeColor = Color.White;
            lblIcone.Location = new Point(14, 8);
            lblIcone.Name = "lblIcone";
            lblIcone.Size = new Size(40, 40);
            lblIcone.TabIndex = 0;
            lblIcone.Text = "👤";
            lblIcone.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // pnlBody
            // 
            pnlBody.BackColor = Color.White;
            pnlBody.Controls.Add(pnlPessoas);
            pnlBody.Controls.Add(pnlNumPessoas);
            pnlBody.Controls.Add(pnlTotalFaixa);
            pnlBody.Dock = DockStyle.Fill;
            pnlBody.Location = new Point(0, 56);
            pnlBody.Name = "pnlBody";
            pnlBody.Padding = new Padding(16, 10, 16, 4);
            pnlBody.Size = new Size(480, 320);
            pnlBody.TabIndex = 1;
            // 
            // pnlPessoas
            // 
            pnlPessoas.AutoScroll = true;
            pnlPessoas.BackColor = Color.FromArgb(248, 250, 255);
            pnlPessoas.CellBorderStyle = TableLayoutPanelCellBorderStyle.Single;
            pnlPessoas.ColumnCount = 2;
            pnlPessoas.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45F));
            pnlPessoas.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55F));
            pnlPessoas.Location = new Point(16, 104);
            pnlPessoas.Name = "pnlPessoas";
            pnlPessoas.Size = new Size(448, 220);
            pnlPessoas.TabIndex = 2;
            // 
            // pnlNumPessoas
            // 
            pnlNumPessoas.BackColor = Color.Transparent;
            pnlNumPessoas.Controls.Add(lblNumLabel);
            pnlNumPessoas.Controls.Add(nudPessoas);
            pnlNumPessoas.Controls.Add(btnIgual);
            pnlNumPessoas.Location = new Point(16, 62);
            pnlNumPessoas.Name = "pnlNumPessoas";
            pnlNumPessoas.Size = new Size(448, 36);
            pnlNumPessoas.TabIndex = 1;
            // 
            // lblNumLabel
            // 
            lblNumLabel.Font = new Font("Segoe UI", 10F);
            lblNumLabel.ForeColor = Color.FromArgb(60, 60, 60);
            lblNumLabel.Location = new Point(0, 0);
            lblNumLabel.Name = "lblNumLabel";
            lblNumLabel.Size = new Size(80, 36);
            lblNumLabel.TabIndex = 0;
            lblNumLabel.Text = "Pessoas:";
            lblNumLabel.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // nudPessoas
            // 
            nudPessoas.Font = new Font("Segoe UI", 12F, FontStyle.Bold);
            nudPessoas.Location = new Point(82, 4);
            nudPessoas.Maximum = new decimal(new int[] { 20, 0, 0, 0 });
            nudPessoas.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            nudPessoas.Name = "nudPessoas";
            nudPessoas.Size = new Size(70, 29);
            nudPessoas.TabIndex = 1;
            nudPessoas.TextAlign = HorizontalAlignment.Center;
            nudPessoas.Value = new decimal(new int[] { 2, 0, 0, 0 });
            nudPessoas.ValueChanged += NudPessoas_ValueChanged;
            // 
            // btnIgual
            // 
            btnIgual.BackColor = Color.FromArgb(0, 0, 192);
            btnIgual.Cursor = Cursors.Hand;
            btnIgual.FlatAppearance.BorderSize = 0;
            btnIgual.FlatStyle = FlatStyle.Flat;
            btnIgual.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            btnIgual.ForeColor = Color.White;
            btnIgual.Location = new Point(326, 4);
            btnIgual.Name = "btnIgual";
            btnIgual.Size = new Size(122, 28);
            btnIgual.TabIndex = 2;
            btnIgual.Text = "↺  Dividir Igual";
            btnIgual.UseVisualStyleBackColor = false;
            btnIgual.Click += BtnIgual_Click;
            // 
            // pnlTotalFaixa
            // 
            pnlTotalFaixa.BackColor = Color.FromArgb(235, 240, 255);
            pnlTotalFaixa.BorderStyle = BorderStyle.FixedSingle;
            pnlTotalFaixa.Controls.Add(lblTotalLabel);
            pnlTotalFaixa.Controls.Add(lblTotalValor);
            pnlTotalFaixa.Location = new Point(16, 10);
            pnlTotalFaixa.Name = "pnlTotalFaixa";
            pnlTotalFaixa.Size = new Size(448, 44);
            pnlTotalFaixa.TabIndex = 0;
            // 
            // lblTotalLabel
            // 
            lblTotalLabel.Font = new Font("Segoe UI", 11F);
            lblTotalLabel.ForeColor = Color.FromArgb(60, 60, 60);
            lblTotalLabel.Location = new Point(12, 0);
            lblTotalLabel.Name = "lblTotalLabel";
            lblTotalLabel.Size = new Size(180, 42);
            lblTotalLabel.TabIndex = 0;
            lblTotalLabel.Text = "Total à Receber:";
            lblTotalLabel.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // lblTotalValor
            // 
            lblTotalValor.Font = new Font("Segoe UI", 15F, FontStyle.Bold);
            lblTotalValor.ForeColor = Color.FromArgb(0, 0, 192);
            lblTotalValor.Location = new Point(190, 0);
            lblTotalValor.Name = "lblTotalValor";
            lblTotalValor.Size = new Size(254, 42);
            lblTotalValor.TabIndex = 1;
            lblTotalValor.Text = "R$ 0,00";
            lblTotalValor.TextAlign = ContentAlignment.MiddleRight;
            // 
            // pnlFooter
            // 
            pnlFooter.BackColor = Color.FromArgb(235, 240, 255);
            pnlFooter.Controls.Add(btnAplicar);
            pnlFooter.Controls.Add(btnCancelar);
            pnlFooter.Dock = DockStyle.Bottom;
            pnlFooter.Location = new Point(0, 376);
            pnlFooter.Name = "pnlFooter";
            pnlFooter.Padding = new Padding(16, 8, 16, 10);
            pnlFooter.Size = new Size(480, 54);
            pnlFooter.TabIndex = 2;
            // 
            // btnAplicar
            // 
            btnAplicar.BackColor = Color.FromArgb(7, 58, 133);
            btnAplicar.Cursor = Cursors.Hand;
            btnAplicar.FlatAppearance.BorderSize = 0;
            btnAplicar.FlatStyle = FlatStyle.Flat;
            btnAplicar.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            btnAplicar.ForeColor = Color.White;
            btnAplicar.Location = new Point(248, 8);
            btnAplicar.Name = "btnAplicar";
            btnAplicar.Size = new Size(216, 36);
            btnAplicar.TabIndex = 1;
            btnAplicar.Text = "Aplicar ✔";
            btnAplicar.UseVisualStyleBackColor = false;
            btnAplicar.Click += BtnAplicar_Click;
            // 
            // btnCancelar
            // 
            btnCancelar.BackColor = Color.FromArgb(180, 60, 50);
            btnCancelar.Cursor = Cursors.Hand;
            btnCancelar.FlatAppearance.BorderSize = 0;
            btnCancelar.FlatStyle = FlatStyle.Flat;
            btnCancelar.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            btnCancelar.ForeColor = Color.White;
            btnCancelar.Location = new Point(16, 8);
            btnCancelar.Name = "btnCancelar";
            btnCancelar.Size = new Size(200, 36);
            btnCancelar.TabIndex = 0;
            btnCancelar.Text = "Cancelar";
            btnCancelar.UseVisualStyleBackColor = false;
            btnCancelar.Click += BtnCancelar_Click;
            // 
            // FormDivisaoPessoas
            // 
            ClientSize = new Size(480, 430);
            Controls.Add(pnlBody);
            Controls.Add(pnlFooter);
            Controls.Add(pnlHeader);
            Font = new Font("Segoe UI", 9F);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            KeyPreview = true;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FormDivisaoPessoas";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Divisão por Pessoas";
            pnlHeader.ResumeLayout(false);
            pnlBody.ResumeLayout(false);
            pnlNumPessoas.ResumeLayout(false);
            nudPessoas.EndInit();
            pnlTotalFaixa.ResumeLayout(false);
            pnlFooter.ResumeLayout(false);
            ResumeLayout(false);

    }
}
