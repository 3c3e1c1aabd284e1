/*
 * A modal dialog that turns a discount or surcharge entry into a currency amount, measured against
 * the sale total passed to the constructor. The constructor fixes the mode and the total, then
 * overwrites the default discount-mode texts. The two toggle buttons flip _tipoPorcentagem, and
 * AtualizarBotoesTipo repaints them and keeps TipoSelecionado in step. BtnAplicar_Click cleans,
 * parses and validates the text, writes ValorResultado and closes with OK. Enter and Escape in the
 * text box are routed to the apply and cancel handlers.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

public class FormAplicarValor : Form
{
    private readonly bool _modoAcrescimo;
    private readonly decimal _valorTotal;

    public decimal ValorResultado { get; private set; }
    /// <summary>
    /// Starts as "%" to match the initial true of _tipoPorcentagem.
    /// </summary>
    public string TipoSelecionado { get; private set; } = "%";

    private readonly CultureInfo _ptBR = new("pt-BR");

    // ───────────────── CONTROLES ─────────────────
    private System.ComponentModel.IContainer components = null;
    private Panel pnlHeader;
    private Label lblIcone;
    private Label lblTitulo;
    private Panel pnlBody;
    private Panel pnlTipoBotoes;
    private Button btnPorcentagem;
    private Button btnValorFixo;
    private Panel pnlCampo;
    private Label lblCampo;
    private TextBox txtValor;
    private Panel pnlFooter;
    private Button btnCancelar;
    private Button btnAplicar;

    public FormAplicarValor(decimal valorTotal, bool modoAcrescimo)
    {
        _valorTotal = valorTotal;
        _modoAcrescimo = modoAcrescimo;

        // The controls must exist before the mode-dependent texts below are assigned to them.
        InitializeComponent();

        Text = modoAcrescimo ? "Aplicar Acréscimo" : "Aplicar Desconto";
        lblTitulo.Text = modoAcrescimo ? "Aplicar Acréscimo" : "Aplicar Desconto";
        lblIcone.Text = modoAcrescimo ? "+%" : "-%";
        lblCampo.Text = modoAcrescimo ? "Acréscimo:" : "Desconto:";

        AtualizarBotoesTipo();
        txtValor.Focus();
    }

    /// <summary>
    /// The field initializer runs before the constructor body, so this is already true when the
    /// constructor first calls AtualizarBotoesTipo.
    /// </summary>
    private bool _tipoPorcentagem = true;

    private void AtualizarBotoesTipo()
    {
        var ativoBg = Color.FromArgb(0, 0, 192);
        var ativoFore = Color.White;
        var inativoBg = Color.White;
        var inativoFore = Color.FromArgb(0, 0, 192);

        btnPorcentagem.BackColor = _tipoPorcentagem ? ativoBg : inativoBg;
        btnPorcentagem.ForeColor = _tipoPorcentagem ? ativoFore : inativoFore;
        btnValorFixo.BackColor = _tipoPorcentagem ? inativoBg : ativoBg;
        btnValorFixo.ForeColor = _tipoPorcentagem ? inativoFore : ativoFore;
        TipoSelecionado = _tipoPorcentagem ? "%" : "R$";
    }

    private void BtnPorcentagem_Click(object sender, EventArgs e)
    {
        _tipoPorcentagem = true;
        AtualizarBotoesTipo();
        txtValor.Focus();
        txtValor.SelectAll();
    }

    private void BtnValorFixo_Click(object sender, EventArgs e)
    {
        _tipoPorcentagem = false;
        AtualizarBotoesTipo();
        txtValor.Focus();
        txtValor.SelectAll();
    }

    private void BtnAplicar_Click(object sender, EventArgs e)
    {
        // Commas become dots and the currency and percent signs are stripped, so the
        // invariant-culture parse accepts local-style entries. For example, " 12,5% " becomes
        // "12.5".
        var entrada = txtValor.Text.Trim()
            .Replace(",", ".")
            .Replace("R$", "")
            .Replace("%", "")
            .Trim();

        // Empty input fails the parse. Negative numbers parse under NumberStyles.Any, so they are
        // rejected by the explicit check.
        if (!decimal.TryParse(entrada,
            NumberStyles.Any,
            CultureInfo.InvariantCulture,
            out decimal valor) || valor < 0)
        {
            MessageBox.Show("Informe um valor válido.", "Valor inválido",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            txtValor.Focus(); txtValor.SelectAll();
            return;
        }

        if (_tipoPorcentagem)
        {
            if (valor > 100m)
            {
                MessageBox.Show("O percentual não pode ser superior a 100%.", "Valor inválido",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Math.Round uses banker's rounding by default. A total of 10.25 at 10% gives 1.025,
            // which rounds to 1.02.
            ValorResultado = Math.Round(_valorTotal * valor / 100m, 2);
        }
        else
        {
            // Only a fixed discount is capped by the total, and a fixed surcharge has no upper
            // bound. For percentages, the 100% cap above already keeps a discount within the
            // total.
            if (!_modoAcrescimo && valor > _valorTotal)
            {
                MessageBox.Show("O desconto não pode ser maior que o valor total da venda.", "Valor inválido",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            ValorResultado = Math.Round(valor, 2);
        }

        DialogResult = DialogResult.OK;
        Close();
    }

    private void BtnCancelar_Click(object sender, EventArgs e)
    {
        DialogResult = DialogResult.Cancel;
        Close();
    }

    private void TxtValor_KeyPress(object sender, KeyPressEventArgs e)
    {
        // Typed keys other than digits, comma, dot and backspace are swallowed. Pasted text is not
        // filtered here, but BtnAplicar_Click still validates it.
        if (!char.IsDigit(e.KeyChar) && e.KeyChar != ',' && e.KeyChar != '.' && e.KeyChar != '\b')
            e.Handled = true;
    }

    private void TxtValor_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Enter)
        {
            // Suppressing the key keeps Enter from reaching KeyPress or the text box as a
            // character.
            e.SuppressKeyPress = true;
            BtnAplicar_Click(this, EventArgs.Empty);
        }
        if (e.KeyCode == Keys.Escape)
        {
            e.SuppressKeyPress = true;
            BtnCancelar_Click(this, EventArgs.Empty);
        }
    }

    // ═══════════════ INITIALIZECOMPONENT ═══════════════

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null) components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Header and footer are added to Controls after the body, so they are docked first and the
    /// Fill body takes the remaining space. Layout stays suspended on every panel until all
    /// children are configured.
    /// </summary>
    private void InitializeComponent()
    {
        pnlHeader = new Panel();
        lblIcone = new Label();
        lblTitulo = new Label();

        pnlBody = new Panel();
        pnlTipoBotoes = new Panel();
        btnPorcentagem = new Button();
        btnValorFixo = new Button();

        pnlCampo = new Panel();
        lblCampo = new Label();
        txtValor = new TextBox();

        pnlFooter = new Panel();
        btnCancelar = new Button();
        btnAplicar = new Button();

        pnlHeader.SuspendLayout();
        pnlBody.SuspendLayout();
        pnlTipoBotoes.SuspendLayout();
        pnlCampo.SuspendLayout();
        pnlFooter.SuspendLayout();
        SuspendLayout();

        // pnlHeader
        pnlHeader.BackColor = Color.FromArgb(0, 0, 192);
        pnlHeader.Controls.Add(lblIcone);
        pnlHeader.Controls.Add(lblTitulo);
        pnlHeader.Dock = DockStyle.Top;
        pnlHeader.Location = new Point(0, 0);
        pnlHeader.Name = "pnlHeader";
        pnlHeader.Padding = new Padding(14, 0, 14, 0);
        pnlHeader.Size = new Size(480, 60);
        pnlHeader.TabIndex = 0;

        // lblIcone
        lblIcone.Font = new Font("Segoe UI", 16F, FontStyle.Bold);
        lblIcone.ForeColor = Color.White;
        lblIcone.Location = new Point(14, 8);
        lblIcone.Name = "lblIcone";
        lblIcone.Size = new Size(46, 44);
        lblIcone.TabIndex = 0;
        lblIcone.Text = "-%";
        lblIcone.TextAlign = ContentAlignment.MiddleCenter;
        lblIcone.BackColor = Color.FromArgb(30, 255, 255, 255);

        // lblTitulo
        lblTitulo.Font = new Font("Segoe UI", 15F, FontStyle.Bold);
        lblTitulo.ForeColor = Color.White;
        lblTitulo.Location = new Point(68, 8);
        lblTitulo.Name = "lblTitulo";
        lblTitulo.Size = new Size(300, 44);
        lblTitulo.TabIndex = 1;
        lblTitulo.Text = "Aplicar Desconto";
        lblTitulo.TextAlign = ContentAlignment.MiddleLeft;

        // pnlBody
        pnlBody.BackColor = Color.White;
        pnlBody.Controls.Add(pnlTipoBotoes);
        pnlBody.Controls.Add(pnlCampo);
        pnlBody.Dock = DockStyle.Fill;
        pnlBody.Location = new Point(0, 60);
        pnlBody.Name = "pnlBody";
        pnlBody.Padding = new Padding(20, 16, 20, 8);
        pnlBody.Size = new Size(480, 200);
        pnlBody.TabIndex = 1;

        // pnlTipoBotoes
        pnlTipoBotoes.BackColor = Color.White;
        pnlTipoBotoes.BorderStyle = BorderStyle.FixedSingle;
        pnlTipoBotoes.Controls.Add(btnPorcentagem);
        pnlTipoBotoes.Controls.Add(btnValorFixo);
        pnlTipoBotoes.Location = new Point(20, 16);
        pnlTipoBotoes.Name = "pnlTipoBotoes";
        pnlTipoBotoes.Size = new Size(440, 60);
        pnlTipoBotoes.TabIndex = 0;

        // btnPorcentagem
        btnPorcentagem.BackColor = Color.FromArgb(0, 0, 192);
        btnPorcentagem.FlatAppearance.BorderSize = 0;
        btnPorcentagem.FlatStyle = FlatStyle.Flat;
        btnPorcentagem.Font = new Font("Segoe UI", 12F, FontStyle.Bold);
        btnPorcentagem.ForeColor = Color.White;
        btnPorcentagem.Cursor = Cursors.Hand;
        btnPorcentagem.Location = new Point(0, 0);
        btnPorcentagem.Name = "btnPorcentagem";
        btnPorcentagem.Size = new Size(219, 58);
        btnPorcentagem.TabIndex = 0;
        btnPorcentagem.Text = "Porcentagem";
        btnPorcentagem.UseVisualStyleBackColor = false;
        btnPorcentagem.Click += BtnPorcentagem_Click;

        // btnValorFixo
        btnValorFixo.BackColor = Color.White;
        btnValorFixo.FlatAppearance.BorderSize = 0;
        btnValorFixo.FlatStyle = FlatStyle.Flat;
        btnValorFixo.Font = new Font("Segoe UI", 12F, FontStyle.Bold);
        btnValorFixo.ForeColor = Color.FromArgb(0, 0, 192);
        btnValorFixo.Cursor = Cursors.Hand;
        btnValorFixo.Location = new Point(220, 0);
        btnValorFixo.Name = "btnValorFixo";
        btnValorFixo.Size = new Size(218, 58);
        btnValorFixo.TabIndex = 1;
        btnValorFixo.Text = "Valor Fixo";
        btnValorFixo.UseVisualStyleBackColor = false;
        btnValorFixo.Click += BtnValorFixo_Click;

        // pnlCampo
        pnlCampo.BackColor = Color.Transparent;
        pnlCampo.Controls.Add(lblCampo);
        pnlCampo.Controls.Add(txtValor);
        pnlCampo.Location = new Point(20, 90);
        pnlCampo.Name = "pnlCampo";
        pnlCampo.Size = new Size(440, 44);
        pnlCampo.TabIndex = 1;

        // lblCampo
        lblCampo.Font = new Font("Segoe UI", 11F, FontStyle.Regular);
        lblCampo.ForeColor = Color.FromArgb(60, 60, 60);
        lblCampo.Location = new Point(0, 0);
        lblCampo.Name = "lblCampo";
        lblCampo.Size = new Size(100, 44);
        lblCampo.TabIndex = 0;
        lblCampo.Text = "Desconto:";
        lblCampo.TextAlign = ContentAlignment.MiddleLeft;

        // txtValor
        txtValor.BackColor = Color.FromArgb(240, 240, 245);
        txtValor.BorderStyle = BorderStyle.FixedSingle;
        txtValor.Font = new Font("Segoe UI", 13F, FontStyle.Bold);
        txtValor.ForeColor = Color.FromArgb(0, 0, 192);
        txtValor.Location = new Point(104, 6);
        txtValor.Name = "txtValor";
        txtValor.Size = new Size(336, 31);
        txtValor.TabIndex = 1;
        txtValor.TextAlign = HorizontalAlignment.Right;
        txtValor.KeyPress += TxtValor_KeyPress;
        txtValor.KeyDown += TxtValor_KeyDown;

        // pnlFooter
        pnlFooter.BackColor = Color.FromArgb(235, 240, 255);
        pnlFooter.Controls.Add(btnCancelar);
        pnlFooter.Controls.Add(btnAplicar);
        pnlFooter.Dock = DockStyle.Bottom;
        pnlFooter.Location = new Point(0, 260);
        pnlFooter.Name = "pnlFooter";
        pnlFooter.Padding = new Padding(20, 10, 20, 12);
        pnlFooter.Size = new Size(480, 58);
        pnlFooter.TabIndex = 2;

        // btnCancelar
        btnCancelar.BackColor = Color.FromArgb(180, 60, 50);
        btnCancelar.Cursor = Cursors.Hand;
        btnCancelar.FlatAppearance.BorderSize = 0;
        btnCancelar.FlatStyle = FlatStyle.Flat;
        btnCancelar.Font = new Font("Segoe UI", 11F, FontStyle.Bold);
        btnCancelar.ForeColor = Color.White;
        btnCancelar.Location = new Point(20, 10);
        btnCancelar.Name = "btnCancelar";
        btnCancelar.Size = new Size(200, 36);
        btnCancelar.TabIndex = 0;
        btnCancelar.Text = "Cancelar";
        btnCancelar.UseVisualStyleBackColor = false;
        btnCancelar.Click += BtnCancelar_Click;

        // btnAplicar
        btnAplicar.BackColor = Color.FromArgb(0, 0, 192);
        btnAplicar.Cursor = Cursors.Hand;
        btnAplicar.FlatAppearance.BorderSize = 0;
        btnAplicar.FlatStyle = FlatStyle.Flat;
        btnAplicar.Font = new Font("Segoe UI", 11F, FontStyle.Bold);
        btnAplicar.ForeColor = Color.White;
        btnAplicar.Location = new Point(248, 10);
        btnAplicar.Name = "btnAplicar";
        btnAplicar.Size = new Size(212, 36);
        btnAplicar.TabIndex = 2;
        btnAplicar.Text = "Aplicar ✔";
        btnAplicar.UseVisualStyleBackColor = false;
        btnAplicar.Click += BtnAplicar_Click;

        // FormAplicarValor
        ClientSize = new Size(480, 318);
        Controls.Add(pnlBody);
        Controls.Add(pnlFooter);
        Controls.Add(pnlHeader);
        Font = new Font("Segoe UI", 9F);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        KeyPreview = true;
        MaximizeBox = false;
        MinimizeBox = false;
        Name = "FormAplicarValor";
        StartPosition = FormStartPosition.CenterParent;
        Text = "Aplicar Desconto";

        pnlHeader.ResumeLayout(false);
        pnlBody.ResumeLayout(false);
        pnlTipoBotoes.ResumeLayout(false);
        pnlCampo.ResumeLayout(false);
        pnlCampo.PerformLayout();
        pnlFooter.ResumeLayout(false);
        ResumeLayout(false);
    }
}
