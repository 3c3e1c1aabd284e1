/*
 * Main point-of-sale form: holds the open sale in _vendaAtual with its running total, the injected
 * services and the controls, and lays the controls out by hand. The service constructor stores
 * dependencies, applies the theme, loads scale settings, prepares the message timer and starts a
 * data sync. The Load handler then loads user, issuer and cash state, configures layout, may open
 * the standby screen and starts connection monitoring. Status text goes through MostrarMensagem,
 * whose 4-second timer falls back to RestaurarMensagemPrincipal. Product images are fetched over
 * HTTP in ExibirImagemProduto, and scale weights are read through the balance service in
 * LerPesoBalancaCheckout.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Extensions.Configuration;
using PDV.Balanca;
using PDV.Core.Application.Services;
using PDV.Core.Application.Services.Interfaces;
using PDV.Core.Domain.Entities;
using PDV.Core.Infrastructure.Data;

namespace PDV.Desktop
{
    /// <summary>
    /// Formulário Principal do PDV
    /// </summary>
    public partial class FormPdv : FormLayoutPadrao
    {
        protected override bool ForcarResolucao1366x768 => true;

        /// <summary>True quando Tef:Habilitado está ativo no appsettings — controla exibição do botão TEF.</summary>
        private bool TefHabilitado => _configuration?.GetSection("Tef").GetValue<bool>("Habilitado") == true;

        private readonly DatabaseHelper _dbHelper;
        /// <summary>
        /// Items of the open sale in display order. The grid row index is used directly as an index
        /// into this list.
        /// </summary>
        private readonly System.Collections.Generic.List<ItemVenda> _vendaAtual;
        private readonly IVendaService _vendaService;
        private readonly System.Collections.Generic.List<Cupom> _vendaCupom;

        /// <summary>Último item adicionado — exibido em lblTotalItemValor até o próximo código ser digitado.</summary>
        private ItemVenda _ultimoItemAdicionado = null;
        private Emitente ConfigGlobais;
        private ConfigGeral _configGeral; // Configurações gerais
        private int _cupomIdAtual;
        private readonly IFiscalService _fiscalService;
        /// <summary>
        /// Running total of the sale, adjusted incrementally by subtracting and adding item
        /// subtotals rather than recomputed from the list.
        /// </summary>
        private decimal _totalVendaAtual = 0;
        private readonly IBalancaService _balancaService;
        private readonly PDV.Balanca.BalancaCheckout _balancaCheckout;
        private bool _modoPesagem = false; // Flag para indicar modo de pesagem
        private readonly ICaixaService _caixaService;
        private readonly ICupomNaoFiscalService _cupomNaoFiscalService;
        private readonly IFinalizadorTefPosService _finalizadorTefPos;
        private readonly PDV.Integrations.Tef.ITefService _tefService;
        private readonly Microsoft.Extensions.Configuration.IConfiguration _configuration;
        private readonly PDV.Core.Application.Services.ImpressaoCaixaService _impressaoCaixa;
        private bool _caixaAberto = false;             // true = caixa aberto no momento
        private bool _saindo = false;                  // true = form fechando para fora (não forçar standby)
        private Forms.Floating.FormStandby _standbyAtivo;
        /// <summary>
        /// Quantity editor panel. Null means no editor is open, and the edit methods rely on that.
        /// </summary>
        private Panel _painelEditarQtd;
        private readonly PDV.Core.Infrastructure.External.Fiscal.FiscalManager _fiscalManager;
        private bool _exibirImagemProduto;
        /// <summary>
        /// The active price list appears in the idle message only when both the id and a non-blank
        /// name are set.
        /// </summary>
        private int? _listaPrecoAtivaId;
        private string _listaPrecoAtivaNome;
        private const string MensagemSistemaPronto = "Sistema pronto para venda";
        private const string MensagemCaixaLivre = "Digite o código do produto";
        /// <summary>
        /// One-shot timer that returns the status bar to the default message after a temporary one.
        /// </summary>
        private System.Windows.Forms.Timer? _timerMensagemPrincipal;

        // Variáveis de controle de desconto/acréscimo por item
        private decimal ValorDescontoCupom = 0;           // Desconto total em R$ aplicado no cupom inteiro
        private decimal AcrescimoCupom = 0;               // Acréscimo total em R$ aplicado no cupom inteiro
        private decimal ValorDescontoRateado = 0;         // Desconto total rateado entre os itens
        private decimal ValorAcrescimoCupom = 0;          // Acréscimo total do cupom
        private decimal ValorAcrescimoRateado = 0;        // Acréscimo total rateado entre os itens
        private decimal valorDesconto = 0;                // Variável auxiliar para cálculo de desconto
        private decimal totalAcrescimo = 0;               // Total de acréscimo
        private decimal valorAcrescimo = 0;               // Variável auxiliar para cálculo de acréscimo
        private decimal totalGeralNF = 0;                 // Total geral da nota fiscal com descontos e acréscimos

        // Variáveis de controle de monitoramento
        private System.Windows.Forms.Timer _timerConexao;
        private System.Windows.Forms.Timer _timerProdutos;
        private System.Windows.Forms.Timer _timerEnvioVendas;
        private bool _estaOffline = false;
        private bool _sincronizandoProdutos = false;

        /// <summary>Código de barras/referência acumulado para fluxo de pesagem.</summary>
        private string _codigoProdutoPesagem = string.Empty;

        /// <summary>
        /// Último status operacional do caixa (ABERTO, CANCELADO, EXCLUIDO, LEGADO).
        /// Determina se o processo de abertura deve ser iniciado.
        /// </summary>
        private string _ultimoStatusCaixa = "ABERTO";

        // Constantes de layout
        private const int MARGIN = 0;
        private const int HEADER_HEIGHT = 0;
        private const int STATUS_HEIGHT = 0;
        private const int BOTOES_HEIGHT = 0;
        private const float RIGHT_COLUMN_PERCENT = 0;
        private const int RIGHT_COLUMN_MIN = 0;
        private const int RIGHT_COLUMN_MAX = 0;

        /// <summary>
        /// Each form instance creates its own API client.
        /// </summary>
        private readonly ApiClient _apiClient = new ApiClient();

        // Controles
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Button btnMaisOpcoes;
        private System.Windows.Forms.Panel pnlTopBar;
        private System.Windows.Forms.Panel pnlTopBarLeft;
        private System.Windows.Forms.Panel pnlTopBarCenter;
        private System.Windows.Forms.Panel pnlTopBarRight;
        private System.Windows.Forms.Panel sepTop1;
        private System.Windows.Forms.Panel sepTop2;
        private System.Windows.Forms.Label lblTopOperadorLabel;
        private System.Windows.Forms.Label lblTopOperador;
        private System.Windows.Forms.Label lblTopCaixaLabel;
        private System.Windows.Forms.Label lblTopCaixa;
        private System.Windows.Forms.Label lblTopEmpresaLabel;
        private System.Windows.Forms.Label lblTopEmpresa;
        private System.Windows.Forms.Label lblTopVersaoLabel;
        private System.Windows.Forms.Label lblTopVersao;
        private System.Windows.Forms.Button btnStatusConexao;
        private System.Windows.Forms.Button btnTopMinimizar;
        private System.Windows.Forms.Button btnTopFechar;
        private System.Windows.Forms.Panel pnlMain;
        private System.Windows.Forms.Panel pnlLeft;
        private System.Windows.Forms.Panel pnlRight;
        private System.Windows.Forms.Panel pnlTituloCaixa;
        private System.Windows.Forms.Panel pnlEntrada;
        private System.Windows.Forms.Panel pnlDetalhesNumericos;
        private System.Windows.Forms.Panel pnlQtdBox;
        private System.Windows.Forms.Label lblQtdLabel;
        private System.Windows.Forms.Label lblQtdValor;
        private System.Windows.Forms.Panel pnlVlUnitBox;
        private System.Windows.Forms.Label lblVlUnitLabel;
        private System.Windows.Forms.Label lblVlUnitValor;
        private System.Windows.Forms.Panel pnlTotalItemBox;
        private System.Windows.Forms.Label lblTotalItemLabel;
        private System.Windows.Forms.Label lblTotalItemValor;
        private System.Windows.Forms.Panel pnlNomeProduto;
        private System.Windows.Forms.Panel pnlTotaisRodapeEsq;
        private System.Windows.Forms.Panel pnlTotalVendaBox;
        private System.Windows.Forms.Label lblTotalVendaLabel;
        private System.Windows.Forms.Panel pnlMensagem;
        private System.Windows.Forms.Panel pnlBotoesAcao;
        private System.Windows.Forms.FlowLayoutPanel flBotoesAcao;
        private System.Windows.Forms.Panel pnlHeader;
        private System.Windows.Forms.Panel pnlHeaderRight;
        private System.Windows.Forms.Label lblTitulo;
        private System.Windows.Forms.Label lblDetalheProdutoNome;
        private System.Windows.Forms.GroupBox grpCupomFiscal;
        private System.Windows.Forms.DataGridView dgvCupom;
        private System.Windows.Forms.GroupBox grpDetalhesItem;
        private System.Windows.Forms.Label lblDetalheQtdXValor;
        private System.Windows.Forms.Label lblDetalheProduto;
        private System.Windows.Forms.GroupBox grpTotais;
        private System.Windows.Forms.Label lblSubtotalValor;
        private System.Windows.Forms.Panel pnlStatusComando;
        private System.Windows.Forms.TextBox txtEntrada;
        private System.Windows.Forms.Label lblComando;
        private System.Windows.Forms.Label lblStatus;
        private System.Windows.Forms.Button BtnMenuTef;
        private System.Windows.Forms.Button BtnConfigSistema;
        private System.Windows.Forms.Button BtnConsultaStatus;
        private System.Windows.Forms.Button BtnConfigBalanca;
        private System.Windows.Forms.FlowLayoutPanel pnlBotoes;
        private System.Windows.Forms.Button btnF1;
        private System.Windows.Forms.Button btnF2;
        private System.Windows.Forms.Button btnF3;
        private System.Windows.Forms.Button btnF4;
        private System.Windows.Forms.Button btnF5;
        private System.Windows.Forms.Button btnF6;
        private System.Windows.Forms.Button btnF7;
        private System.Windows.Forms.Button btnF8;
        private System.Windows.Forms.Button btnF9;
        private System.Windows.Forms.Button btnF10;
        private System.Windows.Forms.Button btnF11;
        private System.Windows.Forms.Button btnF12;
        private System.Windows.Forms.Button BtnRecebimentoContas;
        private System.Windows.Forms.GroupBox grpMensagens;
        private System.Windows.Forms.Label lblMensagemPrincipal;
        private System.Windows.Forms.Label lblOperador;
        private System.Windows.Forms.Label lblCaixa;
        private System.Windows.Forms.Label lblCliente;
        private System.Windows.Forms.ImageList imageList1;
        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.Button BtnMesas;
        private System.Windows.Forms.PictureBox pictureBox1;
        private System.Windows.Forms.PictureBox pictureBox2;

        /// <summary>
        /// Builds only the controls and the title. No services are assigned and no Load or
        /// FormClosing handler is subscribed.
        /// </summary>
        public FormPdv()
        {
            InitializeComponent();
            Text = Core.Infrastructure.Oem.OemBranding.TituloPdv;
        }
        /// <summary>
        /// Main constructor. impressaoCaixa is optional and may stay null.
        /// </summary>
        public FormPdv(DatabaseHelper dbHelper,
            IVendaService vendaService,
            IFiscalService fiscalService,
            IBalancaService balancaService,
            PDV.Balanca.BalancaCheckout balancaCheckout,
            ICaixaService caixaService,
            ICupomNaoFiscalService cupomNaoFiscalService,
            IFinalizadorTefPosService finalizadorTefPos,
            PDV.Integrations.Tef.ITefService tefService,
            IConfiguration configuration,
            PDV.Core.Infrastructure.External.Fiscal.FiscalManager fiscalManager,
            PDV.Core.Application.Services.ImpressaoCaixaService impressaoCaixa = null)
        {
            InitializeComponent();
            Text = Core.Infrastructure.Oem.OemBranding.TituloPdv;
            SetupDataGridView();
            this._dbHelper = dbHelper;
            this._vendaService = vendaService;
            this._fiscalService = fiscalService;
            this._fiscalManager = fiscalManager;
            this._balancaService = balancaService;
            this._balancaCheckout = balancaCheckout;
            this._caixaService = caixaService;
            this._cupomNaoFiscalService = cupomNaoFiscalService;
            this._finalizadorTefPos = finalizadorTefPos;
            this._tefService = tefService;
            this._configuration = configuration;
            this._impressaoCaixa = impressaoCaixa;

            // Aplicar tema antes do resto do layout inicial.
            AplicarTema();

            // Carregar configuração de balança
            CarregarConfiguracaoBalanca();
            // Created before the sync starts so messages raised later can use the timer.
            // MostrarMensagem skips the timer while it is null.
            InicializarTimerMensagemPrincipal();
            
            SincronizarDadosAsync();
            
            // Inicializa as listas
            this._vendaAtual = new System.Collections.Generic.List<ItemVenda>();
            this._vendaCupom = new System.Collections.Generic.List<Cupom>();
            
            // Load and FormClosing are wired only here, so only this constructor gets the
            // load-time setup and the standby close on exit.
            this.Load += FormPdv_Load;
            this.FormClosing += FormPdv_FormClosing;
            // KeyPreview lets the form see key presses before the focused control; the KeyDown
            // shortcut handler subscribed in Load depends on this.
            KeyPreview = true;
        }

        /// <summary>
        /// Anchors are cleared before resizing so automatic anchoring does not fight the manual
        /// bounds.
        /// </summary>
        private void ConfigurarAutoResize()
        {
            ConfigurarAnchors();
            AplicarRedimensionamento();
        }

        /// <summary>
        /// The base class's initial layout step is redirected to the manual split between pnlLeft
        /// and pnlRight.
        /// </summary>
        protected override void AplicarLayoutInicial() => AplicarLayoutResponsivo();

        /// <summary>
        /// AnchorStyles.None em pnlLeft e pnlRight — o reajuste é feito manualmente por AplicarLayoutResponsivo.
        /// O DockPanel do WinForms conflita com o FormLayoutPadrao e corrompe o layout.
        /// </summary>
        private void ConfigurarAnchors()
        {
            if (pnlRight != null) pnlRight.Anchor = AnchorStyles.None;
            if (pnlLeft != null) pnlLeft.Anchor = AnchorStyles.None;
        }

        /// <summary>
        /// Redimensiona pnlLeft e pnlRight sempre juntos.
        /// </summary>
        private void AplicarLayoutResponsivo()
        {
            if (pnlMain == null || pnlLeft == null || pnlRight == null) return;

            int totalW = ClientSize.Width;
            int totalH = ClientSize.Height;
            // Skips tiny client areas, such as during creation or when minimised, so no negative
            // or degenerate sizes are applied.
            if (totalW < 100 || totalH < 100) return;


            // Alturas reais dos painéis fixos (fallback se Dock ainda não ocorreu)
            int topoH   = pnlTopBar     != null ? pnlTopBar.Height     : 48;
            // The fallbacks 48 and 68 apply only when the panels are missing.
            int botoesH = pnlBotoesAcao != null ? pnlBotoesAcao.Height : 68;

            int larguraTotal = totalW; // sem sidebar de navegação

            // pnlMain preenche o espaço entre barra superior e barra de botões
            int mainY2   = topoH;
            int mainH2   = Math.Max(0, totalH - topoH - botoesH);
            int mainW2   = larguraTotal;

            pnlMain.SuspendLayout();
            // For a 768-high client area with heights of 48 and 68, pnlMain gets 768 - 48 - 68 =
            // 652. ResumeLayout(false) leaves its children to the explicit SetBounds calls below.
            pnlMain.Location = new System.Drawing.Point(0, mainY2);
            pnlMain.Size     = new System.Drawing.Size(mainW2, mainH2);
            pnlMain.ResumeLayout(false);

            // Mínimos usados apenas em resoluções muito pequenas
            int RIGHT_MIN = 280;

            // The right column takes half the width but never less than 280. At 1366 wide both
            // halves are 683; below 560 wide the right side stays at 280 and the left shrinks.
            int rightW = Math.Max(RIGHT_MIN, (int)(larguraTotal * 0.50));
            int leftW  = larguraTotal - rightW;

            pnlRight.SuspendLayout();
            pnlRight.SetBounds(leftW, 0, rightW, mainH2);
            pnlRight.ResumeLayout(true);

            pnlLeft.SuspendLayout();
            pnlLeft.SetBounds(0, 0, leftW, mainH2);
            pnlLeft.ResumeLayout(true);

            // Campo de entrada na toolbar — reajusta à largura do pnlLeft
            if (txtEntrada != null) txtEntrada.Width = Math.Max(100, leftW - 4);

            // Caixas de detalhe precisam ser recalculadas quando pnlLeft encolhe
            if (pnlDetalhesNumericos != null && leftW > 0)
            {
                // Three detail boxes split the left width, each at least 80 wide. With leftW 683,
                // box3 is 227 and the boxes start at 0, 227 and 454. The first two are 225 wide
                // and the last gets the remainder, 683 - 454 - 2 = 227.
                int box3 = Math.Max(80, leftW / 3);
                const int gap = 2;
                if (pnlQtdBox     != null) pnlQtdBox.SetBounds(0,           8, box3 - gap, 81);
                if (pnlVlUnitBox  != null) pnlVlUnitBox.SetBounds(box3,     8, box3 - gap, 81);
                if (pnlTotalItemBox != null) pnlTotalItemBox.SetBounds(2 * box3, 8, leftW - 2 * box3 - gap, 81);
            }

            // Grid rows and action buttons are recalculated after the panels get their new sizes,
            // because both read those current sizes.
            AjustarDataGridView();
            AjustarLarguraBotoesAcao();

            // Mais Opções: visível quando janela não é maximizada via F12 E também em >768p
            // Resoluções acima de 768 (ex: 1024×768, 1920×1080) devem acessar os botões extras
            if (btnMaisOpcoes != null)
            {
                bool estaMaximizadoComF12 = WindowState == FormWindowState.Maximized;
                // A 1024x768 client area is not counted as high, so only larger sizes or a
                // maximised window turn the button on here. Nothing in this method hides it.
                bool resolucaoAlta = totalW > 1024 || totalH > 768;
                // Em janela maximizada via F12 → mostrar Mais Opções
                // Em resoluções acima de 768 → também mostrar (para acessar todos os botões)
                if (estaMaximizadoComF12 || resolucaoAlta)
                    btnMaisOpcoes.Visible = true;
                // Quando janela NÃO está maximizada e resolução é pequena, o estado é
                // controlado por AplicarModoJanela (@Comportamento/JanelaHabilitaMaisOpcoes)
            }
        }

        /// <summary>Ajusta largura dos botões de ação proporcionalmente ao FlowLayoutPanel pai.</summary>
        private void AjustarLarguraBotoesAcao()
        {
            if (flBotoesAcao == null) return;
            // Wrapping is off so all visible buttons stay on one row.
            flBotoesAcao.WrapContents = false;

            int w = flBotoesAcao.ClientSize.Width;
            if (w <= 0) return;

            var visiveis = flBotoesAcao.Controls.OfType<Button>()
                .Where(b => b.Visible).ToList();
            // With no visible buttons the method returns before dividing by the count.
            if (visiveis.Count == 0) return;

            int gap = 4;
            int totalGap = (visiveis.Count - 1) * gap;
            // For example, 10 visible buttons in a 1366-wide panel: the gaps total 36 and each
            // button gets (1366 - 36) / 10 = 133, but never less than 80.
            int w2 = Math.Max(80, (w - totalGap) / visiveis.Count);

            flBotoesAcao.SuspendLayout();
            foreach (var btn in visiveis)
            {
                btn.Width = w2;
                // Each side gets half the gap, leaving 4 between neighbours.
                btn.Margin = new Padding(gap / 2, 0, gap / 2, 0);
            }
            flBotoesAcao.ResumeLayout(true);
        }

        private void AplicarRedimensionamento()
        {
            AjustarDataGridView();
        }

        private void RedimensionarControles(float scaleX, float scaleY)
        {
        }

        private void AjustarDataGridView()
        {
            // Ajusta altura das linhas proporcionalmente grande
            // Para resolução 1366x912 (16.7% maior), linha de 34px * 1.167 = 40px
            if (dgvCupom != null)
            {
                // Altura de linha proporcional ao scale - mais altura
                int desiredRowHeight = Math.Max(28, (int)(40 * (this.Height / 912f)));
                // Row height scales with form height against a 912 reference, with a minimum of
                // 28. At a height of 768 it is 40 * 768 / 912 = 33.
                dgvCupom.RowTemplate.Height = desiredRowHeight;

                // Ajusta altura do header proporcionalmente
                int desiredHeaderHeight = Math.Max(35, (int)(35 * (this.Height / 912f)));
                // Header scaling uses 35 as both base and minimum, so below a height of 912 the
                // header stays at 35.
                dgvCupom.ColumnHeadersHeight = desiredHeaderHeight;
                
                // Ajusta largura das colunas proporcionalmente ao espaço disponível
                AjustarLarguraColunas();
            }
        }

        private void AjustarLarguraColunas()
        {
            if (dgvCupom == null || dgvCupom.Columns.Count == 0)
                return;

            // Considerando as larguras fixas das colunas numéricas
            // ColItem: 50, ColQtd: 50, ColUn: 45, ColVlUnit: 90, ColSubtotal: 100 = 335px fixos
            // ColDescricao: ocupa o restante do espaço disponível
            
            int larguraDisponivel = dgvCupom.ClientSize.Width;
            // A grid that has not been sized yet returns before any width is set.
            if (larguraDisponivel <= 0)
                return;

            int larguraFixaColunas = 50 + 50 + 45 + 90 + 100; // 335px
            // The description column takes what remains, at least 120. A 683-wide grid area leaves
            // 683 - 335 = 348.
            int larguraDescricao = Math.Max(120, larguraDisponivel - larguraFixaColunas);

            // As colunas numéricas permanecem com larguras fixas
            // A coluna "Descricao" recebe o resto do espaço
            foreach (DataGridViewColumn col in dgvCupom.Columns)
            {
                // Columns are matched by name; any other column keeps its current width.
                switch (col.Name)
                {
                    case "ColItem":
                        col.Width = 50;
                        break;
                    case "ColQtd":
                        col.Width = 50;
                        break;
                    case "ColUn":
                        col.Width = 45;
                        break;
                    case "ColVlUnit":
                        col.Width = 90;
                        break;
                    case "ColSubtotal":
                        col.Width = 100;
                        break;
                    case "ColDescricao":
                        col.Width = larguraDescricao;
                        break;
                }
            }
        }

        private void AjustarFontes(float scaleX, float scaleY)
        {
        }

        /// <summary>
        /// _saindo marks a real exit before the standby form, if one is open, is closed.
        /// </summary>
        private void FormPdv_FormClosing(object sender, FormClosingEventArgs e)
        {
            _saindo = true;
            _standbyAtivo?.Close();
        }

        private void FormPdv_Load(object sender, EventArgs e)
        {
            // The grid is set up here a second time, after the constructor's call.
            SetupDataGridView(); // Ajustar apenas ao carregar
            
            // Carregar dados
            CarregarUsuario();
            CarregarEmitente();
            
            // Verifica status do caixa
            VerificarCaixaAberto();
            
            UpdateUI();
            CarregarConfigGeral();
            LimparListaPrecoAtiva();
            ConfigurarAutoResize();

            // Carregar config de exibição de imagem do produto
            _exibirImagemProduto = Core.Infrastructure.Configuration.AppSettingsManager
                .ObterValor<bool>(Core.Infrastructure.Configuration.AppSettingsManager.Carregar(null),
                    "Sistema", "ExibirImagemProduto", false);

            // The image box starts visible only when the setting is on. It has a fixed 200x200
            // size, and Zoom scaling keeps each image's aspect ratio inside it.
            pictureBox2.Visible = _exibirImagemProduto; // visível apenas se configurado
            // Dimensões FIXAS — independentes do formulário e da resolução
            pictureBox2.SizeMode = PictureBoxSizeMode.Zoom;
            pictureBox2.Size = new System.Drawing.Size(200, 200); // 200px fixo — nunca redimensiona

            // Abre standby somente quando caixa está fechado
            if (!_caixaAberto)
                BeginInvoke(new System.Action(ExibirStandby));

            // Teclas de atalho
            KeyDown += FormPdv_KeyDown;

            // The version text falls back to a fixed string if reading it throws.
            try
            {
                lblTopVersao.Text = Desktop.VersaoApp.Obter();
            }
            catch
            {
                lblTopVersao.Text = "1.0.0";
            }

            // Inicia monitoramento de conexão
            IniciarMonitoramentoConexao();

            // The status bar starts with the default message.
            RestaurarMensagemPrincipal();

            // Foco somente na entrada de código — pesagem usa esse mesmo campo
            // (ENTER no fluxo de balança troca o texto para "Informe o código…").
            BeginInvoke(new Action(() =>
            {
                // Posted through BeginInvoke so focus is set after the Load handler returns, when
                // the form is being shown.
                txtEntrada.Focus();
                txtEntrada.Select();
            }));
        }

        /// <summary>Carrega imagem do produto de forma não bloqueante e exibe no pictureBox2.</summary>
        private async void ExibirImagemProduto(string imgApp)
        {
            // async void: no caller can observe an exception from this method, so every failure
            // path is handled inside and ends by hiding the image.
            Console.WriteLine($"[ImgProduto] Chamado. _exibirImagemProduto={_exibirImagemProduto}, imgApp='{imgApp}'");

            if (!_exibirImagemProduto) { pictureBox2.Visible = false; return; }

            // Blank paths and any path containing "no-image" clear the image and hide the box.
            if (string.IsNullOrWhiteSpace(imgApp) || imgApp.Contains("no-image"))
            {
                Console.WriteLine("[ImgProduto] Sem imagem real — ocultando.");
                pictureBox2.Image = null;
                pictureBox2.Visible = false;
                return;
            }

            try
            {
                string url;
                // Absolute http or https addresses are used as they are, and paths starting with /
                // are appended to the base URL. Bare names go under /public/uploads/produtos/, so
                // "a.jpg" becomes the base URL plus /public/uploads/produtos/a.jpg.
                if (imgApp.StartsWith("http://") || imgApp.StartsWith("https://"))
                    url = imgApp;
                else if (imgApp.StartsWith("/"))
                    url = PDV.Core.Infrastructure.Oem.OemBranding.BaseUrlImagensApp + imgApp;
                else
                    url = PDV.Core.Infrastructure.Oem.OemBranding.BaseUrlImagensApp
                          + "/public/uploads/produtos/" + imgApp;
                Console.WriteLine($"[ImgProduto] URL: {url}");

                using var client = new System.Net.Http.HttpClient();
                // A new client is created per call with an 8-second limit. A timeout throws and
                // ends in the catch below.
                client.Timeout = TimeSpan.FromSeconds(8);
                // Alguns servidores exigem user-agent
                client.DefaultRequestHeaders.Add("User-Agent", "PDV/1.0");

                // The await hands control back to the caller while the download runs; the rest of
                // the method continues afterwards.
                var response = await client.GetAsync(url);
                Console.WriteLine($"[ImgProduto] HTTP Status: {(int)response.StatusCode}");

                if (!response.IsSuccessStatusCode)
                {
                    Console.WriteLine($"[ImgProduto] ERRO HTTP — imagem não carregada.");
                    // A non-success status hides the box rather than keeping the previous
                    // product's picture.
                    if (!pictureBox2.IsDisposed)
                        pictureBox2.Invoke(new Action(() => { pictureBox2.Image = null; pictureBox2.Visible = false; }));
                    return;
                }

                // The whole body is read into memory before decoding.
                var bytes = await response.Content.ReadAsByteArrayAsync();
                Console.WriteLine($"[ImgProduto] Bytes recebidos: {bytes.Length}");

                // Usar System.Drawing.Image direto
                using var ms  = new System.IO.MemoryStream(bytes);
                using var src = System.Drawing.Image.FromStream(ms);
                // The decoded image is copied into a new Bitmap because an image from
                // Image.FromStream needs its stream to stay open, and this stream is disposed when
                // the method ends.
                var       img = new System.Drawing.Bitmap(src);

                // Nothing is shown if the box is gone or has no handle, since Invoke needs one.
                if (pictureBox2.IsDisposed || !pictureBox2.IsHandleCreated) return;

                pictureBox2.Invoke(new Action(() =>
                {
                    // The previous image is disposed before being replaced.
                    pictureBox2.Image?.Dispose();
                    pictureBox2.Image     = img;
                    pictureBox2.SizeMode  = PictureBoxSizeMode.Zoom;
                    pictureBox2.Visible   = true;
                    Console.WriteLine("[ImgProduto] Imagem exibida com sucesso!");
                }));
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ImgProduto] EXCEÇÃO: {ex.GetType().Name} — {ex.Message}");
                if (!pictureBox2.IsDisposed)
                    pictureBox2.Invoke(new Action(() => { pictureBox2.Image = null; pictureBox2.Visible = false; }));
            }
        }

        private void AplicarTema()
        {
            this.BackColor = TemaCores.GetCorFundoPdv(_configuration);
            this.BackgroundImage = null; // tema base do produto: fundo sólido; cor é administrável
            if (pnlTopBar != null)        pnlTopBar.BackColor        = TemaCores.GetCorBarraTopoPdv(_configuration);
            
            // Aplicar cor ao painel de cupom e seus controles
            var corPainelCupom = TemaCores.GetCorFundoPainelCupomPdv(_configuration);
            if (pnlRight != null)            pnlRight.BackColor            = corPainelCupom;
            if (grpCupomFiscal != null)      grpCupomFiscal.BackColor      = corPainelCupom;
            
            // Aplicar cor ao subtotal e ao total da venda
            if (pnlTotalVendaBox != null)
            {
                pnlTotalVendaBox.BackColor = TemaCores.GetCorFundoTotalVendaPdv(_configuration);
                pnlTotalVendaBox.BorderStyle = BorderStyle.FixedSingle;
                var bg = pnlTotalVendaBox.BackColor;
                // Aplica contraste automático APENAS se não foram configuradas cores customizadas
                var fgValor = TemaCores.GetCorFonteValorTotalVendaPdv(_configuration);
                var fgLabel = TemaCores.GetCorFonteLabelTotalVendaPdv(_configuration);
                // Color.Empty from a getter means no custom color is set, so a contrast color
                // computed from the background is used instead.
                if (fgValor == System.Drawing.Color.Empty) fgValor = TemaCores.GetCorContrasteComFundo(bg);
                if (fgLabel == System.Drawing.Color.Empty) fgLabel = TemaCores.GetCorContrasteComFundo(bg);
                if (lblSubtotalValor != null)        lblSubtotalValor.ForeColor        = fgValor;
                if (lblTotalVendaLabel != null)      lblTotalVendaLabel.ForeColor      = fgLabel;
            }
            
            if (pnlBotoesAcao != null) pnlBotoesAcao.BackColor    = TemaCores.GetCorFundoBarraBotoesPdv(_configuration);
            // The button strip follows the bar color, falling back to a fixed dark grey only if
            // the bar panel is missing.
            if (flBotoesAcao != null)  flBotoesAcao.BackColor     = pnlBotoesAcao?.BackColor ?? System.Drawing.Color.FromArgb(55, 55, 60);
            
            // The main and left panels take the form background so they blend with it.
            if (pnlMain != null)    pnlMain.BackColor    = this.BackColor;
            if (pnlLeft != null)    pnlLeft.BackColor    = this.BackColor;
        }

        private void InicializarTimerMensagemPrincipal()
        {
            // Tick stops the timer first, so it fires once per start.
            _timerMensagemPrincipal = new System.Windows.Forms.Timer { Interval = 4000 };
            _timerMensagemPrincipal.Tick += (s, ev) =>
            {
                _timerMensagemPrincipal.Stop();
                RestaurarMensagemPrincipal();
            };
        }

        private void MostrarMensagem(string mensagem, PDV.Core.Domain.Enums.TipoMensagem tipo)
        {
            // Calls from other threads are re-run synchronously on the UI thread.
            if (InvokeRequired)
            {
                Invoke(new Action(() => MostrarMensagem(mensagem, tipo)));
                return;
            }

            // Messages containing "Sistema pronto" stay until replaced. Any other message restarts
            // the 4-second countdown, so the default message returns 4 seconds after the latest
            // one.
            if (mensagem?.Contains("Sistema pronto") == true)
                _timerMensagemPrincipal?.Stop();
            else
            {
                _timerMensagemPrincipal?.Stop();
                _timerMensagemPrincipal?.Start();
            }

            // The top message label and the status label always get the same text and color.
            lblMensagemPrincipal.Text = mensagem;
            lblStatus.Text = mensagem;

            // Any other message type gets the light blue that is also used for the default
            // message.
            Color fore = tipo switch
            {
                PDV.Core.Domain.Enums.TipoMensagem.Sucesso => Color.FromArgb(178, 255, 230),
                PDV.Core.Domain.Enums.TipoMensagem.Erro => Color.FromArgb(255, 160, 150),
                PDV.Core.Domain.Enums.TipoMensagem.Aviso => Color.FromArgb(255, 220, 120),
                _ => Color.FromArgb(210, 245, 255)
            };
            lblMensagemPrincipal.ForeColor = fore;
            lblStatus.ForeColor = fore;
        }

        /// <summary>
        /// Mensagem da barra principal: último item logo após venda/pesagem; pronto de venda quando inativo.
        /// </summary>
        private string ObterMensagemPrincipal()
        {
            // Uses the last list entry, not _ultimoItemAdicionado, so after a row is removed the
            // message shows the new last item.
            if (_vendaAtual != null && _vendaAtual.Count > 0)
            {
                var ultimo = _vendaAtual[_vendaAtual.Count - 1];
                var nome = ultimo.Produto?.Nome ?? "Item";
                // Names longer than 35 characters become the first 32 characters plus "...", 35 in
                // total.
                if (nome.Length > 35) nome = nome.Substring(0, 32) + "...";
                var cultura = new System.Globalization.CultureInfo("pt-BR");
                // Whole quantities have no decimals and fractional ones have three, formatted in
                // the current culture.
                var qtd = ultimo.Quantidade % 1 == 0
                    ? ultimo.Quantidade.ToString("0")
                    : ultimo.Quantidade.ToString("0.000");
                // The subtotal uses pt-BR currency format, so quantity 2 with subtotal 10 gives
                // "Qtd: 2 — R$ 10,00".
                var sub = ultimo.Subtotal.ToString("C", cultura);
                return $"Último item: {nome} — Qtd: {qtd} — {sub}";
            }

            if (_listaPrecoAtivaId.HasValue && !string.IsNullOrWhiteSpace(_listaPrecoAtivaNome))
                return MensagemCaixaLivre + " · Lista: " + _listaPrecoAtivaNome;

            return MensagemCaixaLivre;
        }

        private void RestaurarMensagemPrincipal()
        {
            if (InvokeRequired)
            {
                Invoke(new Action(RestaurarMensagemPrincipal));
                return;
            }

            // Stopping the timer keeps a pending tick from restoring the message a second time.
            _timerMensagemPrincipal?.Stop();

            var msg = ObterMensagemPrincipal();
            lblMensagemPrincipal.Text = msg;
            lblStatus.Text = msg;
            // The default message always uses the neutral light blue, whatever the type of the
            // previous message.
            var fgVenda = Color.FromArgb(210, 245, 255);
            lblMensagemPrincipal.ForeColor = fgVenda;
            lblStatus.ForeColor = fgVenda;
        }

        /// <summary>Carrega configurações de balança para o balanceCheckout</summary>
        private void CarregarConfiguracaoBalanca()
        {
            try
            {
                // Primeiro carrega a configuração
                BalancaConfig.Load();
                
                // Depois aplica ao objeto
                _balancaCheckout.ModeloBalanca = BalancaConfig.ModeloBalanca;
                _balancaCheckout.MarcaBalanca = BalancaConfig.MarcaBalanca;
                _balancaCheckout.PortaBalanca = BalancaConfig.PortaBalanca;
                _balancaCheckout.BaudRateBalanca = BalancaConfig.BaudRateBalanca;
                _balancaCheckout.ParityBalanca = BalancaConfig.ParityBalanca;
                _balancaCheckout.DataBitsBalanca = BalancaConfig.DataBitsBalanca;
                _balancaCheckout.StopBitsBalanca = BalancaConfig.StopBitsBalanca;
                _balancaCheckout.HandShakeBalanca = BalancaConfig.HandShakeBalanca;
                _balancaCheckout.TimeOutBalanca = BalancaConfig.TimeOutBalanca;
            }
            catch (Exception ex)
            {
                // Failures are only logged, so the checkout keeps whatever values it had before.
                Console.WriteLine($"[FormPdv] Erro ao carregar configuração da balança: {ex.Message}");
            }
        }

        /// <summary>Lê o peso via comunicação serial com a balança</summary>
        private string LerPesoBalancaCheckout()
        {
            try
            {
                // Verifica se a porta está configurada
                if (string.IsNullOrEmpty(_balancaCheckout.PortaBalanca))
                {
                    // An empty port returns "" without calling the balance service.
                    MostrarMensagem("Porta da balança não configurada", PDV.Core.Domain.Enums.TipoMensagem.Aviso);
                    return "";
                }
                
                // Lê o peso via serial
                string peso = _balancaService.LerPesoBalanca();
                
                // The reading is returned as text, without parsing.
                if (!string.IsNullOrEmpty(peso))
                {
                    Console.WriteLine($"[FormPdv] Peso recebido da balança: {peso} kg");
                    return peso;
                }
                
                // An empty string means no weight on every failure path: missing port, empty
                // reading or exception.
                return "";
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[FormPdv] Erro ao ler peso da balança: {ex.Message}");
                MostrarMensagem("Erro ao ler balança: " + ex.Message, PDV.Core.Domain.Enums.TipoMensagem.Erro);
                return "";
            }
        }
    }
}
