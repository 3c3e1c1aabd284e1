/*
 * Drives the main administrative dashboard window. The constructor receives the shared services;
 * the window shows plan, segment and cash-register state and sends tagged menu buttons,
 * quick-action cards, assistant actions and keyboard shortcuts through one tag dispatcher,
 * Navegar, which opens modal child windows owned by the dashboard. Two UI-thread timers run
 * alongside: one refreshes the view model and the assistant's alerts every ten seconds and
 * processes waiter closings, the other hides the plan-expiry toast after six seconds. The
 * assistant's alert list is rebuilt from view-model counters, the plan expiry cached by
 * AplicarPlanoNoMenu and pending surveys in the database, so those must be loaded before alerts
 * are collected. Closing asks for confirmation unless a user switch has already set the exit flag.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PDV.Core.Infrastructure.Oem;
using PDV.Core.Infrastructure.Data;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;
using System.Diagnostics;
using Microsoft.Extensions.Configuration;
using PDV.Core.Infrastructure.External.Fiscal;
using PDV.Core.Infrastructure.External.Fiscal.Modelo55;
using PDV.Core.Domain.Entities;
using PDV.Core.Application.DTOs.Delivery;
using PDV.Core.Application.Services;
using PDV.Core.Application.Services.Interfaces;
using PDV.Integrations.Tef;
using PDV.Balanca;
using System.Runtime.InteropServices;

namespace PDV.Desktop.Wpf
{
    public partial class DashboardWindow : Window
    {
        // Dependências
        private readonly DatabaseHelper _dbHelper;
        /// <summary>
        /// Several of these services, such as the scale service and checkout, are not used by the
        /// dashboard itself and are only passed on to the child windows it opens, such as PdvWindow
        /// and MesasWindow.
        /// </summary>
        private readonly IVendaService _vendaService;
        private readonly IFiscalService _fiscalService;
        private readonly IBalancaService _balancaService;
        private readonly BalancaCheckout _balancaCheckout;
        private readonly ICaixaService _caixaService;
        private readonly ICupomNaoFiscalService _cupomNaoFiscalService;
        private readonly IFinalizadorTefPosService _finalizadorTef;
        private readonly ITefService _tefService;
        private readonly IConfiguration _configuration;
        private readonly FiscalManager _fiscalManager;
        private readonly NfeManager _nfeManager;
        private readonly ImpressaoCaixaService _impressaoCaixa;
        private readonly NovidadesService _novidades;
        private readonly string _siteUrl;
        /// <summary>
        /// Created with the window and handed to the automatic sync service in
        /// ConfigurarSincronizacaoAutomatica.
        /// </summary>
        private readonly ApiClient _apiClient = new ApiClient();
        /// <summary>
        /// Non-null only while a PDV session is open; AbrirPdv clears it again once the modal PDV
        /// window returns.
        /// </summary>
        private PdvWindow? _pdvWindow;
        private readonly DashboardViewModel _viewModel;
        private readonly System.Windows.Threading.DispatcherTimer _refreshTimer;
        private readonly System.Windows.Threading.DispatcherTimer _toastPlanoTimer;
        /// <summary>
        /// Shared threshold for the menu label, the toast and the assistant alert: with 5, a plan
        /// expiring in five days or fewer, or already past its date, is flagged.
        /// </summary>
        private const int DiasAvisoVencimentoPlano = 5;
        /// <summary>
        /// Set once by AplicarRecursosDoSegmento; it hides the table and waiter features and is
        /// read by navigation, the keyboard shortcuts and the assistant context.
        /// </summary>
        private bool _ehFarmacia = false;
        private PlenaViewModel _plena;
        /// <summary>
        /// Set once the user has confirmed leaving, either through the close prompt or through a
        /// user switch, so DashboardWindow_Closing does not ask a second time.
        /// </summary>
        private bool _saidaConfirmada = false;
        /// <summary>
        /// Starts as an empty list so CriarContextoPlena has a value even before the first
        /// collection succeeds or if collection fails.
        /// </summary>
        private IReadOnlyList<AvisoPlena> _avisosPlena = Array.Empty<AvisoPlena>();
        // Prazo do plano atual, lido do cache em AplicarPlanoNoMenu.
        private DateTime? _vencimentoPlano;

        public DashboardWindow(
            DatabaseHelper dbHelper,
            IVendaService vendaService,
            IFiscalService fiscalService,
            IBalancaService balancaService,
            BalancaCheckout balancaCheckout,
            ICaixaService caixaService,
            ICupomNaoFiscalService cupomNaoFiscalService,
            IFinalizadorTefPosService finalizadorTef,
            ITefService tefService,
            IConfiguration configuration,
            FiscalManager fiscalManager,
            NfeManager nfeManager,
            ImpressaoCaixaService impressaoCaixa)
        {
            InitializeComponent();

            // 1. Inicializar propriedades básicas (sem usar Sessao.UsuarioNome)
            _dbHelper = dbHelper;
            _vendaService = vendaService;
            _fiscalService = fiscalService;
            _balancaService = balancaService;
            _balancaCheckout = balancaCheckout;
            _caixaService = caixaService;
            _cupomNaoFiscalService = cupomNaoFiscalService;
            _finalizadorTef = finalizadorTef;
            _tefService = tefService;
            _configuration = configuration;
            _fiscalManager = fiscalManager;
            _nfeManager = nfeManager;
            _impressaoCaixa = impressaoCaixa;

            // Resolved once; the menu tooltip and AbrirSite both use this same value.
            _siteUrl = ResolverSiteUrl();

            Title = OemBranding.TituloCentralAdm;
            // The maximized margin depends on the window handle's DPI, so it is recomputed when
            // the handle exists and again on every minimize, maximize or restore.
            SourceInitialized += (_, _) => AtualizarMoldura();
            StateChanged += (_, _) => AtualizarMoldura();

            _viewModel = new DashboardViewModel(_dbHelper);
            DataContext = _viewModel;
            // The assistant receives CriarContextoPlena as a callback rather than a snapshot, so
            // it reads the current user, version, segment and alert list each time it builds a
            // context.
            _plena = new PlenaViewModel(_dbHelper, new PlenaMotorMock(), CriarContextoPlena);
            Closing += DashboardWindow_Closing;
            // Actions picked inside the assistant, such as "caixa" or "novidades", go through the
            // same Navegar dispatcher as the menu, so they open the same screens with the same
            // guards.
            _plena.AcaoSolicitada += Navegar;
            _plena.EnqueteRespondida += AtualizarAvisosPlena;
            Plena.DataContext = _plena;
            LblVersao.Text = "v" + VersaoApp.Obter();
            LblSiteMenu.Text = "Site";
            LblSiteMenu.ToolTip = _siteUrl;

            // Order matters here: AplicarPlanoNoMenu fills _vencimentoPlano and
            // AplicarRecursosDoSegmento fills _ehFarmacia, and both are read when
            // AtualizarAvisosPlena collects alerts and when the assistant context is built.
            AplicarPlanoNoMenu();
            AplicarRecursosDoSegmento();
            AtualizarAvisosPlena();

            // AtualizarSeloNovidades reads _novidades, so the service must be created before that
            // call.
            _novidades = new NovidadesService(_dbHelper);
            AtualizarSeloNovidades();
            AplicarSelosTela();

            _refreshTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(10)
            };
            // Every 10 s the counters and alerts are refreshed and waiter closings are processed.
            // DispatcherTimer ticks on the UI thread, and the handler is async void, so exceptions
            // are caught and logged here. ProcessarAsync guards itself against overlapping ticks.
            _refreshTimer.Tick += async (s, e) =>
            {
                try
                {
                    // The view model is reloaded first because the alerts are built from its
                    // cash-register state and counters; reversing the order would produce alerts
                    // from the previous tick's data.
                    _viewModel.Recarregar();
                    AtualizarAvisosPlena();
                    await GarcomFinalizacaoProcessor.ProcessarAsync(_dbHelper, _vendaService, _caixaService);
                }
                catch (Exception ex)
                {
                    Logger.Warning("Atualização periódica falhou — " + ex.Message, nameof(DashboardWindow));
                }
            };
            _refreshTimer.Start();
            // Coming back to the window after a dialog or another application refreshes
            // immediately instead of waiting up to ten seconds for the next tick.
            Activated += (s, e) =>
            {
                _viewModel.Recarregar();
                AtualizarAvisosPlena();
            };

            // This timer is created after AplicarPlanoNoMenu has run; the toast is deferred to
            // Loaded in that case, so the timer exists when it starts, and the null checks in
            // MostrarToastPlanoProximoVencimento cover any earlier call.
            _toastPlanoTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(6)
            };
            // Each tick hides the toast and stops the timer, so a single tick closes each toast.
            _toastPlanoTimer.Tick += FecharToastPlano;

            ConfigurarSincronizacaoAutomatica();
        }

        private void ConfigurarSincronizacaoAutomatica()
        {
            // The service is configured with its API client, database and cash service before
            // Iniciar starts it on this window's dispatcher.
            SincronizacaoAutomaticaServico.Configurar(_apiClient, _dbHelper, _caixaService);
            SincronizacaoAutomaticaServico.Iniciar(Dispatcher);
            // Shows the last sync time as soon as the service is running, before the first sync on
            // Loaded finishes.
            _viewModel.AtualizarUltimaSincronizacao();

            SincronizacaoAutomaticaServico.Alterada += OnSyncAutomaticaAlterada;
            // The service is reached through its type, so its event outlives this window; removing
            // the handler on Closed stops it from calling into a closed window.
            Closed += (_, _) => SincronizacaoAutomaticaServico.Alterada -= OnSyncAutomaticaAlterada;

            Loaded += async (_, _) =>
            {
                // Progress text from the initial sync is written into the view model's Status as
                // it arrives; once it completes, the last-sync time and the counters are reloaded.
                await SincronizacaoAutomaticaServico.GarantirSyncInicialAsync(texto => _viewModel.Status = texto);
                _viewModel.AtualizarUltimaSincronizacao();
                _viewModel.Recarregar();
            };
        }

        private void AlternarValores_Click(object sender, RoutedEventArgs e)
        {
            // Flips the flag the view model uses to mask or show monetary values.
            _viewModel.ValoresOcultos = !_viewModel.ValoresOcultos;
        }

        private void SidebarAccordion_Expanded(object sender, RoutedEventArgs e)
        {
            // Expanded bubbles up from nested expanders, so only the event raised by the sender
            // itself is handled; bubbled events and non-expander senders are ignored.
            if (e.OriginalSource != sender || sender is not Expander expandido)
                return;

            if (expandido.Parent is not Panel grade)
                return;

            // Collapsing every other expander in the same panel gives the sidebar accordion
            // behaviour: at most one group is open at a time.
            foreach (var child in grade.Children)
            {
                if (child is Expander outro && !ReferenceEquals(outro, expandido))
                    outro.IsExpanded = false;
            }
        }

        private void AplicarPlanoNoMenu()
        {
            // The plan background is applied before the plan check, so it can show even when there
            // is no active plan in the cache.
            var fundoMenu = TemaSegmento.CarregarFundoDoPlano();
            if (fundoMenu != null)
            {
                ImgFundoSegmentoMenu.Source = fundoMenu;
                FundoSegmentoMenu.Visibility = Visibility.Visible;
            }

            // With no cached plan or an inactive one, the method returns without touching the plan
            // card, so _vencimentoPlano stays null and no expiry alert is produced.
            var plano = VerificacaoPlanoService.ObterPlanoDoCache();
            if (plano == null || !plano.Ativo)
                return;

            LblPlanoNome.Text = string.IsNullOrWhiteSpace(plano.PlanoNome) ? "Plano ativo" : plano.PlanoNome.Trim();
            var textoVencimento = (string?)null;
            // Only the exact yyyy-MM-dd form is accepted; if parsing fails, textoVencimento stays
            // null and no expiry line, toast or alert appears.
            if (DateTime.TryParseExact(
                plano.Expiracao,
                "yyyy-MM-dd",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var expiracao))
            {
                _vencimentoPlano = expiracao.Date;
                // Whole-day difference between dates: an expiry three days after today gives 3,
                // and one already past gives a negative number.
                var diasRestantes = (expiracao.Date - DateTime.Today).Days;
                // With the threshold of 5: 3 days gives "Vence em 3 dias", 1 gives "Vence amanhã",
                // 0 or negative gives "Vence hoje", and 10 days gives "até" followed by the date.
                textoVencimento = diasRestantes <= DiasAvisoVencimentoPlano
                    ? diasRestantes <= 0 ? "Vence hoje" : diasRestantes == 1 ? "Vence amanhã" : $"Vence em {diasRestantes} dias"
                    : $"até {expiracao:dd/MM/yyyy}";

                // Within the warning window the detail text is drawn in an amber brush.
                if (diasRestantes <= DiasAvisoVencimentoPlano)
                    LblPlanoDetalhe.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 193, 77));

                if (diasRestantes <= DiasAvisoVencimentoPlano)
                {
                    // In the constructor the window is not loaded yet, so the toast is attached to
                    // Loaded; the toast elements and its timer are ready by then.
                    if (IsLoaded)
                        MostrarToastPlanoProximoVencimento(diasRestantes, expiracao);
                    else
                        Loaded += (_, _) => MostrarToastPlanoProximoVencimento(diasRestantes, expiracao);
                }
            }

            // Empty parts are dropped before joining, so a segment plus "Vence amanhã" reads
            // "Segment · Vence amanhã", a single part has no separator, and no parts hides the
            // label.
            var detalhes = new[] { plano.SegmentoNome?.Trim(), textoVencimento };
            LblPlanoDetalhe.Text = string.Join(" · ", Array.FindAll(detalhes, p => !string.IsNullOrEmpty(p)));
            LblPlanoDetalhe.Visibility = string.IsNullOrEmpty(LblPlanoDetalhe.Text)
                ? Visibility.Collapsed
                : Visibility.Visible;

            // textoVencimento is non-null only when parsing succeeded, so the tooltip adds the
            // expiry date only when expiracao holds a real parsed date.
            CardPlano.ToolTip =
                $"Plano: {LblPlanoNome.Text}" +
                (string.IsNullOrWhiteSpace(plano.SegmentoNome) ? "" : $"\nSegmento: {plano.SegmentoNome.Trim()}") +
                (textoVencimento == null ? "" : $"\nVencimento: {expiracao:dd/MM/yyyy}");
            CardPlano.Visibility = Visibility.Visible;
        }

        private void AplicarRecursosDoSegmento()
        {
            // The segment is read once; the pharmacy section is shown only for pharmacies.
            _ehFarmacia = TemaSegmento.EhFarmacia();
            SecaoSngpc.Visibility = _ehFarmacia ? Visibility.Visible : Visibility.Collapsed;

            if (!_ehFarmacia)
                return;

            // For pharmacies, table and waiter features are hidden and the segment shortcut is
            // relabelled to products; the M shortcut is also disabled in Window_PreviewKeyDown.
            NavMesas.Visibility = Visibility.Collapsed;
            SecaoApps.Visibility = Visibility.Collapsed;
            AcaoMesas.Visibility = Visibility.Collapsed;
            CardComandas.Visibility = Visibility.Collapsed;
            AcaoProdutos.Visibility = Visibility.Visible;
            CardItensVendidos.Visibility = Visibility.Visible;
            TeclaAtalhoSegmento.Text = "P";
            RotuloAtalhoSegmento.Text = "Produtos";
        }

        private PlenaContexto CriarContextoPlena()
        {
            return new PlenaContexto
            {
                NomeUsuario = PrimeiroNome(_viewModel.NomeUsuario),
                Versao = VersaoApp.Obter(),
                EhFarmacia = _ehFarmacia,
                Avisos = _avisosPlena
            };
        }

        private void AtualizarAvisosPlena()
        {
            try
            {
                // The field is set before the assistant is updated, so a context built through
                // CriarContextoPlena during that update sees the same list.
                _avisosPlena = ColetarAvisosPlena();
                _plena.AtualizarAvisos(_avisosPlena);
            }
            catch (Exception ex)
            {
                // Atendente fora do ar nao pode tirar o painel: a tela segue sem os avisos dela.
                Logger.Warning("Plena: falha ao montar avisos — " + ex.Message, nameof(DashboardWindow));
            }
        }

        private List<AvisoPlena> ColetarAvisosPlena()
        {
            // Alerts are appended in a fixed order: plan expiry, cash register, new delivery
            // orders, unread updates, then one per pending survey.
            var avisos = new List<AvisoPlena>();

            if (_vencimentoPlano is { } vencimento)
            {
                // Days are counted from today each time, so the message advances on its own as
                // days pass without re-reading the plan cache.
                var diasPlano = (vencimento - DateTime.Today).Days;
                if (diasPlano <= DiasAvisoVencimentoPlano)
                {
                    var quando = diasPlano <= 0
                        ? "vence hoje"
                        : diasPlano == 1
                            ? "vence amanhã"
                            : $"vence em {diasPlano} dias ({vencimento:dd/MM})";
                    // The id carries the expiry date and the days remaining, with negatives
                    // clamped to 0, so each day before expiry gets its own id while every day
                    // after expiry shares the "-0" id.
                    avisos.Add(new AvisoPlena(
                        $"plano-{vencimento:yyyyMMdd}-{Math.Max(diasPlano, 0)}",
                        "Plano perto do vencimento",
                        "Seu plano " + quando + ". Renove para não interromper o uso do sistema.",
                        diasPlano <= 1 ? TomAvisoPlena.Urgente : TomAvisoPlena.Atencao));
                }
            }

            if (_viewModel.CaixaAberto)
            {
                // Only a register opened on an earlier calendar date counts; one opened yesterday
                // at 22:15 is flagged today, while one opened at 00:05 today is not.
                if (_viewModel.AberturaCaixa is { } desde && desde.Date < DateTime.Today)
                {
                    avisos.Add(new AvisoPlena(
                        $"caixa-antigo-{desde:yyyyMMddHHmm}",
                        "Caixa aberto desde outro dia",
                        $"Seu caixa está aberto desde {desde:dd/MM} às {desde:HH:mm}. Feche o turno anterior para o resumo " +
                        "do dia não misturar vendas de dias diferentes.",
                        TomAvisoPlena.Atencao,
                        new PlenaAcao("Abrir o fechamento", "caixa")));
                }
            }
            else
            {
                // The id holds today's date, so the closed-register alert gets a new id each day.
                avisos.Add(new AvisoPlena(
                    $"caixa-fechado-{DateTime.Today:yyyyMMdd}",
                    "Caixa fechado",
                    "Abra o caixa para começar a vender.",
                    TomAvisoPlena.Info,
                    new PlenaAcao("Abrir o caixa", "caixa")));
            }

            if (_viewModel.DeliveryNovos > 0)
            {
                // The count is part of the id, so going from 2 to 3 waiting orders produces an
                // alert with a different id.
                avisos.Add(new AvisoPlena(
                    $"delivery-novos-{_viewModel.DeliveryNovos}",
                    "Delivery aguardando",
                    _viewModel.DeliveryNovos == 1
                        ? "Tem 1 pedido delivery novo aguardando aceite."
                        : $"Tem {_viewModel.DeliveryNovos} pedidos delivery novos aguardando aceite.",
                    TomAvisoPlena.Atencao,
                    new PlenaAcao("Abrir Pedidos Delivery", "pedidosDelivery")));
            }

            if (_viewModel.NovidadesNaoLidas > 0)
            {
                avisos.Add(new AvisoPlena(
                    $"novidades-{_viewModel.NovidadesNaoLidas}",
                    "Novidades no sistema",
                    _viewModel.NovidadesNaoLidas == 1
                        ? "Tem 1 atualização com novidades para você ver."
                        : $"Tem {_viewModel.NovidadesNaoLidas} atualizações com novidades para você ver.",
                    TomAvisoPlena.Info,
                    new PlenaAcao("Ver Novidades", "novidades")));
            }

            // Pending surveys are fetched for the logged-in user; the id combines survey id and
            // update stamp, and the action tag carries the survey id after the "plena:enquete:"
            // prefix.
            foreach (var enquete in _dbHelper.BuscarEnquetesPendentes(Sessao.UsuarioID))
            {
                avisos.Add(new AvisoPlena(
                    $"enquete-{enquete.Id}-{enquete.AtualizadoEm}",
                    "Nova enquete",
                    enquete.Titulo + ": responda por aqui, leva menos de um minuto e ajuda a melhorar o sistema.",
                    TomAvisoPlena.Info,
                    new PlenaAcao("Responder agora", "plena:enquete:" + enquete.Id)));
            }

            return avisos;
        }

        private static string PrimeiroNome(string nome)
        {
            // Splits on spaces, dropping empty entries, and keeps the first word, or "Operador"
            // when the name is null or blank; "MARIA SILVA" becomes "Maria" after the pt-BR
            // lowercase and title case.
            var primeiro = (nome ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "Operador";
            var cultura = CultureInfo.GetCultureInfo("pt-BR");
            return cultura.TextInfo.ToTitleCase(primeiro.ToLower(cultura));
        }

        private void MostrarToastPlanoProximoVencimento(int diasRestantes, DateTime expiracao)
        {
            // Silently skips if the toast elements are not available.
            if (ToastPlanoTexto == null || ToastPlanoTitulo == null || ToastPlanoVencimento == null) return;

            if (diasRestantes <= 0)
            {
                ToastPlanoTitulo.Text = "Plano vence hoje";
                ToastPlanoTexto.Text = "Seu plano vence hoje. Renove agora para evitar interrupção no sistema.";
            }
            else if (diasRestantes == 1)
            {
                ToastPlanoTitulo.Text = "Plano vence amanhã";
                ToastPlanoTexto.Text = "Seu plano vence amanhã. Renove para manter o acesso ao sistema sem interrupções.";
            }
            else
            {
                ToastPlanoTitulo.Text = "Plano próximo do vencimento";
                ToastPlanoTexto.Text = $"Seu plano vence em {diasRestantes} dias ({expiracao:dd/MM/yyyy}). Renove para evitar transtornos.";
            }

            // Visibility, opacity and scale are reset on each call, so the toast appears at full
            // size whatever state a previous showing left it in.
            ToastPlanoVencimento.Visibility = Visibility.Visible;
            ToastPlanoVencimento.Opacity = 1;
            ToastPlanoVencimento.RenderTransform = new ScaleTransform(1, 1);
            ToastPlanoVencimento.RenderTransformOrigin = new Point(1, 0.5);
            // Stopping before starting restarts the countdown, so the six seconds run from the
            // latest showing rather than from an earlier one.
            if (_toastPlanoTimer != null && _toastPlanoTimer.IsEnabled)
                _toastPlanoTimer.Stop();
            _toastPlanoTimer?.Start();
        }

        private void FecharToastPlano(object? sender, EventArgs e)
        {
            // Stopping the timer makes the toast close once per showing instead of being hidden
            // again on every interval.
            if (_toastPlanoTimer != null) _toastPlanoTimer.Stop();
            if (ToastPlanoVencimento != null) ToastPlanoVencimento.Visibility = Visibility.Collapsed;
        }

        private void BtnMinimizar_Click(object sender, RoutedEventArgs e)
        {
            SystemCommands.MinimizeWindow(this);
        }

        private void BtnMaximizar_Click(object sender, RoutedEventArgs e)
        {
            // One button toggles between maximize and restore based on the current state;
            // AtualizarMoldura then updates the margin and the button.
            if (WindowState == WindowState.Maximized)
                SystemCommands.RestoreWindow(this);
            else
                SystemCommands.MaximizeWindow(this);
        }

        private void BtnFechar_Click(object sender, RoutedEventArgs e)
        {
            SystemCommands.CloseWindow(this);
        }

        private void AtualizarMoldura()
        {
            // The margin is applied only when maximized; in normal state the content fills the
            // window without an inset.
            var maximizada = WindowState == WindowState.Maximized;
            RaizJanela.Margin = maximizada ? MolduraMaximizada() : new Thickness(0);
            // The button's glyph and tooltip switch between the restore and maximize forms.
            BtnMaximizar.Content = maximizada ? "\uE923" : "\uE922";
            BtnMaximizar.ToolTip = maximizada ? "Restaurar" : "Maximizar";
        }

        private Thickness MolduraMaximizada()
        {
            // GetSystemMetrics returns device pixels, so each sum is divided by the DPI scale to
            // get WPF device-independent units.
            var dpi = VisualTreeHelper.GetDpi(this);
            const int SM_CXSIZEFRAME = 32;
            const int SM_CYSIZEFRAME = 33;
            const int SM_CXPADDEDBORDER = 92;
            // The padded border is added on both axes, on top of the horizontal and vertical
            // sizing-frame widths.
            var borda = GetSystemMetrics(SM_CXPADDEDBORDER);
            // With a sizing frame of 4 and a padded border of 4 at 150% scale, the inset is (4 +
            // 4) / 1.5, about 5.33 units on each side.
            var esquerda = (GetSystemMetrics(SM_CXSIZEFRAME) + borda) / dpi.DpiScaleX;
            var acima_abaixo = (GetSystemMetrics(SM_CYSIZEFRAME) + borda) / dpi.DpiScaleY;
            return new Thickness(esquerda, acima_abaixo, esquerda, acima_abaixo);
        }

        [DllImport("user32.dll")]
        private static extern int GetSystemMetrics(int nIndex);

        private void OnSyncAutomaticaAlterada()
        {
            // Invoke runs the refresh on the UI thread, so the handler works whatever thread
            // raises the service's event.
            Dispatcher.Invoke(() =>
            {
                _viewModel.AtualizarUltimaSincronizacao();
                _viewModel.Recarregar();
            });
        }

        private void Nav_Click(object sender, RoutedEventArgs e)
        {
            // The target is the sender's Tag as text; a sender without a Tag gives null, which
            // matches no case in the dispatcher.
            var tag = (sender as FrameworkElement)?.Tag?.ToString();
            Navegar(tag);
        }

        private void Navegar(string tag)
        {
            // Table and waiter tags are blocked for pharmacies here as well, so assistant actions
            // and any stray tagged element are covered, not just the hidden menu items.
            if (_ehFarmacia && tag is "mesas" or "appsGarcomQr" or "appsGarcomServico") return;

            // Badges are redrawn only when marking the tag as seen changed something.
            if (SeloTela.MarcarVisto(tag))
                AplicarSelosTela();

            // Unknown tags fall through without effect.
            switch (tag)
            {
                case "pdv": AbrirPdv(); break;
                case "clientes": AbrirClientes(); break;
                case "produtos": AbrirProdutos(); break;
                case "maisVendidosHoje":
                    new MaisVendidosHojeDialog(_dbHelper) { Owner = this }.ShowDialog();
                    break;
                case "historico": AbrirHistoricoNfce(); break;
                case "nfe": AbrirNfe(); break;
                case "orcamentos": AbrirOrcamentos(); break;
                case "pedidosDelivery": AbrirPedidosDelivery(); break;
                case "vendasSF": AbrirVendasSemFiscal(); break;
                case "recebimento": AbrirRecebimentoContas(); break;
                case "config": AbrirConfiguracoes(); break;
                // SNGPC opens only for pharmacies, even if the tag arrives from another source.
                case "sngpc": if (_ehFarmacia) AbrirSngpc(); break;
                case "mesas": AbrirMesas(); break;
                case "caixa": AbrirCaixa(); break;
                case "auditoria": AuditoriaWindow.Abrir(this, _dbHelper); break;
                case "sincronizar": Sincronizar(); break;
                case "novidades": AbrirNovidades(); break;
                case "appsGarcomQr": AbrirQrCodeGarcom(); break;
                case "appsGarcomServico": AbrirServicoGarcom(); break;
                case "integracaoIfood": AbrirIfood(); break;
                // 99Food currently only shows the "coming soon" notice.
                case "integracao99Food": AvisarIntegracaoEmBreve("99Food"); break;
                case "trocarUsuario": TrocarUsuario(); break;
                case "sair": Sair(); break;
            }
        }

        private void AbrirIfood()
        {
            new IfoodWindow { Owner = this }.ShowDialog();
        }

        private void AvisarIntegracaoEmBreve(string plataforma)
        {
            // Any spelling of iFood that matches case-insensitively opens the real iFood window
            // instead of the notice.
            if (string.Equals(plataforma, "iFood", StringComparison.OrdinalIgnoreCase) || string.Equals(plataforma, "IFood", StringComparison.OrdinalIgnoreCase))
            {
                AbrirIfood();
                return;
            }

            DialogHelper.Informacao(this, "Integração " + plataforma + " — em breve",
                "Estamos preparando a integração com o " + plataforma + ": os pedidos vão cair direto no PDV, junto com o Delivery, sem precisar digitar nada.\n\nAssim que estiver pronta, ela chega numa atualização automática.");
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Escape first closes the open assistant and stops there; only when the assistant is
            // closed does Escape reach the exit shortcut below.
            if (e.Key == Key.Escape && _plena.Aberta)
            {
                _plena.Fechar();
                e.Handled = true;
                return;
            }

            // Keys typed into a text box are left to the text box, so Enter or M there does not
            // navigate.
            if (Keyboard.FocusedElement is TextBox)
                return;

            // Enter opens the PDV and F2 to F7 open the main screens; M maps to tables only
            // outside pharmacies, and both Escape and F12 lead to Sair, which still asks for
            // confirmation on close.
            var tag = e.Key switch
            {
                Key.Enter => "pdv",
                Key.F2 => "clientes",
                Key.F3 => "historico",
                Key.F4 => "orcamentos",
                Key.F5 => "vendasSF",
                Key.F6 => "recebimento",
                Key.F7 => "config",
                Key.M when !_ehFarmacia => "mesas",
                Key.Escape or Key.F12 => "sair",
                _ => null
            };

            if (tag == null) return;

            // Marked handled only when a shortcut matched, so other keys keep their normal
            // behaviour.
            e.Handled = true;
            Navegar(tag);
        }

        private void AplicarSelosTela()
        {
            // Walks the top-level menu buttons, the buttons inside each expander group and the
            // quick-action cards.
            foreach (var child in MenuNav.Children)
            {
                if (child is Button botao)
                {
                    AplicarSelo(botao);
                    continue;
                }

                if (child is Expander expander && expander.Content is Panel grupo)
                {
                    // Selo no cabeçalho deixa a ação turbinada visível mesmo com o grupo recolhido.
                    var temSelo = false;
                    // The |= operator does not short-circuit, so every button in the group gets
                    // its badge updated even after one badge is found.
                    foreach (var filho in grupo.Children)
                        if (filho is Button itemGrupo)
                            temSelo |= AplicarSelo(itemGrupo);

                    // The group header shows a badge if any item inside it has one.
                    SeloTela.SetTemSelo(expander, temSelo);
                }
            }

            foreach (var child in AcoesRapidas.Children)
                if (child is Button cartao) AplicarSelo(cartao);
        }

        private static bool AplicarSelo(Button botao)
        {
            // A badge is looked up by the button's tag; null means none, and the method returns
            // whether one was applied.
            var selo = SeloTela.Ativo(botao.Tag?.ToString());
            SeloTela.SetTipo(botao, selo);
            return selo != null;
        }

        private void AbrirPdv()
        {
            // The PDV needs an open cash register; GarantirCaixaAberto may open one here or
            // cancel.
            if (!GarantirCaixaAberto()) return;

            // A request made while the PDV is already open brings that window to the front instead
            // of creating a second one.
            if (_pdvWindow != null)
            {
                _pdvWindow.Activate();
                return;
            }

            _pdvWindow = new PdvWindow(
                _dbHelper,
                _vendaService,
                _fiscalService,
                _balancaService,
                _balancaCheckout,
                _caixaService,
                _cupomNaoFiscalService,
                _finalizadorTef,
                _tefService,
                _configuration,
                _fiscalManager,
                _impressaoCaixa);

            _pdvWindow.Owner = this;
            // The dashboard hides while the PDV runs modally; when ShowDialog returns, the field
            // is cleared, the dashboard shown again and the counters reloaded to reflect the
            // session's sales.
            Hide();
            _pdvWindow.ShowDialog();
            _pdvWindow = null;
            Show();
            _viewModel.Recarregar();
        }

        private void AbrirNovidades()
        {
            new NovidadesWindow(_novidades) { Owner = this }.ShowDialog();
            // The unread count is recounted after the window closes, so items read there clear the
            // badge.
            AtualizarSeloNovidades();
        }

        private void AtualizarSeloNovidades()
        {
            // The view model's unread count also feeds the novidades alert in ColetarAvisosPlena.
            _viewModel.NovidadesNaoLidas = _novidades.ContarNaoLidas();
        }

        private void LblSiteMenu_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            AbrirSite();
        }

        private void LblVersao_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            AbrirNovidades();
        }

        private void AbrirSite()
        {
            try
            {
                // UseShellExecute lets the system open the address in the default browser; any
                // launch error is shown in a dialog instead of crashing.
                Process.Start(new ProcessStartInfo(_siteUrl) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                DialogHelper.Erro(this, "Acesso ao site", ex.Message);
            }
        }

        private static string ResolverSiteUrl()
        {
            var url = OemBranding.Link4;
            if (string.IsNullOrWhiteSpace(url))
                url = "https://site.example";

            url = url.Trim();

            if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                url = "https://" + url;
            }

            return url;
        }

        private void AbrirClientes()
        {
            new CadastroClienteWindow(_dbHelper)
            {
                Owner = this
            }.ShowDialog();
        }

        private void AbrirProdutos()
        {
            new ProdutosWindow(_dbHelper) { Owner = this }.ShowDialog();
        }

        private void AbrirHistoricoNfce()
        {
            new HistoricoNfceWindow(_dbHelper, _fiscalManager)
            {
                Owner = this
            }.ShowDialog();
        }

        private void AbrirNfe()
        {
            new NfeListaWindow(_dbHelper, _nfeManager) { Owner = this }.ShowDialog();
        }

        private void AbrirOrcamentos()
        {
            new OrcamentosWindow(_dbHelper, _configuration) { Owner = this }.ShowDialog();
        }

        private void AbrirPedidosDelivery()
        {
            new PedidosDeliveryWindow(_dbHelper, _vendaService, _caixaService, _cupomNaoFiscalService, _fiscalManager) { Owner = this }.ShowDialog();
        }

        private void AbrirVendasSemFiscal()
        {
            new VendasSemFiscalWindow(_dbHelper, _cupomNaoFiscalService, _fiscalService, _fiscalManager) { Owner = this }.ShowDialog();
        }

        private void AbrirRecebimentoContas()
        {
            new RecebimentoContasWindow(_dbHelper) { Owner = this }.ShowDialog();
        }

        private void AbrirConfiguracoes()
        {
            // Settings open only after the technical password check succeeds.
            if (!SenhaTecnica.Verificar(this))
                return;

            new ConfigSistemaWindow(_cupomNaoFiscalService) { Owner = this }.ShowDialog();
        }

        private void AbrirQrCodeGarcom()
        {
            new GarcomQrCodeWindow() { Owner = this }.ShowDialog();
        }

        private void AbrirServicoGarcom()
        {
            new GarcomServicoWindow() { Owner = this }.ShowDialog();
        }

        private void AbrirMesas()
        {
            // Tables and orders, like the PDV, require an open cash register first.
            if (!GarantirCaixaAberto()) return;

            new MesasWindow(_dbHelper, _vendaService, _caixaService, _cupomNaoFiscalService, _finalizadorTef, _configuration, _fiscalManager, _tefService)
            {
                Owner = this
            }.ShowDialog();
        }

        private bool GarantirCaixaAberto()
        {
            // Returns true only if the register is already open or was opened successfully here;
            // no identified user, a refusal or a cancelled dialog all return false.
            if (Sessao.UsuarioID <= 0)
            {
                new MensagemDialog("Caixa", "Usuário não identificado.", true, false) { Owner = this }.ShowDialog();
                return false;
            }

            if (_caixaService.VerificarCaixaAberto(Sessao.UsuarioID))
                return true;

            var deseja = new ConfirmacaoDialog(
                "Caixa fechado",
                "O caixa está FECHADO.\n\nPara entrar no PDV ou Mesas/Comandas é necessário abrir o caixa.\n\nDeseja abrir agora?",
                "Sim",
                false,
                "Não")
            { Owner = this }.ShowDialog() == true;

            if (!deseja) return false;

            var diag = new AbrirCaixaDialog { Owner = this };
            if (diag.ShowDialog() != true) return false;

            // The opening receipt is printed only when the service reports success.
            var sucesso = _caixaService.AbrirCaixa(Sessao.UsuarioID, diag.ValorAbertura, diag.Observacao);
            if (sucesso) ImprimirComprovanteAbertura(diag.ValorAbertura, diag.Observacao);
            return sucesso;
        }

        // Falha de impressão não desfaz a abertura: o caixa já abriu.
        private void ImprimirComprovanteAbertura(decimal valorAbertura, string observacao)
        {
            try
            {
                // The register id is looked up after opening so the receipt shows it; a null
                // lookup prints 0.
                var caixaAtual = _caixaService.BuscarCaixaAberto(Sessao.UsuarioID);
                _impressaoCaixa.ImprimirAbertura(
                    Sessao.UsuarioNome ?? "Operador",
                    caixaAtual?.Id ?? 0,
                    valorAbertura,
                    observacao);
            }
            catch (Exception ex)
            {
                // A print failure only shows an error; the register stays open.
                DialogHelper.Erro(this, "Impressão", "Erro ao imprimir abertura de caixa: " + ex.Message);
            }
        }

        private void AbrirCaixa()
        {
            // Toggles the register: with one open it runs the closing flow, otherwise the opening
            // flow.
            if (Sessao.UsuarioID <= 0)
            {
                DialogHelper.Erro(this, "Caixa", "Usuário não identificado.");
                return;
            }

            // Verificar se já existe caixa aberto
            if (_caixaService.VerificarCaixaAberto(Sessao.UsuarioID))
            {
                // Abrir tela de fechamento
                try
                {
                    // The try covers building and showing the closing window, so a failure there
                    // is reported in a dialog instead of escaping the click.
                    var fechamentoDialog = new FecharCaixaWindow(_dbHelper)
                    {
                        Owner = this
                    };

                    if (fechamentoDialog.ShowDialog() == true)
                    {
                        // Fechar caixa com os valores informados
                        var sucesso = _caixaService.FecharCaixa(
                            Sessao.WebEmpId,
                            Sessao.UsuarioID,
                            fechamentoDialog.ValorFechamento,
                            fechamentoDialog.ValorDinheiro,
                            fechamentoDialog.ValorCheque,
                            fechamentoDialog.ValorOutros
                        );

                        if (sucesso)
                        {
                            // Printing the closing report and refreshing the counters happen only
                            // after a successful close.
                            FecharCaixaImpressaoHelper.TentarImprimir(
                                this,
                                _dbHelper,
                                _impressaoCaixa,
                                fechamentoDialog.ValorFechamento,
                                fechamentoDialog.ValorDinheiro);
                            DialogHelper.Informacao(this, "Fechamento de Caixa", "Caixa fechado com sucesso!");
                            _viewModel.Recarregar();
                        }
                        else
                        {
                            DialogHelper.Erro(this, "Fechamento de Caixa", "Erro ao fechar caixa.");
                        }
                    }
                }
                catch (Exception ex)
                {
                    DialogHelper.Erro(this, "Fechar Caixa", "Não foi possível abrir o fechamento de caixa:\n" + ex.Message);
                }
            }
            else
            {
                // Abrir novo caixa
                var aberturaDialog = new AbrirCaixaDialog
                {
                    Owner = this
                };

                if (aberturaDialog.ShowDialog() == true)
                {
                    // Same opening path as GarantirCaixaAberto, but with explicit success or error
                    // messages.
                    var sucesso = _caixaService.AbrirCaixa(
                        Sessao.UsuarioID, aberturaDialog.ValorAbertura, aberturaDialog.Observacao);

                    if (sucesso)
                    {
                        ImprimirComprovanteAbertura(
                            aberturaDialog.ValorAbertura, aberturaDialog.Observacao);
                        DialogHelper.Informacao(this, "Caixa", "Caixa aberto com sucesso!");
                    }
                    else
                    {
                        DialogHelper.Erro(this, "Caixa", "Erro ao abrir caixa.");
                    }
                }
            }
        }

        /// <summary>
        /// Runs as async void from the dispatcher, so every exception is caught here and shown in
        /// Status and a message box.
        /// </summary>
        private async void Sincronizar()
        {
            try
            {
                await SincronizacaoAutomaticaServico.SincronizarAsync(texto => _viewModel.Status = texto);
                _viewModel.AtualizarUltimaSincronizacao();

                // When the last sync reports an error, the status text is shown as a warning and
                // the reload is skipped.
                if (SincronizacaoAutomaticaServico.UltimaComErro)
                {
                    MessageBox.Show(_viewModel.Status, "Sincronização", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                _viewModel.Recarregar();
            }
            catch (Exception ex)
            {
                _viewModel.Status = $"Erro: {ex.Message}";
                MessageBox.Show($"Erro ao sincronizar: {ex.Message}", "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Sair()
        {
            // Goes through Close, so DashboardWindow_Closing still asks for confirmation.
            Close();
        }

        private void TrocarUsuario()
        {
            var f = DialogHelper.Confirmar(this, "Trocar usuário", "Deseja sair e voltar para o login?", "Trocar usuário", "Voltar");
            if (!f)
                return;

            // The flag is set before restarting so the close triggered by the restart does not
            // show the exit prompt.
            _saidaConfirmada = true;
            AppNavigationHelper.ReiniciarAplicacao();
        }

        private void DashboardWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            // A confirmed exit, from the prompt or from a user switch, passes straight through.
            if (_saidaConfirmada)
                return;

            var f = DialogHelper.Confirmar(this, "Sair do sistema", "Deseja encerrar o sistema?", "Sair", "Voltar");
            if (!f)
            {
                // Cancelling the prompt keeps the window open.
                e.Cancel = true;
                return;
            }

            _saidaConfirmada = true;
        }

        private void AbrirSngpc()
        {
            // Pharmacy-only screen; Navegar lets it open only when _ehFarmacia is set.
            new SngpcWindow(_dbHelper) { Owner = this }.ShowDialog();
        }
    }
}
