/*
 * Asks in a borderless modal whether a sale is closed as a fiscal NFCe or a non-fiscal order, and
 * exposes the choice in EmitirNFCe. Buttons and keys set the flag and close with OK. Cancel or
 * Escape closes with DialogResult.Cancel and leaves the flag unchanged, so callers should check
 * DialogResult before reading it.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using PDV.Desktop.Forms;

namespace PDV.Desktop.Forms.Floating;

/// <summary>
/// Form modal de escolha do tipo de venda: NFCe ou Pedido de Venda
/// F7 = NFCe | F10 = Pedido de Venda
/// </summary>
public class FormEscolhaTipoVenda : FormLayoutPadrao
{
    private IContainer components;
    private Button btnNFCe;
    private Button btnNaoFiscal;
    private Button btnCancelar;
    private Label lblTitulo;
    private FlowLayoutPanel panelBotoes;
    private Panel panel;
    
    public bool EmitirNFCe { get; private set; } = false;
    
    public FormEscolhaTipoVenda()
    {
        InitializeComponent();
    }
    
    private void BtnNFCe_Click(object sender, EventArgs e)
    {
        EmitirNFCe = true;
        DialogResult = DialogResult.OK;
        Close();
    }
    
    private void BtnNaoFiscal_Click(object sender, EventArgs e)
    {
        EmitirNFCe = false;
        DialogResult = DialogResult.OK;
        Close();
    }
    
    private void BtnCancelar_Click(object sender, EventArgs e)
    {
        // EmitirNFCe is left as it is (false by default), so it carries no choice after Cancel.
        DialogResult = DialogResult.Cancel;
        Close();
    }
    
    private void FormEscolhaTipoVenda_KeyDown(object sender, KeyEventArgs e)
    {
        switch (e.KeyCode)
        {
            case Keys.F7:
                EmitirNFCe = true;
                DialogResult = DialogResult.OK;
                Close();
                break;
            case Keys.F10:
                EmitirNFCe = false;
                DialogResult = DialogResult.OK;
                Close();
                break;
            case Keys.Escape:
                DialogResult = DialogResult.Cancel;
                Close();
                break;
            case Keys.Enter:
                // Padrão: NFCe
                EmitirNFCe = true;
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
    
    /// <summary>
    /// The title docks to the top, while the button flow panel and the cancel button sit at fixed
    /// points; the flow panel sizes itself to its two 210-wide buttons, laid left to right without
    /// wrapping.
    /// </summary>
    private void InitializeComponent()
    {
        panel = new Panel();
        lblTitulo = new Label();
        panelBotoes = new FlowLayoutPanel();
        btnNFCe = new Button();
        btnNaoFiscal = new Button();
        btnCancelar = new Button();
        panel.SuspendLayout();
        panelBotoes.SuspendLayout();
        SuspendLayout();
        // 
        // panel
        // 
        panel.Dock = DockStyle.Fill;
        panel.Padding = new Padding(20);
        panel.Controls.Add(lblTitulo);
        panel.Controls.Add(panelBotoes);
        panel.Controls.Add(btnCancelar);
        panel.BackColor = Color.FromArgb(30, 30, 50);
        panel.TabIndex = 0;
        // 
        // lblTitulo
        // 
        lblTitulo.Text = "COMO DESEJA FINALIZAR?\n\nF7 - NFCE (Fiscal)   |   F10 - Pedido (Não Fiscal)";
        lblTitulo.Font = new Font("Segoe UI", 14F, FontStyle.Bold);
        lblTitulo.ForeColor = Color.White;
        lblTitulo.TextAlign = ContentAlignment.MiddleCenter;
        lblTitulo.Dock = DockStyle.Top;
        lblTitulo.Height = 80;
        lblTitulo.TabIndex = 0;
        // 
        // panelBotoes
        // 
        panelBotoes.FlowDirection = FlowDirection.LeftToRight;
        panelBotoes.WrapContents = false;
        panelBotoes.AutoSize = true;
        panelBotoes.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        panelBotoes.Location = new Point(25, 100);
        panelBotoes.TabIndex = 1;
        // 
        // btnNFCe
        // 
        btnNFCe.Text = "📄 F7 - NFCE (Cupom Fiscal)";
        btnNFCe.Font = new Font("Segoe UI", 12F, FontStyle.Bold);
        btnNFCe.Size = new Size(210, 80);
        btnNFCe.FlatStyle = FlatStyle.Flat;
        btnNFCe.BackColor = Color.FromArgb(21, 101, 192);
        btnNFCe.ForeColor = Color.White;
        btnNFCe.Cursor = Cursors.Hand;
        btnNFCe.FlatAppearance.BorderSize = 0;
        btnNFCe.TabIndex = 0;
        btnNFCe.Click += BtnNFCe_Click;
        // 
        // btnNaoFiscal
        // 
        btnNaoFiscal.Text = "📝 F10 - PEDIDO DE VENDA (Não Fiscal)";
        btnNaoFiscal.Font = new Font("Segoe UI", 12F, FontStyle.Bold);
        btnNaoFiscal.Size = new Size(210, 80);
        btnNaoFiscal.FlatStyle = FlatStyle.Flat;
        btnNaoFiscal.BackColor = Color.FromArgb(27, 94, 32);
        btnNaoFiscal.ForeColor = Color.White;
        btnNaoFiscal.Cursor = Cursors.Hand;
        btnNaoFiscal.FlatAppearance.BorderSize = 0;
        btnNaoFiscal.TabIndex = 1;
        btnNaoFiscal.Click += BtnNaoFiscal_Click;
        // 
        // btnCancelar
        // 
        btnCancelar.Text = "✖ ESC - Cancelar";
        btnCancelar.Font = new Font("Segoe UI", 10F);
        btnCancelar.Size = new Size(150, 40);
        btnCancelar.Location = new Point(175, 200);
        btnCancelar.FlatStyle = FlatStyle.Flat;
        btnCancelar.BackColor = Color.FromArgb(183, 28, 28);
        btnCancelar.ForeColor = Color.White;
        btnCancelar.Cursor = Cursors.Hand;
        btnCancelar.FlatAppearance.BorderSize = 0;
        btnCancelar.TabIndex = 2;
        btnCancelar.Click += BtnCancelar_Click;
        panelBotoes.Controls.Add(btnNFCe);
        panelBotoes.Controls.Add(btnNaoFiscal);
        // 
        // FormEscolhaTipoVenda
        // 
        AutoScaleDimensions = new SizeF(6F, 13F);
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(500, 280);
        Controls.Add(panel);
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Color.FromArgb(30, 30, 50);
        KeyPreview = true;
        KeyDown += FormEscolhaTipoVenda_KeyDown;
        Name = "FormEscolhaTipoVenda";
        Text = "Finalizar Venda";
        panel.ResumeLayout(false);
        panel.PerformLayout();
        panelBotoes.ResumeLayout(false);
        ResumeLayout(false);
    }
}
