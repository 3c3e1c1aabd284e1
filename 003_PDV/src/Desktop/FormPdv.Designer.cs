namespace PDV.Desktop
{
    public partial class FormPdv : FormLayoutPadrao
    {
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyleAlt = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyleHeader = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle2 = new System.Windows.Forms.DataGridViewCellStyle();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormPdv));
            this.pnlTopBar = new System.Windows.Forms.Panel();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.pnlTopBarCenter = new System.Windows.Forms.Panel();
            this.BtnMesas = new System.Windows.Forms.Button();
            this.pnlTopBarRight = new System.Windows.Forms.Panel();
            this.lblTopVersaoLabel = new System.Windows.Forms.Label();
            this.lblTopVersao = new System.Windows.Forms.Label();
            this.btnStatusConexao = new System.Windows.Forms.Button();
            this.btnTopMinimizar = new System.Windows.Forms.Button();
            this.btnTopFechar = new System.Windows.Forms.Button();
            this.pnlTopBarLeft = new System.Windows.Forms.Panel();
            this.lblTopOperadorLabel = new System.Windows.Forms.Label();
            this.lblTopOperador = new System.Windows.Forms.Label();
            this.sepTop1 = new System.Windows.Forms.Panel();
            this.lblTopCaixaLabel = new System.Windows.Forms.Label();
            this.lblTopCaixa = new System.Windows.Forms.Label();
            this.sepTop2 = new System.Windows.Forms.Panel();
            this.lblTopEmpresaLabel = new System.Windows.Forms.Label();
            this.lblTopEmpresa = new System.Windows.Forms.Label();
            this.pnlMain = new System.Windows.Forms.Panel();
            this.pnlRight = new System.Windows.Forms.Panel();
            this.grpCupomFiscal = new System.Windows.Forms.GroupBox();
            this.dgvCupom = new System.Windows.Forms.DataGridView();
            this.pnlLeft = new System.Windows.Forms.Panel();
            this.pnlNomeProduto = new System.Windows.Forms.Panel();
            this.pictureBox2 = new System.Windows.Forms.PictureBox();
            this.lblDetalheProdutoNome = new System.Windows.Forms.Label();
            this.pnlMensagem = new System.Windows.Forms.Panel();
            this.lblMensagemPrincipal = new System.Windows.Forms.Label();
            this.pnlTotaisRodapeEsq = new System.Windows.Forms.Panel();
            this.pnlTotalVendaBox = new System.Windows.Forms.Panel();
            this.lblSubtotalValor = new System.Windows.Forms.Label();
            this.lblTotalVendaLabel = new System.Windows.Forms.Label();
            this.pnlDetalhesNumericos = new System.Windows.Forms.Panel();
            this.pnlQtdBox = new System.Windows.Forms.Panel();
            this.lblQtdValor = new System.Windows.Forms.Label();
            this.lblQtdLabel = new System.Windows.Forms.Label();
            this.pnlVlUnitBox = new System.Windows.Forms.Panel();
            this.lblVlUnitValor = new System.Windows.Forms.Label();
            this.lblVlUnitLabel = new System.Windows.Forms.Label();
            this.pnlTotalItemBox = new System.Windows.Forms.Panel();
            this.lblTotalItemValor = new System.Windows.Forms.Label();
            this.lblTotalItemLabel = new System.Windows.Forms.Label();
            this.pnlEntrada = new System.Windows.Forms.Panel();
            this.lblComando = new System.Windows.Forms.Label();
            this.txtEntrada = new System.Windows.Forms.TextBox();
            this.pnlTituloCaixa = new System.Windows.Forms.Panel();
            this.lblTitulo = new System.Windows.Forms.Label();
            this.pnlBotoesAcao = new System.Windows.Forms.Panel();
            this.flBotoesAcao = new System.Windows.Forms.FlowLayoutPanel();
            this.btnF2 = new System.Windows.Forms.Button();
            this.imageList1 = new System.Windows.Forms.ImageList(this.components);
            this.btnF3 = new System.Windows.Forms.Button();
            this.btnF5 = new System.Windows.Forms.Button();
            this.btnF7 = new System.Windows.Forms.Button();
            this.btnF8 = new System.Windows.Forms.Button();
            this.btnF9 = new System.Windows.Forms.Button();
            this.btnF10 = new System.Windows.Forms.Button();
            this.btnF11 = new System.Windows.Forms.Button();
            this.btnF12 = new System.Windows.Forms.Button();
            this.btnMaisOpcoes = new System.Windows.Forms.Button();
            this.button1 = new System.Windows.Forms.Button();
            this.btnF6 = new System.Windows.Forms.Button();
            this.BtnRecebimentoContas = new System.Windows.Forms.Button();
            this.BtnMenuTef = new System.Windows.Forms.Button();
            this.BtnConfigSistema = new System.Windows.Forms.Button();
            this.BtnConfigBalanca = new System.Windows.Forms.Button();
            this.BtnConsultaStatus = new System.Windows.Forms.Button();
            this.pnlHeader = new System.Windows.Forms.Panel();
            this.pnlHeaderRight = new System.Windows.Forms.Panel();
            this.grpDetalhesItem = new System.Windows.Forms.GroupBox();
            this.lblDetalheProduto = new System.Windows.Forms.Label();
            this.lblDetalheQtdXValor = new System.Windows.Forms.Label();
            this.grpTotais = new System.Windows.Forms.GroupBox();
            this.pnlStatusComando = new System.Windows.Forms.Panel();
            this.lblStatus = new System.Windows.Forms.Label();
            this.pnlBotoes = new System.Windows.Forms.FlowLayoutPanel();
            this.btnF1 = new System.Windows.Forms.Button();
            this.btnF4 = new System.Windows.Forms.Button();
            this.grpMensagens = new System.Windows.Forms.GroupBox();
            this.lblOperador = new System.Windows.Forms.Label();
            this.lblCaixa = new System.Windows.Forms.Label();
            this.lblCliente = new System.Windows.Forms.Label();
            this.pnlTopBar.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.pnlTopBarCenter.SuspendLayout();
            this.pnlTopBarRight.SuspendLayout();
            this.pnlTopBarLeft.SuspendLayout();
            this.pnlMain.SuspendLayout();
            this.pnlRight.SuspendLayout();
            this.grpCupomFiscal.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dgvCupom)).BeginInit();
            this.pnlLeft.SuspendLayout();
            this.pnlNomeProduto.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).BeginInit();
            this.pnlMensagem.SuspendLayout();
            this.pnlTotaisRodapeEsq.SuspendLayout();
            this.pnlTotalVendaBox.SuspendLayout();
            this.pnlDetalhesNumericos.SuspendLayout();
            this.pnlQtdBox.SuspendLayout();
            this.pnlVlUnitBox.SuspendLayout();
            this.pnlTotalItemBox.SuspendLayout();
            this.pnlEntrada.SuspendLayout();
            this.pnlTituloCaixa.SuspendLayout();
            this.pnlBotoesAcao.SuspendLayout();
            this.flBotoesAcao.SuspendLayout();
            this.grpDetalhesItem.SuspendLayout();
            this.SuspendLayout();

            this.pnlTopBar.BackColor = System.Drawing.Color.FromArgb(7, 58, 133);
            this.pnlTopBar.Controls.Add(this.pictureBox1);
            this.pnlTopBar.Controls.Add(this.pnlTopBarCenter);
            this.pnlTopBar.Controls.Add(this.pnlTopBarRight);
            this.pnlTopBar.Controls.Add(this.pnlTopBarLeft);
            this.pnlTopBar.Dock = System.Windows.Forms.DockStyle.Top;
            this.pnlTopBar.Location = new System.Drawing.Point(0, 0);
            this.pnlTopBar.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.pnlTopBar.Name = "pnlTopBar";
            this.pnlTopBar.Size = new System.Drawing.Size(1485, 148);
            this.pnlTopBar.TabIndex = 0;

            this.pictureBox1.Location = new System.Drawing.Point(7, 56);
            this.pictureBox1.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(355, 80);
            this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.pictureBox1.TabIndex = 9;
            this.pictureBox1.TabStop = false;

            this.pnlTopBarCenter.BackColor = System.Drawing.Color.Transparent;
            this.pnlTopBarCenter.Controls.Add(this.BtnMesas);
            this.pnlTopBarCenter.Location = new System.Drawing.Point(583, 0);
            this.pnlTopBarCenter.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.pnlTopBarCenter.Name = "pnlTopBarCenter";
            this.pnlTopBarCenter.Size = new System.Drawing.Size(523, 48);
            this.pnlTopBarCenter.TabIndex = 2;

            this.BtnMesas.Location = new System.Drawing.Point(361, 10);
            this.BtnMesas.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.BtnMesas.Name = "BtnMesas";
            this.BtnMesas.Size = new System.Drawing.Size(86, 29);
            this.BtnMesas.TabIndex = 0;
            this.BtnMesas.Text = "Mesas";
            this.BtnMesas.UseVisualStyleBackColor = true;
            this.BtnMesas.Visible = false;
            this.BtnMesas.Click += new System.EventHandler(this.BtnMesas_Click);

            this.pnlTopBarRight.BackColor = System.Drawing.Color.Transparent;
            this.pnlTopBarRight.Controls.Add(this.lblTopVersaoLabel);
            this.pnlTopBarRight.Controls.Add(this.lblTopVersao);
            this.pnlTopBarRight.Controls.Add(this.btnStatusConexao);
            this.pnlTopBarRight.Controls.Add(this.btnTopMinimizar);
            this.pnlTopBarRight.Controls.Add(this.btnTopFechar);
            this.pnlTopBarRight.Dock = System.Windows.Forms.DockStyle.Right;
            this.pnlTopBarRight.Location = new System.Drawing.Point(1107, 0);
            this.pnlTopBarRight.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.pnlTopBarRight.Name = "pnlTopBarRight";
            this.pnlTopBarRight.Size = new System.Drawing.Size(378, 148);
            this.pnlTopBarRight.TabIndex = 1;

            this.lblTopVersaoLabel.Font = new System.Drawing.Font("Segoe UI", 7F);
            this.lblTopVersaoLabel.ForeColor = System.Drawing.Color.FromArgb(160, 160, 160);
            this.lblTopVersaoLabel.Location = new System.Drawing.Point(240, 6);
            this.lblTopVersaoLabel.Name = "lblTopVersaoLabel";
            this.lblTopVersaoLabel.Size = new System.Drawing.Size(80, 18);
            this.lblTopVersaoLabel.TabIndex = 0;
            this.lblTopVersaoLabel.Text = "Versão PDV:";
            this.lblTopVersaoLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

            this.lblTopVersao.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.lblTopVersao.Font = new System.Drawing.Font("Segoe UI", 8.5F, System.Drawing.FontStyle.Bold);
            this.lblTopVersao.ForeColor = System.Drawing.Color.Transparent;
            this.lblTopVersao.Location = new System.Drawing.Point(240, 24);
            this.lblTopVersao.Name = "lblTopVersao";
            this.lblTopVersao.Size = new System.Drawing.Size(80, 22);
            this.lblTopVersao.TabIndex = 1;
            this.lblTopVersao.Text = "1.0.0";
            this.lblTopVersao.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

            this.btnStatusConexao.BackColor = System.Drawing.Color.FromArgb(80, 80, 80);
            this.btnStatusConexao.FlatAppearance.BorderSize = 0;
            this.btnStatusConexao.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnStatusConexao.Font = new System.Drawing.Font("Segoe UI", 8.5F, System.Drawing.FontStyle.Bold);
            this.btnStatusConexao.ForeColor = System.Drawing.Color.White;
            this.btnStatusConexao.Location = new System.Drawing.Point(6, 6);
            this.btnStatusConexao.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.btnStatusConexao.Name = "btnStatusConexao";
            this.btnStatusConexao.Size = new System.Drawing.Size(200, 35);
            this.btnStatusConexao.TabIndex = 2;
            this.btnStatusConexao.TabStop = false;
            this.btnStatusConexao.Text = "● VERIFICANDO";
            this.btnStatusConexao.UseVisualStyleBackColor = false;

            this.btnTopMinimizar.BackColor = System.Drawing.Color.FromArgb(55, 71, 79);
            this.btnTopMinimizar.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnTopMinimizar.FlatAppearance.BorderSize = 0;
            this.btnTopMinimizar.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnTopMinimizar.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
            this.btnTopMinimizar.ForeColor = System.Drawing.Color.White;
            this.btnTopMinimizar.Location = new System.Drawing.Point(282, 6);
            this.btnTopMinimizar.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.btnTopMinimizar.Name = "btnTopMinimizar";
            this.btnTopMinimizar.Size = new System.Drawing.Size(34, 35);
            this.btnTopMinimizar.TabIndex = 3;
            this.btnTopMinimizar.Text = "—";
            this.btnTopMinimizar.UseVisualStyleBackColor = false;
            this.btnTopMinimizar.Click += new System.EventHandler(this.BtnTopMinimizar_Click);

            this.btnTopFechar.BackColor = System.Drawing.Color.FromArgb(183, 28, 28);
            this.btnTopFechar.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnTopFechar.FlatAppearance.BorderSize = 0;
            this.btnTopFechar.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnTopFechar.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
            this.btnTopFechar.ForeColor = System.Drawing.Color.White;
            this.btnTopFechar.Location = new System.Drawing.Point(330, 6);
            this.btnTopFechar.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.btnTopFechar.Name = "btnTopFechar";
            this.btnTopFechar.Size = new System.Drawing.Size(34, 35);
            this.btnTopFechar.TabIndex = 4;
            this.btnTopFechar.Text = "✕";
            this.btnTopFechar.UseVisualStyleBackColor = false;
            this.btnTopFechar.Click += new System.EventHandler(this.BtnTopFechar_Click);

            this.pnlTopBarLeft.BackColor = System.Drawing.Color.Transparent;
            this.pnlTopBarLeft.Controls.Add(this.lblTopOperadorLabel);
            this.pnlTopBarLeft.Controls.Add(this.lblTopOperador);
            this.pnlTopBarLeft.Controls.Add(this.sepTop1);
            this.pnlTopBarLeft.Controls.Add(this.lblTopCaixaLabel);
            this.pnlTopBarLeft.Controls.Add(this.lblTopCaixa);
            this.pnlTopBarLeft.Controls.Add(this.sepTop2);
            this.pnlTopBarLeft.Controls.Add(this.lblTopEmpresaLabel);
            this.pnlTopBarLeft.Controls.Add(this.lblTopEmpresa);
            this.pnlTopBarLeft.Location = new System.Drawing.Point(0, 0);
            this.pnlTopBarLeft.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.pnlTopBarLeft.Name = "pnlTopBarLeft";
            this.pnlTopBarLeft.Size = new System.Drawing.Size(583, 48);
            this.pnlTopBarLeft.TabIndex = 0;

            this.lblTopOperadorLabel.Font = new System.Drawing.Font("Segoe UI", 7F);
            this.lblTopOperadorLabel.ForeColor = System.Drawing.Color.FromArgb(160, 160, 160);
            this.lblTopOperadorLabel.Location = new System.Drawing.Point(11, 6);
            this.lblTopOperadorLabel.Name = "lblTopOperadorLabel";
            this.lblTopOperadorLabel.Size = new System.Drawing.Size(66, 18);
            this.lblTopOperadorLabel.TabIndex = 0;
            this.lblTopOperadorLabel.Text = "Operador:";
            this.lblTopOperadorLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

            this.lblTopOperador.Font = new System.Drawing.Font("Segoe UI", 8.5F, System.Drawing.FontStyle.Bold);
            this.lblTopOperador.ForeColor = System.Drawing.Color.White;
            this.lblTopOperador.Location = new System.Drawing.Point(11, 24);
            this.lblTopOperador.Name = "lblTopOperador";
            this.lblTopOperador.Size = new System.Drawing.Size(169, 20);
            this.lblTopOperador.TabIndex = 1;
            this.lblTopOperador.Text = "—";
            this.lblTopOperador.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

            this.sepTop1.BackColor = System.Drawing.Color.FromArgb(55, 55, 55);
            this.sepTop1.Location = new System.Drawing.Point(189, 6);
            this.sepTop1.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.sepTop1.Name = "sepTop1";
            this.sepTop1.Size = new System.Drawing.Size(1, 35);
            this.sepTop1.TabIndex = 2;

            this.lblTopCaixaLabel.Font = new System.Drawing.Font("Segoe UI", 7F);
            this.lblTopCaixaLabel.ForeColor = System.Drawing.Color.FromArgb(160, 160, 160);
            this.lblTopCaixaLabel.Location = new System.Drawing.Point(198, 6);
            this.lblTopCaixaLabel.Name = "lblTopCaixaLabel";
            this.lblTopCaixaLabel.Size = new System.Drawing.Size(66, 18);
            this.lblTopCaixaLabel.TabIndex = 3;
            this.lblTopCaixaLabel.Text = "Nº Caixa:";
            this.lblTopCaixaLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

            this.lblTopCaixa.Font = new System.Drawing.Font("Segoe UI", 8.5F, System.Drawing.FontStyle.Bold);
            this.lblTopCaixa.ForeColor = System.Drawing.Color.White;
            this.lblTopCaixa.Location = new System.Drawing.Point(198, 24);
            this.lblTopCaixa.Name = "lblTopCaixa";
            this.lblTopCaixa.Size = new System.Drawing.Size(63, 20);
            this.lblTopCaixa.TabIndex = 4;
            this.lblTopCaixa.Text = "1";
            this.lblTopCaixa.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

            this.sepTop2.BackColor = System.Drawing.Color.FromArgb(55, 55, 55);
            this.sepTop2.Location = new System.Drawing.Point(269, 6);
            this.sepTop2.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.sepTop2.Name = "sepTop2";
            this.sepTop2.Size = new System.Drawing.Size(1, 35);
            this.sepTop2.TabIndex = 5;

            this.lblTopEmpresaLabel.Font = new System.Drawing.Font("Segoe UI", 7F);
            this.lblTopEmpresaLabel.ForeColor = System.Drawing.Color.FromArgb(160, 160, 160);
            this.lblTopEmpresaLabel.Location = new System.Drawing.Point(278, 6);
            this.lblTopEmpresaLabel.Name = "lblTopEmpresaLabel";
            this.lblTopEmpresaLabel.Size = new System.Drawing.Size(66, 18);
            this.lblTopEmpresaLabel.TabIndex = 6;
            this.lblTopEmpresaLabel.Text = "Empresa:";
            this.lblTopEmpresaLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

            this.lblTopEmpresa.Font = new System.Drawing.Font("Segoe UI", 8.5F, System.Drawing.FontStyle.Bold);
            this.lblTopEmpresa.ForeColor = System.Drawing.Color.White;
            this.lblTopEmpresa.Location = new System.Drawing.Point(278, 24);
            this.lblTopEmpresa.Name = "lblTopEmpresa";
            this.lblTopEmpresa.Size = new System.Drawing.Size(297, 20);
            this.lblTopEmpresa.TabIndex = 7;
            this.lblTopEmpresa.Text = "—";
            this.lblTopEmpresa.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

            this.pnlMain.BackColor = System.Drawing.Color.Transparent;
            this.pnlMain.Controls.Add(this.pnlRight);
            this.pnlMain.Controls.Add(this.pnlLeft);
            this.pnlMain.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlMain.Location = new System.Drawing.Point(0, 148);
            this.pnlMain.Margin = new System.Windows.Forms.Padding(0);
            this.pnlMain.Name = "pnlMain";
            this.pnlMain.Size = new System.Drawing.Size(1485, 790);
            this.pnlMain.TabIndex = 1;

            this.pnlRight.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.pnlRight.BackColor = System.Drawing.Color.White;
            this.pnlRight.Controls.Add(this.grpCupomFiscal);
            this.pnlRight.Location = new System.Drawing.Point(973, 0);
            this.pnlRight.Margin = new System.Windows.Forms.Padding(0);
            this.pnlRight.Name = "pnlRight";
            this.pnlRight.Size = new System.Drawing.Size(512, 790);
            this.pnlRight.TabIndex = 0;

            this.grpCupomFiscal.BackColor = System.Drawing.Color.White;
            this.grpCupomFiscal.Controls.Add(this.dgvCupom);
            this.grpCupomFiscal.Dock = System.Windows.Forms.DockStyle.Fill;
            this.grpCupomFiscal.Font = new System.Drawing.Font("Segoe UI", 8F, System.Drawing.FontStyle.Bold);
            this.grpCupomFiscal.ForeColor = System.Drawing.Color.Blue;
            this.grpCupomFiscal.Location = new System.Drawing.Point(0, 0);
            this.grpCupomFiscal.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.grpCupomFiscal.Name = "grpCupomFiscal";
            this.grpCupomFiscal.Padding = new System.Windows.Forms.Padding(5, 10, 5, 5);
            this.grpCupomFiscal.Size = new System.Drawing.Size(512, 790);
            this.grpCupomFiscal.TabIndex = 0;
            this.grpCupomFiscal.TabStop = false;
            this.grpCupomFiscal.Text = "Clique duplo para alterar QTD | Clique delete no teclado para ecluir o item";

            this.dgvCupom.AllowUserToAddRows = false;
            this.dgvCupom.AllowUserToDeleteRows = false;
            this.dgvCupom.AllowUserToResizeRows = false;
            dataGridViewCellStyleAlt.BackColor = System.Drawing.Color.FromArgb(245, 250, 248);
            this.dgvCupom.AlternatingRowsDefaultCellStyle = dataGridViewCellStyleAlt;
            this.dgvCupom.BackgroundColor = System.Drawing.Color.White;
            this.dgvCupom.BorderStyle = System.Windows.Forms.BorderStyle.None;
            dataGridViewCellStyleHeader.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleCenter;
            dataGridViewCellStyleHeader.BackColor = System.Drawing.Color.FromArgb(0, 121, 107);
            dataGridViewCellStyleHeader.Font = new System.Drawing.Font("Segoe UI", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            dataGridViewCellStyleHeader.ForeColor = System.Drawing.Color.White;
            dataGridViewCellStyleHeader.SelectionBackColor = System.Drawing.Color.FromArgb(0, 121, 107);
            dataGridViewCellStyleHeader.SelectionForeColor = System.Drawing.Color.White;
            dataGridViewCellStyleHeader.WrapMode = System.Windows.Forms.DataGridViewTriState.True;
            this.dgvCupom.ColumnHeadersDefaultCellStyle = dataGridViewCellStyleHeader;
            this.dgvCupom.ColumnHeadersHeight = 36;
            this.dgvCupom.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            dataGridViewCellStyle2.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle2.BackColor = System.Drawing.Color.White;
            dataGridViewCellStyle2.Font = new System.Drawing.Font("Segoe UI Semibold", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            dataGridViewCellStyle2.ForeColor = System.Drawing.Color.Blue;
            dataGridViewCellStyle2.SelectionBackColor = System.Drawing.Color.FromArgb(77, 182, 172);
            dataGridViewCellStyle2.SelectionForeColor = System.Drawing.Color.White;
            dataGridViewCellStyle2.WrapMode = System.Windows.Forms.DataGridViewTriState.False;
            this.dgvCupom.DefaultCellStyle = dataGridViewCellStyle2;
            this.dgvCupom.Dock = System.Windows.Forms.DockStyle.Fill;
            this.dgvCupom.GridColor = System.Drawing.Color.FromArgb(215, 228, 226);
            this.dgvCupom.Location = new System.Drawing.Point(5, 25);
            this.dgvCupom.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.dgvCupom.MultiSelect = false;
            this.dgvCupom.Name = "dgvCupom";
            this.dgvCupom.ReadOnly = true;
            this.dgvCupom.RowHeadersVisible = false;
            this.dgvCupom.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.dgvCupom.Size = new System.Drawing.Size(502, 760);
            this.dgvCupom.TabIndex = 0;


            this.pnlLeft.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.pnlLeft.BackColor = System.Drawing.Color.Transparent;
            this.pnlLeft.Controls.Add(this.pnlNomeProduto);
            this.pnlLeft.Controls.Add(this.pnlMensagem);
            this.pnlLeft.Controls.Add(this.pnlTotaisRodapeEsq);
            this.pnlLeft.Controls.Add(this.pnlDetalhesNumericos);
            this.pnlLeft.Controls.Add(this.pnlEntrada);
            this.pnlLeft.Controls.Add(this.pnlTituloCaixa);
            this.pnlLeft.Location = new System.Drawing.Point(0, 0);
            this.pnlLeft.Margin = new System.Windows.Forms.Padding(0);
            this.pnlLeft.Name = "pnlLeft";
            this.pnlLeft.Size = new System.Drawing.Size(973, 790);
            this.pnlLeft.TabIndex = 1;


            this.pnlNomeProduto.BackColor = System.Drawing.Color.Transparent;
            this.pnlNomeProduto.Controls.Add(this.pictureBox2);
            this.pnlNomeProduto.Controls.Add(this.lblDetalheProdutoNome);
            this.pnlNomeProduto.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlNomeProduto.Location = new System.Drawing.Point(0, 393);
            this.pnlNomeProduto.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.pnlNomeProduto.Name = "pnlNomeProduto";
            this.pnlNomeProduto.Size = new System.Drawing.Size(973, 269);
            this.pnlNomeProduto.TabIndex = 3;

            this.pictureBox2.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.pictureBox2.Location = new System.Drawing.Point(357, 11);
            this.pictureBox2.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.pictureBox2.Name = "pictureBox2";
            this.pictureBox2.Size = new System.Drawing.Size(229, 253);
            this.pictureBox2.TabIndex = 1;
            this.pictureBox2.TabStop = false;

            this.lblDetalheProdutoNome.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lblDetalheProdutoNome.Font = new System.Drawing.Font("Segoe UI", 11F, System.Drawing.FontStyle.Italic);
            this.lblDetalheProdutoNome.ForeColor = System.Drawing.Color.FromArgb(200, 255, 248);
            this.lblDetalheProdutoNome.Location = new System.Drawing.Point(0, 289);
            this.lblDetalheProdutoNome.Name = "lblDetalheProdutoNome";
            this.lblDetalheProdutoNome.Size = new System.Drawing.Size(973, 0);
            this.lblDetalheProdutoNome.TabIndex = 0;
            this.lblDetalheProdutoNome.Text = "Aguardando produto...";
            this.lblDetalheProdutoNome.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

            this.pnlMensagem.BackColor = System.Drawing.Color.Transparent;
            this.pnlMensagem.Controls.Add(this.lblMensagemPrincipal);
            this.pnlMensagem.Dock = System.Windows.Forms.DockStyle.Top;
            this.pnlMensagem.Location = new System.Drawing.Point(0, 321);
            this.pnlMensagem.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.pnlMensagem.Name = "pnlMensagem";
            this.pnlMensagem.Size = new System.Drawing.Size(973, 72);
            this.pnlMensagem.TabIndex = 3;

            this.lblMensagemPrincipal.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblMensagemPrincipal.Font = new System.Drawing.Font("Segoe UI", 18F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblMensagemPrincipal.ForeColor = System.Drawing.Color.FromArgb(210, 255, 248);
            this.lblMensagemPrincipal.Location = new System.Drawing.Point(0, 0);
            this.lblMensagemPrincipal.Name = "lblMensagemPrincipal";
            this.lblMensagemPrincipal.Size = new System.Drawing.Size(973, 72);
            this.lblMensagemPrincipal.TabIndex = 0;
            this.lblMensagemPrincipal.Text = MensagemSistemaPronto;
            this.lblMensagemPrincipal.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

            this.pnlTotaisRodapeEsq.BackColor = System.Drawing.Color.Transparent;
            this.pnlTotaisRodapeEsq.Controls.Add(this.pnlTotalVendaBox);
            this.pnlTotaisRodapeEsq.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.pnlTotaisRodapeEsq.Location = new System.Drawing.Point(0, 662);
            this.pnlTotaisRodapeEsq.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.pnlTotaisRodapeEsq.Name = "pnlTotaisRodapeEsq";
            this.pnlTotaisRodapeEsq.Padding = new System.Windows.Forms.Padding(0, 8, 0, 0);
            this.pnlTotaisRodapeEsq.Size = new System.Drawing.Size(973, 128);
            this.pnlTotaisRodapeEsq.TabIndex = 4;


            this.pnlTotalVendaBox.BackColor = System.Drawing.Color.FromArgb(200, 238, 234);
            this.pnlTotalVendaBox.Controls.Add(this.lblSubtotalValor);
            this.pnlTotalVendaBox.Controls.Add(this.lblTotalVendaLabel);
            this.pnlTotalVendaBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlTotalVendaBox.Location = new System.Drawing.Point(0, 8);
            this.pnlTotalVendaBox.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.pnlTotalVendaBox.Name = "pnlTotalVendaBox";
            this.pnlTotalVendaBox.Padding = new System.Windows.Forms.Padding(9, 5, 9, 5);
            this.pnlTotalVendaBox.Size = new System.Drawing.Size(973, 120);
            this.pnlTotalVendaBox.TabIndex = 2;

            this.lblSubtotalValor.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblSubtotalValor.Font = new System.Drawing.Font("Segoe UI", 44.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblSubtotalValor.ForeColor = System.Drawing.Color.Green;
            this.lblSubtotalValor.Location = new System.Drawing.Point(9, 30);
            this.lblSubtotalValor.Name = "lblSubtotalValor";
            this.lblSubtotalValor.Size = new System.Drawing.Size(955, 85);
            this.lblSubtotalValor.TabIndex = 1;
            this.lblSubtotalValor.Text = "R$ 0,00";
            this.lblSubtotalValor.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

            this.lblTotalVendaLabel.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblTotalVendaLabel.Font = new System.Drawing.Font("Segoe UI", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblTotalVendaLabel.ForeColor = System.Drawing.Color.FromArgb(0, 100, 80);
            this.lblTotalVendaLabel.Location = new System.Drawing.Point(9, 5);
            this.lblTotalVendaLabel.Name = "lblTotalVendaLabel";
            this.lblTotalVendaLabel.Size = new System.Drawing.Size(955, 25);
            this.lblTotalVendaLabel.TabIndex = 0;
            this.lblTotalVendaLabel.Text = "Total da Venda:";


            this.pnlDetalhesNumericos.BackColor = System.Drawing.Color.Transparent;
            this.pnlDetalhesNumericos.Controls.Add(this.pnlQtdBox);
            this.pnlDetalhesNumericos.Controls.Add(this.pnlVlUnitBox);
            this.pnlDetalhesNumericos.Controls.Add(this.pnlTotalItemBox);
            this.pnlDetalhesNumericos.Dock = System.Windows.Forms.DockStyle.Top;
            this.pnlDetalhesNumericos.Location = new System.Drawing.Point(0, 212);
            this.pnlDetalhesNumericos.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.pnlDetalhesNumericos.Name = "pnlDetalhesNumericos";
            this.pnlDetalhesNumericos.Padding = new System.Windows.Forms.Padding(0, 8, 0, 0);
            this.pnlDetalhesNumericos.Size = new System.Drawing.Size(973, 109);
            this.pnlDetalhesNumericos.TabIndex = 2;


            this.pnlQtdBox.BackColor = System.Drawing.Color.White;
            this.pnlQtdBox.Controls.Add(this.lblQtdValor);
            this.pnlQtdBox.Controls.Add(this.lblQtdLabel);
            this.pnlQtdBox.Location = new System.Drawing.Point(7, 8);
            this.pnlQtdBox.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.pnlQtdBox.Name = "pnlQtdBox";
            this.pnlQtdBox.Padding = new System.Windows.Forms.Padding(9, 5, 9, 5);
            this.pnlQtdBox.Size = new System.Drawing.Size(168, 81);
            this.pnlQtdBox.TabIndex = 0;

            this.lblQtdValor.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblQtdValor.Font = new System.Drawing.Font("Segoe UI", 15.75F, System.Drawing.FontStyle.Bold);
            this.lblQtdValor.ForeColor = System.Drawing.Color.FromArgb(30, 30, 30);
            this.lblQtdValor.Location = new System.Drawing.Point(9, 25);
            this.lblQtdValor.Name = "lblQtdValor";
            this.lblQtdValor.Size = new System.Drawing.Size(150, 51);
            this.lblQtdValor.TabIndex = 1;
            this.lblQtdValor.Text = "1,0000";
            this.lblQtdValor.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

            this.lblQtdLabel.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblQtdLabel.Font = new System.Drawing.Font("Segoe UI Semibold", 9.75F, System.Drawing.FontStyle.Bold);
            this.lblQtdLabel.ForeColor = System.Drawing.Color.Gray;
            this.lblQtdLabel.Location = new System.Drawing.Point(9, 5);
            this.lblQtdLabel.Name = "lblQtdLabel";
            this.lblQtdLabel.Size = new System.Drawing.Size(150, 20);
            this.lblQtdLabel.TabIndex = 0;
            this.lblQtdLabel.Text = "Quantidade";


            this.pnlVlUnitBox.BackColor = System.Drawing.Color.White;
            this.pnlVlUnitBox.Controls.Add(this.lblVlUnitValor);
            this.pnlVlUnitBox.Controls.Add(this.lblVlUnitLabel);
            this.pnlVlUnitBox.Location = new System.Drawing.Point(177, 8);
            this.pnlVlUnitBox.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.pnlVlUnitBox.Name = "pnlVlUnitBox";
            this.pnlVlUnitBox.Padding = new System.Windows.Forms.Padding(9, 5, 9, 5);
            this.pnlVlUnitBox.Size = new System.Drawing.Size(168, 81);
            this.pnlVlUnitBox.TabIndex = 1;

            this.lblVlUnitValor.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblVlUnitValor.Font = new System.Drawing.Font("Segoe UI", 15.75F, System.Drawing.FontStyle.Bold);
            this.lblVlUnitValor.ForeColor = System.Drawing.Color.FromArgb(30, 30, 30);
            this.lblVlUnitValor.Location = new System.Drawing.Point(9, 25);
            this.lblVlUnitValor.Name = "lblVlUnitValor";
            this.lblVlUnitValor.Size = new System.Drawing.Size(150, 51);
            this.lblVlUnitValor.TabIndex = 1;
            this.lblVlUnitValor.Text = "R$ 0,00";
            this.lblVlUnitValor.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

            this.lblVlUnitLabel.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblVlUnitLabel.Font = new System.Drawing.Font("Segoe UI Semibold", 9.75F, System.Drawing.FontStyle.Bold);
            this.lblVlUnitLabel.ForeColor = System.Drawing.Color.Gray;
            this.lblVlUnitLabel.Location = new System.Drawing.Point(9, 5);
            this.lblVlUnitLabel.Name = "lblVlUnitLabel";
            this.lblVlUnitLabel.Size = new System.Drawing.Size(150, 20);
            this.lblVlUnitLabel.TabIndex = 0;
            this.lblVlUnitLabel.Text = "Valor Unitário";


            this.pnlTotalItemBox.BackColor = System.Drawing.Color.White;
            this.pnlTotalItemBox.Controls.Add(this.lblTotalItemValor);
            this.pnlTotalItemBox.Controls.Add(this.lblTotalItemLabel);
            this.pnlTotalItemBox.Location = new System.Drawing.Point(347, 8);
            this.pnlTotalItemBox.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.pnlTotalItemBox.Name = "pnlTotalItemBox";
            this.pnlTotalItemBox.Padding = new System.Windows.Forms.Padding(9, 5, 9, 5);
            this.pnlTotalItemBox.Size = new System.Drawing.Size(170, 81);
            this.pnlTotalItemBox.TabIndex = 2;

            this.lblTotalItemValor.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblTotalItemValor.Font = new System.Drawing.Font("Segoe UI", 15.75F, System.Drawing.FontStyle.Bold);
            this.lblTotalItemValor.ForeColor = System.Drawing.Color.FromArgb(30, 30, 30);
            this.lblTotalItemValor.Location = new System.Drawing.Point(9, 25);
            this.lblTotalItemValor.Name = "lblTotalItemValor";
            this.lblTotalItemValor.Size = new System.Drawing.Size(152, 51);
            this.lblTotalItemValor.TabIndex = 1;
            this.lblTotalItemValor.Text = "R$ 0,00";
            this.lblTotalItemValor.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

            this.lblTotalItemLabel.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblTotalItemLabel.Font = new System.Drawing.Font("Segoe UI Semibold", 9.75F, System.Drawing.FontStyle.Bold);
            this.lblTotalItemLabel.ForeColor = System.Drawing.Color.Gray;
            this.lblTotalItemLabel.Location = new System.Drawing.Point(9, 5);
            this.lblTotalItemLabel.Name = "lblTotalItemLabel";
            this.lblTotalItemLabel.Size = new System.Drawing.Size(152, 20);
            this.lblTotalItemLabel.TabIndex = 0;
            this.lblTotalItemLabel.Text = "Total do Item";

            this.pnlEntrada.BackColor = System.Drawing.Color.Transparent;
            this.pnlEntrada.Controls.Add(this.lblComando);
            this.pnlEntrada.Controls.Add(this.txtEntrada);
            this.pnlEntrada.Dock = System.Windows.Forms.DockStyle.Top;
            this.pnlEntrada.Location = new System.Drawing.Point(0, 99);
            this.pnlEntrada.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.pnlEntrada.Name = "pnlEntrada";
            this.pnlEntrada.Padding = new System.Windows.Forms.Padding(0, 3, 0, 3);
            this.pnlEntrada.Size = new System.Drawing.Size(973, 113);
            this.pnlEntrada.TabIndex = 1;

            this.lblComando.Font = new System.Drawing.Font("Segoe UI", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblComando.ForeColor = System.Drawing.Color.White;
            this.lblComando.Location = new System.Drawing.Point(0, 3);
            this.lblComando.Name = "lblComando";
            this.lblComando.Size = new System.Drawing.Size(512, 30);
            this.lblComando.TabIndex = 0;
            this.lblComando.Text = "Digite o nome ou o Código do Produto";
            this.lblComando.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

            this.txtEntrada.AccessibleName = "";
            this.txtEntrada.AccessibleRole = System.Windows.Forms.AccessibleRole.None;
            this.txtEntrada.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtEntrada.BackColor = System.Drawing.Color.White;
            this.txtEntrada.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.txtEntrada.Font = new System.Drawing.Font("Segoe UI", 26.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.txtEntrada.ForeColor = System.Drawing.Color.FromArgb(30, 30, 30);
            this.txtEntrada.Location = new System.Drawing.Point(7, 37);
            this.txtEntrada.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.txtEntrada.Name = "txtEntrada";
            this.txtEntrada.Size = new System.Drawing.Size(956, 54);
            this.txtEntrada.TabIndex = 1;
            this.txtEntrada.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.txtEntrada_KeyPress);

            this.pnlTituloCaixa.BackColor = System.Drawing.Color.Transparent;
            this.pnlTituloCaixa.Controls.Add(this.lblTitulo);
            this.pnlTituloCaixa.Dock = System.Windows.Forms.DockStyle.Top;
            this.pnlTituloCaixa.Location = new System.Drawing.Point(0, 0);
            this.pnlTituloCaixa.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.pnlTituloCaixa.Name = "pnlTituloCaixa";
            this.pnlTituloCaixa.Size = new System.Drawing.Size(973, 99);
            this.pnlTituloCaixa.TabIndex = 0;

            this.lblTitulo.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblTitulo.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.lblTitulo.Font = new System.Drawing.Font("Segoe UI", 48F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblTitulo.ForeColor = System.Drawing.Color.White;
            this.lblTitulo.Location = new System.Drawing.Point(0, 0);
            this.lblTitulo.Name = "lblTitulo";
            this.lblTitulo.Padding = new System.Windows.Forms.Padding(2, 0, 0, 0);
            this.lblTitulo.Size = new System.Drawing.Size(973, 99);
            this.lblTitulo.TabIndex = 0;
            this.lblTitulo.Text = "CAIXA LIVRE";
            this.lblTitulo.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

            this.pnlBotoesAcao.BackColor = System.Drawing.Color.Transparent;
            this.pnlBotoesAcao.Controls.Add(this.flBotoesAcao);
            this.pnlBotoesAcao.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.pnlBotoesAcao.Location = new System.Drawing.Point(0, 938);
            this.pnlBotoesAcao.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.pnlBotoesAcao.Name = "pnlBotoesAcao";
            this.pnlBotoesAcao.Padding = new System.Windows.Forms.Padding(7, 8, 7, 8);
            this.pnlBotoesAcao.Size = new System.Drawing.Size(1485, 68);
            this.pnlBotoesAcao.TabIndex = 2;

            this.flBotoesAcao.BackColor = System.Drawing.Color.Transparent;
            this.flBotoesAcao.Controls.Add(this.btnF2);
            this.flBotoesAcao.Controls.Add(this.btnF3);
            this.flBotoesAcao.Controls.Add(this.btnF5);
            this.flBotoesAcao.Controls.Add(this.btnF7);
            this.flBotoesAcao.Controls.Add(this.btnF8);
            this.flBotoesAcao.Controls.Add(this.btnF9);
            this.flBotoesAcao.Controls.Add(this.btnF10);
            this.flBotoesAcao.Controls.Add(this.btnF11);
            this.flBotoesAcao.Controls.Add(this.btnF12);
            this.flBotoesAcao.Controls.Add(this.btnMaisOpcoes);
            this.flBotoesAcao.Dock = System.Windows.Forms.DockStyle.Fill;
            this.flBotoesAcao.Location = new System.Drawing.Point(7, 8);
            this.flBotoesAcao.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.flBotoesAcao.Name = "flBotoesAcao";
            this.flBotoesAcao.Size = new System.Drawing.Size(1471, 52);
            this.flBotoesAcao.TabIndex = 0;

            this.btnF2.BackColor = System.Drawing.Color.FromArgb(67, 133, 245);
            this.btnF2.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnF2.FlatAppearance.BorderSize = 0;
            this.btnF2.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnF2.Font = new System.Drawing.Font("Segoe UI", 8F, System.Drawing.FontStyle.Bold);
            this.btnF2.ForeColor = System.Drawing.Color.White;
            this.btnF2.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btnF2.ImageIndex = 0;
            this.btnF2.ImageList = this.imageList1;
            this.btnF2.Location = new System.Drawing.Point(2, 0);
            this.btnF2.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.btnF2.Name = "btnF2";
            this.btnF2.Size = new System.Drawing.Size(134, 53);
            this.btnF2.TabIndex = 1;
            this.btnF2.Text = "F2 Abrir Caixa";
            this.btnF2.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            this.btnF2.UseVisualStyleBackColor = false;
            this.btnF2.Click += new System.EventHandler(this.BtnF2_Click);

            this.imageList1.ColorDepth = System.Windows.Forms.ColorDepth.Depth32Bit;
            this.imageList1.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList1.ImageStream")));
            this.imageList1.TransparentColor = System.Drawing.Color.Transparent;
            this.imageList1.Images.SetKeyName(0, "cash-register.png");
            this.imageList1.Images.SetKeyName(1, "closed.png");
            this.imageList1.Images.SetKeyName(2, "cloud.png");
            this.imageList1.Images.SetKeyName(3, "checking-mark.png");
            this.imageList1.Images.SetKeyName(4, "delete.png");
            this.imageList1.Images.SetKeyName(5, "empty-cart.png");
            this.imageList1.Images.SetKeyName(6, "money-withdrawal.png");
            this.imageList1.Images.SetKeyName(7, "circular-economy.png");
            this.imageList1.Images.SetKeyName(8, "logout.png");
            this.imageList1.Images.SetKeyName(9, "choice.png");
            this.imageList1.Images.SetKeyName(10, "cloud.png");


            this.btnF3.BackColor = System.Drawing.Color.FromArgb(55, 71, 79);
            this.btnF3.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnF3.FlatAppearance.BorderSize = 0;
            this.btnF3.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnF3.Font = new System.Drawing.Font("Segoe UI", 8F, System.Drawing.FontStyle.Bold);
            this.btnF3.ForeColor = System.Drawing.Color.White;
            this.btnF3.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btnF3.ImageIndex = 1;
            this.btnF3.ImageList = this.imageList1;
            this.btnF3.Location = new System.Drawing.Point(140, 0);
            this.btnF3.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.btnF3.Name = "btnF3";
            this.btnF3.Size = new System.Drawing.Size(136, 53);
            this.btnF3.TabIndex = 2;
            this.btnF3.Text = "F3 Fechar Caixa";
            this.btnF3.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            this.btnF3.UseVisualStyleBackColor = false;
            this.btnF3.Visible = false;


            this.btnF5.BackColor = System.Drawing.Color.FromArgb(67, 133, 245);
            this.btnF5.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnF5.FlatAppearance.BorderSize = 0;
            this.btnF5.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnF5.Font = new System.Drawing.Font("Segoe UI", 8F, System.Drawing.FontStyle.Bold);
            this.btnF5.ForeColor = System.Drawing.Color.White;
            this.btnF5.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btnF5.ImageIndex = 10;
            this.btnF5.ImageList = this.imageList1;
            this.btnF5.Location = new System.Drawing.Point(280, 0);
            this.btnF5.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.btnF5.Name = "btnF5";
            this.btnF5.Size = new System.Drawing.Size(123, 53);
            this.btnF5.TabIndex = 3;
            this.btnF5.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            this.btnF5.UseVisualStyleBackColor = false;
            this.btnF5.Visible = false;
            this.btnF5.Click += new System.EventHandler(this.BtnF5_Click);


            this.btnF7.BackColor = System.Drawing.Color.FromArgb(183, 28, 28);
            this.btnF7.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnF7.FlatAppearance.BorderSize = 0;
            this.btnF7.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnF7.Font = new System.Drawing.Font("Segoe UI", 8F, System.Drawing.FontStyle.Bold);
            this.btnF7.ForeColor = System.Drawing.Color.White;
            this.btnF7.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btnF7.ImageIndex = 5;
            this.btnF7.ImageList = this.imageList1;
            this.btnF7.Location = new System.Drawing.Point(407, 0);
            this.btnF7.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.btnF7.Name = "btnF7";
            this.btnF7.Size = new System.Drawing.Size(149, 53);
            this.btnF7.TabIndex = 4;
            this.btnF7.Text = "F7 Cancelar Venda";
            this.btnF7.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            this.btnF7.UseVisualStyleBackColor = false;
            this.btnF7.Click += new System.EventHandler(this.BtnF7_Click);

            this.btnF8.BackColor = System.Drawing.Color.FromArgb(46, 125, 50);
            this.btnF8.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnF8.FlatAppearance.BorderSize = 0;
            this.btnF8.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnF8.Font = new System.Drawing.Font("Segoe UI", 8F, System.Drawing.FontStyle.Bold);
            this.btnF8.ForeColor = System.Drawing.Color.White;
            this.btnF8.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btnF8.ImageIndex = 3;
            this.btnF8.ImageList = this.imageList1;
            this.btnF8.Location = new System.Drawing.Point(560, 0);
            this.btnF8.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.btnF8.Name = "btnF8";
            this.btnF8.Size = new System.Drawing.Size(137, 53);
            this.btnF8.TabIndex = 5;
            this.btnF8.Text = "F8 Concluir Venda";
            this.btnF8.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            this.btnF8.UseVisualStyleBackColor = false;
            this.btnF8.Click += new System.EventHandler(this.BtnF8_Click);


            this.btnF9.BackColor = System.Drawing.Color.FromArgb(183, 28, 28);
            this.btnF9.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnF9.FlatAppearance.BorderSize = 0;
            this.btnF9.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnF9.Font = new System.Drawing.Font("Segoe UI", 8F, System.Drawing.FontStyle.Bold);
            this.btnF9.ForeColor = System.Drawing.Color.White;
            this.btnF9.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btnF9.ImageIndex = 4;
            this.btnF9.ImageList = this.imageList1;
            this.btnF9.Location = new System.Drawing.Point(701, 0);
            this.btnF9.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.btnF9.Name = "btnF9";
            this.btnF9.Size = new System.Drawing.Size(142, 53);
            this.btnF9.TabIndex = 6;
            this.btnF9.Text = "F9 Canc. Item";
            this.btnF9.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            this.btnF9.UseVisualStyleBackColor = false;
            this.btnF9.Click += new System.EventHandler(this.BtnF9_Click);

            this.btnF10.BackColor = System.Drawing.Color.FromArgb(55, 71, 79);
            this.btnF10.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnF10.FlatAppearance.BorderSize = 0;
            this.btnF10.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnF10.Font = new System.Drawing.Font("Segoe UI", 8F, System.Drawing.FontStyle.Bold);
            this.btnF10.ForeColor = System.Drawing.Color.White;
            this.btnF10.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btnF10.ImageIndex = 6;
            this.btnF10.ImageList = this.imageList1;
            this.btnF10.Location = new System.Drawing.Point(847, 0);
            this.btnF10.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.btnF10.Name = "btnF10";
            this.btnF10.Size = new System.Drawing.Size(126, 53);
            this.btnF10.TabIndex = 7;
            this.btnF10.Text = "F10 Sangria";
            this.btnF10.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            this.btnF10.UseVisualStyleBackColor = false;
            this.btnF10.Click += new System.EventHandler(this.BtnF10_Click);

            this.btnF11.BackColor = System.Drawing.Color.FromArgb(55, 71, 79);
            this.btnF11.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnF11.FlatAppearance.BorderSize = 0;
            this.btnF11.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnF11.Font = new System.Drawing.Font("Segoe UI", 8F, System.Drawing.FontStyle.Bold);
            this.btnF11.ForeColor = System.Drawing.Color.White;
            this.btnF11.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btnF11.ImageIndex = 7;
            this.btnF11.ImageList = this.imageList1;
            this.btnF11.Location = new System.Drawing.Point(977, 0);
            this.btnF11.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.btnF11.Name = "btnF11";
            this.btnF11.Size = new System.Drawing.Size(137, 53);
            this.btnF11.TabIndex = 8;
            this.btnF11.Text = "F11 Suprimento";
            this.btnF11.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            this.btnF11.UseVisualStyleBackColor = false;
            this.btnF11.Click += new System.EventHandler(this.BtnF11_Click);

            this.btnF12.BackColor = System.Drawing.Color.FromArgb(183, 28, 28);
            this.btnF12.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnF12.FlatAppearance.BorderSize = 0;
            this.btnF12.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnF12.Font = new System.Drawing.Font("Segoe UI", 8F, System.Drawing.FontStyle.Bold);
            this.btnF12.ForeColor = System.Drawing.Color.White;
            this.btnF12.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btnF12.ImageIndex = 8;
            this.btnF12.ImageList = this.imageList1;
            this.btnF12.Location = new System.Drawing.Point(1118, 0);
            this.btnF12.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.btnF12.Name = "btnF12";
            this.btnF12.Size = new System.Drawing.Size(114, 53);
            this.btnF12.TabIndex = 9;
            this.btnF12.Text = "F12 Sair";
            this.btnF12.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            this.btnF12.UseVisualStyleBackColor = false;
            this.btnF12.Click += new System.EventHandler(this.BtnF12_Click);

            this.btnMaisOpcoes.BackColor = System.Drawing.Color.FromArgb(44, 62, 80);
            this.btnMaisOpcoes.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnMaisOpcoes.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(52, 73, 94);
            this.btnMaisOpcoes.FlatAppearance.BorderSize = 0;
            this.btnMaisOpcoes.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnMaisOpcoes.Font = new System.Drawing.Font("Segoe UI", 8.5F, System.Drawing.FontStyle.Bold);
            this.btnMaisOpcoes.ForeColor = System.Drawing.Color.White;
            this.btnMaisOpcoes.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btnMaisOpcoes.ImageIndex = 9;
            this.btnMaisOpcoes.ImageList = this.imageList1;
            this.btnMaisOpcoes.Location = new System.Drawing.Point(1241, 0);
            this.btnMaisOpcoes.Margin = new System.Windows.Forms.Padding(7, 0, 2, 0);
            this.btnMaisOpcoes.Name = "btnMaisOpcoes";
            this.btnMaisOpcoes.Size = new System.Drawing.Size(152, 53);
            this.btnMaisOpcoes.TabIndex = 10;
            this.btnMaisOpcoes.Text = "+ Opções";
            this.btnMaisOpcoes.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            this.btnMaisOpcoes.UseVisualStyleBackColor = false;
            this.btnMaisOpcoes.Click += new System.EventHandler(this.BtnMaisOpcoes_Click);

            this.button1.Location = new System.Drawing.Point(0, 0);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(75, 23);
            this.button1.TabIndex = 0;

            this.btnF6.Location = new System.Drawing.Point(0, 0);
            this.btnF6.Name = "btnF6";
            this.btnF6.Size = new System.Drawing.Size(75, 23);
            this.btnF6.TabIndex = 0;

            this.BtnRecebimentoContas.Location = new System.Drawing.Point(0, 0);
            this.BtnRecebimentoContas.Name = "BtnRecebimentoContas";
            this.BtnRecebimentoContas.Size = new System.Drawing.Size(75, 23);
            this.BtnRecebimentoContas.TabIndex = 0;

            this.BtnMenuTef.Location = new System.Drawing.Point(0, 0);
            this.BtnMenuTef.Name = "BtnMenuTef";
            this.BtnMenuTef.Size = new System.Drawing.Size(75, 23);
            this.BtnMenuTef.TabIndex = 0;

            this.BtnConfigSistema.Location = new System.Drawing.Point(0, 0);
            this.BtnConfigSistema.Name = "BtnConfigSistema";
            this.BtnConfigSistema.Size = new System.Drawing.Size(75, 23);
            this.BtnConfigSistema.TabIndex = 0;

            this.BtnConfigBalanca.Location = new System.Drawing.Point(0, 0);
            this.BtnConfigBalanca.Name = "BtnConfigBalanca";
            this.BtnConfigBalanca.Size = new System.Drawing.Size(75, 23);
            this.BtnConfigBalanca.TabIndex = 0;

            this.BtnConsultaStatus.Location = new System.Drawing.Point(0, 0);
            this.BtnConsultaStatus.Name = "BtnConsultaStatus";
            this.BtnConsultaStatus.Size = new System.Drawing.Size(75, 23);
            this.BtnConsultaStatus.TabIndex = 0;

            this.pnlHeader.Location = new System.Drawing.Point(0, 0);
            this.pnlHeader.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.pnlHeader.Name = "pnlHeader";
            this.pnlHeader.Size = new System.Drawing.Size(11, 13);
            this.pnlHeader.TabIndex = 10;
            this.pnlHeader.Visible = false;

            this.pnlHeaderRight.Location = new System.Drawing.Point(0, 0);
            this.pnlHeaderRight.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.pnlHeaderRight.Name = "pnlHeaderRight";
            this.pnlHeaderRight.Size = new System.Drawing.Size(11, 13);
            this.pnlHeaderRight.TabIndex = 11;
            this.pnlHeaderRight.Visible = false;

            this.grpDetalhesItem.Controls.Add(this.lblDetalheProduto);
            this.grpDetalhesItem.Controls.Add(this.lblDetalheQtdXValor);
            this.grpDetalhesItem.Location = new System.Drawing.Point(0, 0);
            this.grpDetalhesItem.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.grpDetalhesItem.Name = "grpDetalhesItem";
            this.grpDetalhesItem.Padding = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.grpDetalhesItem.Size = new System.Drawing.Size(11, 13);
            this.grpDetalhesItem.TabIndex = 14;
            this.grpDetalhesItem.TabStop = false;
            this.grpDetalhesItem.Visible = false;

            this.lblDetalheProduto.Location = new System.Drawing.Point(0, 0);
            this.lblDetalheProduto.Name = "lblDetalheProduto";
            this.lblDetalheProduto.Size = new System.Drawing.Size(11, 13);
            this.lblDetalheProduto.TabIndex = 21;
            this.lblDetalheProduto.Visible = false;

            this.lblDetalheQtdXValor.Location = new System.Drawing.Point(0, 0);
            this.lblDetalheQtdXValor.Name = "lblDetalheQtdXValor";
            this.lblDetalheQtdXValor.Size = new System.Drawing.Size(11, 13);
            this.lblDetalheQtdXValor.TabIndex = 22;
            this.lblDetalheQtdXValor.Visible = false;

            this.grpTotais.Location = new System.Drawing.Point(0, 0);
            this.grpTotais.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.grpTotais.Name = "grpTotais";
            this.grpTotais.Padding = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.grpTotais.Size = new System.Drawing.Size(11, 13);
            this.grpTotais.TabIndex = 15;
            this.grpTotais.TabStop = false;
            this.grpTotais.Visible = false;

            this.pnlStatusComando.Location = new System.Drawing.Point(0, 0);
            this.pnlStatusComando.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.pnlStatusComando.Name = "pnlStatusComando";
            this.pnlStatusComando.Size = new System.Drawing.Size(11, 13);
            this.pnlStatusComando.TabIndex = 12;
            this.pnlStatusComando.Visible = false;

            this.lblStatus.Location = new System.Drawing.Point(0, 0);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new System.Drawing.Size(10, 10);
            this.lblStatus.TabIndex = 17;
            this.lblStatus.Visible = false;

            this.pnlBotoes.Location = new System.Drawing.Point(0, 0);
            this.pnlBotoes.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.pnlBotoes.Name = "pnlBotoes";
            this.pnlBotoes.Size = new System.Drawing.Size(11, 13);
            this.pnlBotoes.TabIndex = 13;
            this.pnlBotoes.Visible = false;

            this.btnF1.Location = new System.Drawing.Point(0, 0);
            this.btnF1.Name = "btnF1";
            this.btnF1.Size = new System.Drawing.Size(10, 10);
            this.btnF1.TabIndex = 23;
            this.btnF1.Visible = false;

            this.btnF4.Location = new System.Drawing.Point(0, 0);
            this.btnF4.Name = "btnF4";
            this.btnF4.Size = new System.Drawing.Size(10, 10);
            this.btnF4.TabIndex = 24;
            this.btnF4.Visible = false;

            this.grpMensagens.Location = new System.Drawing.Point(0, 0);
            this.grpMensagens.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.grpMensagens.Name = "grpMensagens";
            this.grpMensagens.Padding = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.grpMensagens.Size = new System.Drawing.Size(11, 13);
            this.grpMensagens.TabIndex = 16;
            this.grpMensagens.TabStop = false;
            this.grpMensagens.Visible = false;

            this.lblOperador.Location = new System.Drawing.Point(0, 0);
            this.lblOperador.Name = "lblOperador";
            this.lblOperador.Size = new System.Drawing.Size(10, 10);
            this.lblOperador.TabIndex = 18;
            this.lblOperador.Visible = false;

            this.lblCaixa.Location = new System.Drawing.Point(0, 0);
            this.lblCaixa.Name = "lblCaixa";
            this.lblCaixa.Size = new System.Drawing.Size(10, 10);
            this.lblCaixa.TabIndex = 19;
            this.lblCaixa.Visible = false;

            this.lblCliente.Location = new System.Drawing.Point(0, 0);
            this.lblCliente.Name = "lblCliente";
            this.lblCliente.Size = new System.Drawing.Size(10, 10);
            this.lblCliente.TabIndex = 20;
            this.lblCliente.Visible = false;


            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 19F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.FromArgb(7, 58, 133);
            this.ClientSize = new System.Drawing.Size(1485, 1006);
            this.Controls.Add(this.pnlMain);
            this.Controls.Add(this.pnlBotoesAcao);
            this.Controls.Add(this.pnlTopBar);
            this.Controls.Add(this.pnlHeader);
            this.Controls.Add(this.pnlHeaderRight);
            this.Controls.Add(this.pnlStatusComando);
            this.Controls.Add(this.pnlBotoes);
            this.Controls.Add(this.grpDetalhesItem);
            this.Controls.Add(this.grpTotais);
            this.Controls.Add(this.grpMensagens);


            this.DoubleBuffered = true;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.MinimumSize = new System.Drawing.Size(1024, 769);
            this.Name = "FormPdv";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "PDV Obbebex - Sistema de Ponto de Venda";
            this.WindowState = System.Windows.Forms.FormWindowState.Maximized;
            this.pnlTopBar.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.pnlTopBarCenter.ResumeLayout(false);
            this.pnlTopBarRight.ResumeLayout(false);
            this.pnlTopBarLeft.ResumeLayout(false);
            this.pnlMain.ResumeLayout(false);
            this.pnlRight.ResumeLayout(false);
            this.grpCupomFiscal.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.dgvCupom)).EndInit();
            this.pnlLeft.ResumeLayout(false);
            this.pnlNomeProduto.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).EndInit();
            this.pnlMensagem.ResumeLayout(false);
            this.pnlTotaisRodapeEsq.ResumeLayout(false);
            this.pnlTotalVendaBox.ResumeLayout(false);
            this.pnlDetalhesNumericos.ResumeLayout(false);
            this.pnlQtdBox.ResumeLayout(false);
            this.pnlVlUnitBox.ResumeLayout(false);
            this.pnlTotalItemBox.ResumeLayout(false);
            this.pnlEntrada.ResumeLayout(false);
            this.pnlEntrada.PerformLayout();
            this.pnlTituloCaixa.ResumeLayout(false);
            this.pnlBotoesAcao.ResumeLayout(false);
            this.flBotoesAcao.ResumeLayout(false);
            this.grpDetalhesItem.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
