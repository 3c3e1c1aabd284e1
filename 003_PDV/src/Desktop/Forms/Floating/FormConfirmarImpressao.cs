/*
 * Shows a borderless modal after a sale with the total, an optional discount or surcharge note,
 * the change and the coupon number, and records in Imprimir whether the caller should print. The
 * constructor stores the values, builds the controls, then fills the labels from the stored
 * values. Every button and key path sets Imprimir and closes with DialogResult.OK, so the caller
 * must read Imprimir, not DialogResult, to tell the two choices apart.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using PDV.Desktop.Forms;

namespace PDV.Desktop.Forms.Floating;

/// <summary>
/// Form modal após venda finalizada: escolher se imprime o documento gerado.
/// F7 = Imprimir | F10 = Não imprimir
/// </summary>
public class FormConfirmarImpressao : FormLayoutPadrao
{
    private decimal _totalVenda;
    private decimal _troco;
    private decimal _desconto;
    private decimal _acrescimo;
    private string _numeroCupom;
    private string _mensagemSucesso;
    
    private IContainer components;
    private Panel panel;
    private Label lblIcone;
    private Label lblSucesso;
    private Label lblTotal;
    private Label lblNumero;
    private Label lblTroco;
    private Label lblInstrucao;
    private Button btnImprimir;
    private Button btnNaoImprimir;
    
    public bool Imprimir { get; private set; }
    
    public FormConfirmarImpressao(decimal totalVenda, string numeroCupom = "", decimal troco = 0, string mensagemSucesso = null, decimal desconto = 0, decimal acrescimo = 0)
    {
        _totalVenda = totalVenda;
        _numeroCupom = numeroCupom;
        _troco = troco;
        _desconto = desconto;
        _acrescimo = acrescimo;
        // A null message falls back to the default text; an empty string is kept and leaves the
        // label blank.
        _mensagemSucesso = mensagemSucesso ?? "VENDA FINALIZADA COM SUCESSO!";
        
        InitializeComponent();
        // Must follow InitializeComponent, since it writes to labels that exist only after that
        // call.
        ConfigurarFormulario();
    }
    
    private void ConfigurarFormulario()
    {
        // A fixed pt-BR culture makes "C" format as Brazilian reais whatever the machine locale,
        // e.g. 1234.5 becomes "R$ 1.234,50".
        var culture = new CultureInfo("pt-BR");
        lblTotal.Text = $"Total: {_totalVenda.ToString("C", culture)}";
        lblTotal.ForeColor = Color.FromArgb(200, 255, 200);
        // Discount takes precedence: with desconto 5 and acrescimo 2 only "(desc. R$ 5,00)" is
        // appended; if neither is positive the plain total stays.
        if (_desconto > 0) lblTotal.Text = $"Total: {_totalVenda.ToString("C", culture)}  (desc. {_desconto.ToString("C", culture)})";
        else if (_acrescimo > 0) lblTotal.Text = $"Total: {_totalVenda.ToString("C", culture)}  (acrés. {_acrescimo.ToString("C", culture)})";
        
        // Zero or negative change hides the label, and a hidden top-docked label takes no space in
        // the stack.
        if (_troco > 0)
        {
            lblTroco.Text = $"Troco: {_troco.ToString("C", culture)}";
            lblTroco.Visible = true;
        }
        else
        {
            lblTroco.Visible = false;
        }
        
        if (!string.IsNullOrEmpty(_numeroCupom))
        {
            lblNumero.Text = $"Cupom: {_numeroCupom}";
            lblNumero.Visible = true;
        }
        else
        {
            lblNumero.Visible = false;
        }
        
        lblSucesso.Text = _mensagemSucesso;
    }
    
    private void BtnImprimir_Click(object sender, EventArgs e)
    {
        Imprimir = true;
        DialogResult = DialogResult.OK;
        Close();
    }
    
    private void BtnNaoImprimir_Click(object sender, EventArgs e)
    {
        Imprimir = false;
        DialogResult = DialogResult.OK;
        Close();
    }
    
    private void FormConfirmarImpressao_KeyDown(object sender, KeyEventArgs e)
    {
        switch (e.KeyCode)
        {
            case Keys.F7:
            // Enter confirms printing like F7; KeyPreview, set in InitializeComponent, routes keys
            // to this handler first.
            case Keys.Return:
                Imprimir = true;
                DialogResult = DialogResult.OK;
                Close();
                break;
            case Keys.F10:
            // Escape declines printing but still returns OK, not Cancel.
            case Keys.Escape:
                Imprimir = false;
                DialogResult = DialogResult.OK;
                Close();
                break;
        }
    }
    
    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }
    
    private void InitializeComponent()
    {
        panel = new Panel();
        lblInstrucao = new Label();
        btnNaoImprimir = new Button();
        btnImprimir = new Button();
        lblNumero = new Label();
        lblTroco = new Label();
        lblTotal = new Label();
        lblSucesso = new Label();
        lblIcone = new Label();
        panel.SuspendLayout();
        SuspendLayout();
        // 
        // panel
        // 
        panel.BackColor = Color.FromArgb(30, 30, 50);
        panel.Controls.Add(lblInstrucao);
        panel.Controls.Add(btnNaoImprimir);
        panel.Controls.Add(btnImprimir);
        panel.Controls.Add(lblNumero);
        panel.Controls.Add(lblTroco);
        panel.Controls.Add(lblTotal);
        panel.Controls.Add(lblSucesso);
        panel.Controls.Add(lblIcone);
        panel.Dock = DockStyle.Fill;
        panel.Location = new Point(0, 0);
        panel.Margin = new Padding(4, 3, 4, 3);
        panel.Name = "panel";
        panel.Padding = new Padding(23);
        panel.Size = new Size(525, 417);
        panel.TabIndex = 0;
        // 
        // lblInstrucao
        // 
        lblInstrucao.Dock = DockStyle.Bottom;
        lblInstrucao.Font = new Font("Segoe UI", 9F, FontStyle.Bold, GraphicsUnit.Point, 0);
        lblInstrucao.ForeColor = Color.LightGray;
        lblInstrucao.Location = new Point(23, 365);
        lblInstrucao.Margin = new Padding(4, 0, 4, 0);
        lblInstrucao.Name = "lblInstrucao";
        lblInstrucao.Size = new Size(479, 29);
        lblInstrucao.TabIndex = 6;
        lblInstrucao.Text = "F7 / Enter - Imprimir    |    F10 / ESC - Não Imprimir";
        lblInstrucao.TextAlign = ContentAlignment.MiddleCenter;
        // 
        // btnNaoImprimir
        // 
        btnNaoImprimir.BackColor = Color.FromArgb(80, 80, 100);
        btnNaoImprimir.Cursor = Cursors.Hand;
        btnNaoImprimir.FlatAppearance.BorderSize = 0;
        btnNaoImprimir.FlatStyle = FlatStyle.Flat;
        btnNaoImprimir.Font = new Font("Segoe UI", 11F, FontStyle.Bold);
        btnNaoImprimir.ForeColor = Color.White;
        btnNaoImprimir.Location = new Point(288, 293);
        btnNaoImprimir.Margin = new Padding(4, 3, 4, 3);
        btnNaoImprimir.Name = "btnNaoImprimir";
        btnNaoImprimir.Size = new Size(210, 69);
        btnNaoImprimir.TabIndex = 5;
        btnNaoImprimir.Text = "✖ F10 - NÃO IMPRIMIR";
        btnNaoImprimir.UseVisualStyleBackColor = false;
        btnNaoImprimir.Click += BtnNaoImprimir_Click;
        // 
        // btnImprimir
        // 
        btnImprimir.BackColor = Color.FromArgb(21, 101, 192);
        btnImprimir.Cursor = Cursors.Hand;
        btnImprimir.FlatAppearance.BorderSize = 0;
        btnImprimir.FlatStyle = FlatStyle.Flat;
        btnImprimir.Font = new Font("Segoe UI", 11F, FontStyle.Bold);
        btnImprimir.ForeColor = Color.White;
        btnImprimir.Location = new Point(27, 293);
        btnImprimir.Margin = new Padding(4, 3, 4, 3);
        btnImprimir.Name = "btnImprimir";
        btnImprimir.Size = new Size(210, 69);
        btnImprimir.TabIndex = 4;
        btnImprimir.Text = "🖨\uFE0F F7 - IMPRIMIR CUPOM";
        btnImprimir.UseVisualStyleBackColor = false;
        btnImprimir.Click += BtnImprimir_Click;
        // 
        // lblNumero
        // 
        lblNumero.Dock = DockStyle.Top;
        lblNumero.Font = new Font("Segoe UI", 9.75F, FontStyle.Bold, GraphicsUnit.Point, 0);
        lblNumero.ForeColor = Color.LightGray;
        lblNumero.Location = new Point(23, 234);
        lblNumero.Margin = new Padding(4, 0, 4, 0);
        lblNumero.Name = "lblNumero";
        lblNumero.Size = new Size(479, 35);
        lblNumero.TabIndex = 3;
        lblNumero.Text = "Cupom: ";
        lblNumero.TextAlign = ContentAlignment.MiddleCenter;
        lblNumero.Visible = false;
        // 
        // lblTroco
        // 
        lblTroco.Dock = DockStyle.Top;
        lblTroco.Font = new Font("Segoe UI", 18F, FontStyle.Bold, GraphicsUnit.Point, 0);
        lblTroco.ForeColor = Color.FromArgb(100, 220, 100);
        lblTroco.Location = new Point(23, 196);
        lblTroco.Margin = new Padding(4, 0, 4, 0);
        lblTroco.Name = "lblTroco";
        lblTroco.Size = new Size(479, 38);
        lblTroco.TabIndex = 6;
        lblTroco.TextAlign = ContentAlignment.MiddleCenter;
        lblTroco.Visible = false;
        // 
        // lblTotal
        // 
        lblTotal.Dock = DockStyle.Top;
        lblTotal.Font = new Font("Segoe UI", 24F, FontStyle.Bold, GraphicsUnit.Point, 0);
        lblTotal.ForeColor = Color.FromArgb(200, 255, 200);
        lblTotal.Location = new Point(23, 150);
        lblTotal.Margin = new Padding(4, 0, 4, 0);
        lblTotal.Name = "lblTotal";
        lblTotal.Size = new Size(479, 46);
        lblTotal.TabIndex = 2;
        lblTotal.Text = "Total: R$ 0,00";
        lblTotal.TextAlign = ContentAlignment.MiddleCenter;
        // 
        // lblSucesso
        // 
        lblSucesso.Dock = DockStyle.Top;
        lblSucesso.Font = new Font("Segoe UI", 14F, FontStyle.Bold);
        lblSucesso.ForeColor = Color.White;
        lblSucesso.Location = new Point(23, 104);
        lblSucesso.Margin = new Padding(4, 0, 4, 0);
        lblSucesso.Name = "lblSucesso";
        lblSucesso.Size = new Size(479, 46);
        lblSucesso.TabIndex = 1;
        lblSucesso.Text = "VENDA FINALIZADA COM SUCESSO!";
        lblSucesso.TextAlign = ContentAlignment.MiddleCenter;
        // 
        // lblIcone
        // 
        lblIcone.Dock = DockStyle.Top;
        lblIcone.Font = new Font("Segoe UI", 48F, FontStyle.Bold);
        lblIcone.ForeColor = Color.FromArgb(27, 94, 32);
        lblIcone.Location = new Point(23, 23);
        lblIcone.Margin = new Padding(4, 0, 4, 0);
        lblIcone.Name = "lblIcone";
        lblIcone.Size = new Size(479, 81);
        lblIcone.TabIndex = 0;
        lblIcone.Text = "✓";
        lblIcone.TextAlign = ContentAlignment.MiddleCenter;
        // 
        // FormConfirmarImpressao
        // 
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        BackColor = Color.FromArgb(30, 30, 50);
        ClientSize = new Size(525, 417);
        Controls.Add(panel);
        FormBorderStyle = FormBorderStyle.None;
        KeyPreview = true;
        Margin = new Padding(4, 3, 4, 3);
        Name = "FormConfirmarImpressao";
        StartPosition = FormStartPosition.CenterParent;
        Text = "Venda Finalizada";
        KeyDown += FormConfirmarImpressao_KeyDown;
        panel.ResumeLayout(false);
        ResumeLayout(false);
    }
}
