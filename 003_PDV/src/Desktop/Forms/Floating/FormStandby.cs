/*
 * Shows a borderless, maximized screen for a closed register. The company name and subtitle come
 * from the constructor, the status bar text from OemBranding, and a clock label is refreshed every
 * second by a timer started on Load. Clicks on the form and on most panels and labels, or the
 * Enter, Space or Escape keys, call Confirmar, which stops the timer and closes the form with
 * DialogResult OK. OnPaint draws three translucent sine-wave shapes behind the controls.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using PDV.Core.Infrastructure.Oem;

namespace PDV.Desktop.Forms.Floating;

/// <summary>
/// Tela Standby — exibida quando o caixa está FECHADO.
/// Fundo azul com ondas arredondadas suaves.
/// Nome e subtítulo vêm do construtor; o texto da barra de status vem do OemBranding.
/// </summary>
public class FormStandby : Form
{
    /// <summary>
    /// Kept from the constructor and only copied into the labels during Load.
    /// </summary>
    private readonly string _nomeEmpresa;
    private readonly string _subTitulo;
    private System.Windows.Forms.Timer? _timer;

    // componentes
    private System.ComponentModel.IContainer components = null!;
    private Panel pnlTopo;
    private Label lblCaixaStatus;
    private Label lblSubStatus;
    private Label btnPower;
    private Label btnConfig;
    private Panel pnlCentro;
    private Label lblNomeEmpresa;
    private Label lblSubTitulo;
    private Panel pnlRodape;
    private Label lblInstrucao;
    private Label lblDataHora;
    private Panel pnlStatusBar;
    private Label lblStatusBarTxt;

    public FormStandby(string nomeEmpresa = "PDV", string subTitulo = "O SISTEMA DO FUTURO")
    {
        _nomeEmpresa = nomeEmpresa;
        _subTitulo   = subTitulo;
        InitializeComponent();
    }

    private void FormStandby_Load(object? sender, EventArgs e)
    {
        this.lblNomeEmpresa!.Text    = _nomeEmpresa;
        this.lblSubTitulo!.Text      = _subTitulo;
        this.lblStatusBarTxt!.Text   = OemBranding.TextoStatusBarStandby;
        this.lblDataHora!.Text       = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");

        // The timer is created on Load, so it stays null if the form closes before loading; the
        // null-conditional calls in Confirmar and OnFormClosed rely on that.
        _timer = new System.Windows.Forms.Timer { Interval = 1000 };
        _timer.Tick += Timer_Tick;
        _timer.Start();
    }

    private void Timer_Tick(object? sender, EventArgs e)
        => lblDataHora!.Text = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");

    private void PnlTopo_Click(object? sender, EventArgs e) => Confirmar();
    private void LblAny_Click(object? sender, EventArgs e) => Confirmar();

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // KeyPreview is set in InitializeComponent, so these keys reach the form even while a
        // child control has focus.
        if (e.KeyCode is Keys.Enter or Keys.Space or Keys.Escape)
            Confirmar();
    }

    protected override void OnClick(EventArgs e)
    {
        base.OnClick(e);
        Confirmar();
    }

    private void Confirmar()
    {
        _timer?.Stop();
        // Setting DialogResult before Close lets a ShowDialog caller receive OK.
        this.DialogResult = DialogResult.OK;
        this.Close();
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Runs on every close path, including ones that skip Confirmar, so the timer is stopped
        // and released here.
        _timer?.Stop();
        _timer?.Dispose();
        base.OnFormClosed(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        DesenharOndas(e.Graphics);
    }

    private void DesenharOndas(Graphics g)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        int w = this.ClientSize.Width;
        int h = this.ClientSize.Height;

        // The waves sit progressively lower, taller and more opaque, each painted over the
        // previous one. With h = 768 the first has baseY 476.16 and swings 138.24 pixels above and
        // below it.
        DesenharOnda(g, w, h,
            cor:        Color.FromArgb(60, 180, 160, 210),
            baseY:      h * 0.62f,
            amplitude:  0.18f,
            fase:       0f);

        DesenharOnda(g, w, h,
            cor:        Color.FromArgb(80, 160, 130, 200),
            baseY:      h * 0.68f,
            amplitude:  0.22f,
            fase:       (float)(Math.PI / 2.5));

        DesenharOnda(g, w, h,
            cor:        Color.FromArgb(100, 140, 110, 190),
            baseY:      h * 0.74f,
            amplitude:  0.26f,
            fase:       (float)(Math.PI / 1.25));
    }

    private void DesenharOnda(Graphics g, int w, int h,
        Color cor, float baseY, float amplitude, float fase)
    {
        using var path = new GraphicsPath();
        int pontos = 120;
        float amp  = h * amplitude;

        var pts = new PointF[pontos + 2];
        // Dividing by pontos - 1 puts the last of the 120 samples exactly at x = w. The sine
        // argument advances 4π/120 per sample, giving just under two full periods across the
        // width.
        for (int i = 0; i < pontos; i++)
        {
            float x = (float)i / (pontos - 1) * w;
            float y = baseY + amp * (float)Math.Sin(fase + (float)i / pontos * Math.PI * 4);
            pts[i]  = new PointF(x, y);
        }
        // Two extra vertices at the bottom corners close the curve into a region filled down to
        // the form's bottom edge.
        pts[pontos]     = new PointF(w, h);
        pts[pontos + 1] = new PointF(0,  h);

        path.AddPolygon(pts);

        using var brush = new SolidBrush(cor);
        g.FillPath(brush, path);
    }

    // =========================================================
    //  DISPOSE
    // =========================================================
    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }

    // =========================================================
    //  InitializeComponent
    // =========================================================
    private void InitializeComponent()
    {
        pnlTopo       = new Panel();
        lblCaixaStatus = new Label();
        lblSubStatus   = new Label();
        btnConfig      = new Label();
        btnPower       = new Label();
        pnlCentro      = new Panel();
        lblSubTitulo   = new Label();
        lblNomeEmpresa = new Label();
        pnlRodape      = new Panel();
        lblDataHora    = new Label();
        lblInstrucao   = new Label();
        pnlStatusBar   = new Panel();
        lblStatusBarTxt = new Label();

        pnlTopo.SuspendLayout();
        pnlCentro.SuspendLayout();
        pnlRodape.SuspendLayout();
        pnlStatusBar.SuspendLayout();
        SuspendLayout();

        // pnlTopo — faixa azul
        pnlTopo.BackColor = System.Drawing.Color.FromArgb(0, 0, 192);
        pnlTopo.Controls.Add(lblCaixaStatus);
        pnlTopo.Controls.Add(lblSubStatus);
        pnlTopo.Controls.Add(btnConfig);
        pnlTopo.Controls.Add(btnPower);
        pnlTopo.Dock     = DockStyle.Top;
        pnlTopo.Location = new Point(0, 0);
        pnlTopo.Name     = "pnlTopo";
        pnlTopo.Size     = new Size(1366, 180);
        pnlTopo.TabIndex = 0;
        pnlTopo.Click   += PnlTopo_Click;

        // lblCaixaStatus — "Caixa Fechado"
        lblCaixaStatus.Dock      = DockStyle.Fill;
        lblCaixaStatus.Font      = new Font("Segoe UI", 65.25F, FontStyle.Bold, GraphicsUnit.Point, 0);
        lblCaixaStatus.ForeColor = System.Drawing.Color.White;
        lblCaixaStatus.Location  = new Point(0, 0);
        lblCaixaStatus.Name      = "lblCaixaStatus";
        lblCaixaStatus.Size      = new Size(1366, 130);
        lblCaixaStatus.TabIndex  = 0;
        lblCaixaStatus.Text      = "Caixa Fechado";
        lblCaixaStatus.TextAlign = ContentAlignment.MiddleCenter;
        lblCaixaStatus.Click    += LblAny_Click;

        // lblSubStatus — "Dirija-se ao próximo Caixa"
        lblSubStatus.Dock      = DockStyle.Bottom;
        lblSubStatus.Font      = new Font("Segoe UI Semibold", 24F, FontStyle.Bold, GraphicsUnit.Point, 0);
        lblSubStatus.ForeColor = System.Drawing.Color.White;
        lblSubStatus.Location  = new Point(0, 130);
        lblSubStatus.Name      = "lblSubStatus";
        lblSubStatus.Size      = new Size(1366, 50);
        lblSubStatus.TabIndex  = 1;
        lblSubStatus.Text      = "Dirija-se ao próximo Caixa";
        lblSubStatus.TextAlign = ContentAlignment.MiddleCenter;
        lblSubStatus.Click    += LblAny_Click;

        // btnConfig — engrenagem (canto superior direito)
        btnConfig.Cursor    = Cursors.Hand;
        btnConfig.Font      = new Font("Segoe UI", 24F, FontStyle.Regular);
        btnConfig.ForeColor = Color.FromArgb(100, 60, 160);
        btnConfig.Location  = new Point(1280, 100);
        btnConfig.Name      = "btnConfig";
        btnConfig.Size      = new Size(70, 70);
        btnConfig.TabIndex  = 3;
        btnConfig.Text      = "⚙";
        btnConfig.TextAlign = ContentAlignment.MiddleCenter;
        btnConfig.Click    += LblAny_Click;

        // btnPower — botão power (canto superior direito)
        btnPower.Cursor    = Cursors.Hand;
        btnPower.Font      = new Font("Segoe UI", 28F, FontStyle.Bold);
        btnPower.ForeColor = Color.FromArgb(100, 60, 160);
        btnPower.Location  = new Point(1280, 20);
        btnPower.Name      = "btnPower";
        btnPower.Size      = new Size(70, 70);
        btnPower.TabIndex  = 2;
        btnPower.Text      = "⏻";
        btnPower.TextAlign = ContentAlignment.MiddleCenter;
        btnPower.Click    += LblAny_Click;

        // pnlCentro
        pnlCentro.BackColor = Color.Transparent;
        pnlCentro.Controls.Add(lblSubTitulo);
        pnlCentro.Controls.Add(lblNomeEmpresa);
        pnlCentro.Dock     = DockStyle.Fill;
        pnlCentro.Location = new Point(0, 180);
        pnlCentro.Name     = "pnlCentro";
        pnlCentro.Size     = new Size(1366, 452);
        pnlCentro.TabIndex = 1;
        pnlCentro.Click   += PnlTopo_Click;

        // lblSubTitulo — "O SISTEMA DO FUTURO"
        lblSubTitulo.Dock      = DockStyle.Bottom;
        lblSubTitulo.Font      = new Font("Segoe UI", 13F, FontStyle.Regular);
        lblSubTitulo.ForeColor = System.Drawing.Color.White;
        lblSubTitulo.Location  = new Point(0, 402);
        lblSubTitulo.Name      = "lblSubTitulo";
        lblSubTitulo.Size      = new Size(1366, 50);
        lblSubTitulo.TabIndex  = 1;
        lblSubTitulo.TextAlign = ContentAlignment.MiddleCenter;
        lblSubTitulo.Click    += LblAny_Click;

        // lblNomeEmpresa — texto grande
        lblNomeEmpresa.Dock      = DockStyle.Fill;
        lblNomeEmpresa.Font      = new Font("Segoe UI", 42F, FontStyle.Bold);
        lblNomeEmpresa.ForeColor = System.Drawing.Color.White;
        lblNomeEmpresa.Location  = new Point(0, 0);
        lblNomeEmpresa.Name      = "lblNomeEmpresa";
        lblNomeEmpresa.Size      = new Size(1366, 452);
        lblNomeEmpresa.TabIndex  = 0;
        lblNomeEmpresa.TextAlign = ContentAlignment.MiddleCenter;
        lblNomeEmpresa.Click    += LblAny_Click;

        // pnlRodape — data + instrução
        pnlRodape.BackColor = Color.Transparent;
        pnlRodape.Controls.Add(lblDataHora);
        pnlRodape.Controls.Add(lblInstrucao);
        pnlRodape.Dock     = DockStyle.Bottom;
        pnlRodape.Location = new Point(0, 632);
        pnlRodape.Name     = "pnlRodape";
        pnlRodape.Size     = new Size(1366, 100);
        pnlRodape.TabIndex = 2;
        pnlRodape.Click   += PnlTopo_Click;

        // lblDataHora
        lblDataHora.Dock      = DockStyle.Fill;
        lblDataHora.Font      = new Font("Segoe UI", 27.75F, FontStyle.Bold, GraphicsUnit.Point, 0);
        lblDataHora.ForeColor = System.Drawing.Color.White;
        lblDataHora.Location  = new Point(0, 0);
        lblDataHora.Name      = "lblDataHora";
        lblDataHora.Size      = new Size(1366, 64);
        lblDataHora.TabIndex  = 1;
        lblDataHora.Text      = "00/00/0000 00:00:00";
        lblDataHora.TextAlign = ContentAlignment.MiddleCenter;
        lblDataHora.Click    += LblAny_Click;

        // lblInstrucao
        lblInstrucao.Dock      = DockStyle.Bottom;
        lblInstrucao.Font      = new Font("Segoe UI", 13F, FontStyle.Bold);
        lblInstrucao.ForeColor = System.Drawing.Color.White;
        lblInstrucao.Location  = new Point(0, 64);
        lblInstrucao.Name      = "lblInstrucao";
        lblInstrucao.Size      = new Size(1366, 36);
        lblInstrucao.TabIndex  = 0;
        lblInstrucao.Text      = "Toque ou pressione ENTER para iniciar este Ponto de Venda";
        lblInstrucao.TextAlign = ContentAlignment.MiddleCenter;
        lblInstrucao.Click    += LblAny_Click;

        // pnlStatusBar — rodapé escuro
        pnlStatusBar.BackColor = Color.FromArgb(60, 40, 100);
        pnlStatusBar.Controls.Add(lblStatusBarTxt);
        pnlStatusBar.Dock     = DockStyle.Bottom;
        pnlStatusBar.Location = new Point(0, 732);
        pnlStatusBar.Name     = "pnlStatusBar";
        pnlStatusBar.Size     = new Size(1366, 36);
        pnlStatusBar.TabIndex = 3;

        // lblStatusBarTxt
        lblStatusBarTxt.BackColor = Color.FromArgb(0, 0, 192);
        lblStatusBarTxt.Dock      = DockStyle.Fill;
        lblStatusBarTxt.Font      = new Font("Segoe UI", 9F);
        lblStatusBarTxt.ForeColor = System.Drawing.Color.White;
        lblStatusBarTxt.Location  = new Point(0, 0);
        lblStatusBarTxt.Name      = "lblStatusBarTxt";
        lblStatusBarTxt.Size      = new Size(1366, 36);
        lblStatusBarTxt.TabIndex  = 0;
        lblStatusBarTxt.Text      = "PDV";
        lblStatusBarTxt.TextAlign = ContentAlignment.MiddleCenter;

        // FormStandby
        BackColor           = System.Drawing.Color.MediumBlue;
        ClientSize          = new Size(1366, 768);
        Controls.Add(pnlCentro);
        Controls.Add(pnlRodape);
        Controls.Add(pnlStatusBar);
        Controls.Add(pnlTopo);
        FormBorderStyle = FormBorderStyle.None;
        KeyPreview      = true;
        Name            = "FormStandby";
        StartPosition   = FormStartPosition.CenterScreen;
        Text            = "Caixa Fechado";
        WindowState     = FormWindowState.Maximized;
        Load           += FormStandby_Load;

        pnlTopo.ResumeLayout(false);
        pnlCentro.ResumeLayout(false);
        pnlRodape.ResumeLayout(false);
        pnlStatusBar.ResumeLayout(false);
        ResumeLayout(false);
    }
}
