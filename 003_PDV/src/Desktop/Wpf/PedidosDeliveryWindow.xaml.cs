/*
 * Drives the delivery orders window around a view model that loads, filters, approves and prints
 * orders. Four dispatcher timers run on the UI thread. One reloads from local data, one syncs with
 * the online API, one refreshes elapsed times and one imports iFood events. The first three start
 * in the constructor. The iFood timer starts only after a poll that finds the integration enabled
 * and the store open. Opening an order's detail pauses the two reload timers so that a reload
 * can't replace data being edited, and closing the window stops all four timers.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Extensions.Configuration;
using PDV.Core.Application.DTOs.Delivery;
using PDV.Core.Application.Services;
using PDV.Core.Application.Services.Interfaces;
using PDV.Core.Infrastructure.Configuration;
using PDV.Core.Infrastructure.Data;
using PDV.Core.Infrastructure.External.Fiscal;
using PDV.Core.Shared.Constants;

namespace PDV.Desktop.Wpf;

public partial class PedidosDeliveryWindow : Window {
    private readonly PedidosDeliveryViewModel _vm;
    private readonly DispatcherTimer _localTimer;
    private readonly DispatcherTimer _syncTimer;
    private readonly DispatcherTimer _tempoTimer;
    /// <summary>
    /// Not started in the constructor; IniciarPollingIfoodSeHabilitadoAsync starts or stops it
    /// based on settings and store status.
    /// </summary>
    private readonly DispatcherTimer _ifoodPollingTimer;
    private readonly string _appSettingsPath;

    public PedidosDeliveryWindow(
        DatabaseHelper? db = null,
        IVendaService? vendaService = null,
        ICaixaService? caixaService = null,
        ICupomNaoFiscalService? cupomNaoFiscalService = null,
        FiscalManager? fiscalManager = null) {
        InitializeComponent();
        _vm = new PedidosDeliveryViewModel(db, vendaService, caixaService, cupomNaoFiscalService, fiscalManager) {
            JanelaPai = this
        };
        _vm.Mensagem += OnMensagem;
        DataContext = _vm;

        // Settings file inside the application data directory, reread on every iFood poll so that
        // changes to the enable flag take effect without reopening the window.
        _appSettingsPath = Path.Combine(ApplicationConstants.GetDataDirectory(), "appsettings.json");
        WindowState = WindowState.Maximized;

        // The first load asks for a sync, and the iFood poll runs only after it completes.
        Loaded += async (_, _) => {
            await _vm.CarregarAsync(tentarSync: true);
            await IniciarPollingIfoodSeHabilitadoAsync();
        };

        // Atualiza a partir dos dados locais frequentemente
        _localTimer = new DispatcherTimer {
            Interval = PedidosDeliveryViewModel.IntervaloAtualizacaoLocalDelivery
        };
        // Both reload ticks call the same method; only the sync timer requests tentarSync.
        _localTimer.Tick += async (_, _) => await _vm.CarregarAsync();
        _localTimer.Start();

        // Sincroniza com a API online periodicamente
        _syncTimer = new DispatcherTimer {
            Interval = PedidosDeliveryViewModel.IntervaloSincronizacaoDelivery
        };
        _syncTimer.Tick += async (_, _) => await _vm.CarregarAsync(tentarSync: true);
        _syncTimer.Start();

        _tempoTimer = new DispatcherTimer {
            Interval = TimeSpan.FromSeconds(30)
        };
        _tempoTimer.Tick += (_, _) => _vm.AtualizarTempos();
        _tempoTimer.Start();

        _ifoodPollingTimer = new DispatcherTimer {
            Interval = TimeSpan.FromSeconds(30)
        };
        // Each tick reruns the whole check, so disabling iFood in settings stops the timer on the
        // next tick.
        _ifoodPollingTimer.Tick += async (_, _) => await IniciarPollingIfoodSeHabilitadoAsync();
    }

    /// <summary>
    /// Creates the settings file when it's missing, then feeds the decrypted JSON to an in-memory
    /// configuration for the iFood service.
    /// </summary>
    private static IConfiguration BuildConfigurationFromAppSettings(string caminhoArquivo) {
        if (!File.Exists(caminhoArquivo)) {
            AppSettingsManager.CriarSeNaoExistir(caminhoArquivo);
        }

        var jsonBase = AppSettingsManager.GetDecryptedJsonContent(caminhoArquivo);
        // The stream is only needed until Build has read it, so disposing it when the method
        // returns doesn't affect the configuration.
        using var jsonStream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(jsonBase));

        return new ConfigurationBuilder()
            .AddJsonStream(jsonStream)
            .Build();
    }

    private async Task IniciarPollingIfoodSeHabilitadoAsync() {
        try {
            if (!File.Exists(_appSettingsPath)) {
                AppSettingsManager.CriarSeNaoExistir(_appSettingsPath);
            }

            var config = AppSettingsManager.Carregar(_appSettingsPath);
            // A missing "Ifood:Habilitado" entry counts as enabled.
            var habilitado = AppSettingsManager.ObterValor(config, "Ifood", "Habilitado", true);
            if (!habilitado) {
                _ifoodPollingTimer.Stop();
                return;
            }

            // A new service and configuration are built on every poll.
            var operational = new IfoodOperationalService(BuildConfigurationFromAppSettings(_appSettingsPath), null);
            var loja = await operational.ConsultarStatusLojaAsync();
            // A closed store leaves the timer in whatever state it already had.
            if (!loja.EstaAberta) {
                return;
            }

            await operational.ImportarEventosPendentesParaFluxoDeliveryAsync(null);
            // Starting a timer that is already running only resets its interval.
            _ifoodPollingTimer.Start();
        } catch {
            // silencioso: pedidos iFood são complementares; não bloquear o painel
        }
    }

    private void OnMensagem(string titulo, string mensagem, bool erro) {
        // Erros durante polling (404, timeout, etc.) não devem interromper a edição
        // do pedido em detalhe — exibir apenas informações, ignorar erros em background.
        if (erro && _vm.TemPedidoEmEdicao) {
            return;
        }
        // Errors that reach this point, because no order is being edited, go to an error dialog;
        // everything else goes to an information dialog.
        if (erro) {
            DialogHelper.Erro(this, titulo, mensagem);
        } else {
            DialogHelper.Informacao(this, titulo, mensagem);
        }
    }

    private async void NovoPedido_Click(object sender, RoutedEventArgs e) {
        var dialog = new NovoPedidoDeliveryDialog(_vm.Db, _vm.Api) { Owner = this };
        if (dialog.ShowDialog() != true) {
            return;
        }

        var criado = await _vm.CriarPedidoAsync(dialog.Dados);
        if (criado.HasValue) {
            await AbrirDetalheAsync(criado.Value);
        }
    }

    private async void Atualizar_Click(object sender, RoutedEventArgs e) =>
        await _vm.CarregarAsync(tentarSync: true, forcarSync: true);

    private async void Tipo_Checked(object sender, RoutedEventArgs e) {
        // Checked can fire while InitializeComponent is still building the XAML, before _vm is
        // assigned.
        if (_vm == null) {
            return;
        }
        // A button without a Tag selects the empty filter; reselecting the current filter skips
        // the reload.
        var tipo = (sender as RadioButton)?.Tag?.ToString() ?? "";
        if (tipo == _vm.TipoFiltro) {
            return;
        }
        _vm.TipoFiltro = tipo;
        await _vm.CarregarAsync();
    }

    private void LimparBusca_Click(object sender, RoutedEventArgs e) {
        _vm.Busca = "";
        TxtBusca.Focus();
    }

    private async void AbrirPedido_Click(object sender, RoutedEventArgs e) {
        if (sender is Button { Tag: int id }) {
            await AbrirDetalheAsync(id);
        }
    }

    private async void ImprimirPedido_Click(object sender, RoutedEventArgs e) {
        if (sender is Button { Tag: int id }) {
            await _vm.ImprimirAsync(id, false);
        }
    }

    /// <summary>
    /// Clique no card inteiro abre o pedido, exceto quando feito em um botão dentro do card.
    /// </summary>
    private async void Card_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
        // Ignora clique nos botões dentro do card para não abrir o pedido junto.
        if (e.OriginalSource is DependencyObject source && DentroDeBotao(source)) {
            return;
        }
        if (sender is Border { Tag: int id }) {
            e.Handled = true;
            await AbrirDetalheAsync(id);
        }
    }

    private static bool DentroDeBotao(DependencyObject elemento) {
        // Walks up from the clicked element; reaching a button first means the click belongs to
        // that button, while reaching the card Border first means it was a plain card click.
        while (elemento != null) {
            if (elemento is ButtonBase) {
                return true;
            }

            // Os cards da lista são estilizados como Border (Card), mas representam a linha do pedido.
            if (elemento is Border { Tag: int }) {
                return false;
            }

            // Non-visual elements such as text runs have no visual parent, so the logical tree is
            // used for them.
            elemento = elemento is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(elemento)
                : LogicalTreeHelper.GetParent(elemento);
        }
        return false;
    }

    private async void AprovarPedido_Click(object sender, RoutedEventArgs e) {
        if (sender is not Button { Tag: int id }) {
            return;
        }
        if (!DialogHelper.Confirmar(this, "Aprovar pedido",
            $"Confirmar aprovação do pedido #{id}?\n\nO pedido será enviado para a impressora.",
            "Aprovar", "Não", false)) {
            return;
        }
        await _vm.AprovarAsync(id);
    }

    private async Task AbrirDetalheAsync(int id) {
        // Para os timers enquanto a janela de detalhe está aberta, evitando que a recarga
        // substitua os itens durante a edição.
        _localTimer.Stop();
        _syncTimer.Stop();

        try {
            // The local lookup runs on the thread pool so the panel doesn't freeze while the
            // detail loads.
            var detalhe = await Task.Run(() => _vm.BuscarDetalheLocal(id));

            var dialog = new PedidoDeliveryDetalheDialog(_vm, id, detalhe) { Owner = this };
            // The list reloads only when the dialog reports a change.
            if (dialog.ShowDialog() == true) {
                await _vm.CarregarAsync();
            }
        } finally {
            // Runs even when the lookup or dialog throws, so the reload timers never stay stopped.
            _localTimer.Start();
            _syncTimer.Start();
        }
    }

    private void Fechar_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Uses the preview event so shortcuts work even while the search box has focus.
    /// </summary>
    private async void Window_PreviewKeyDown(object sender, KeyEventArgs e) {
        switch (e.Key) {
            case Key.F5:
                e.Handled = true;
                await _vm.CarregarAsync(tentarSync: true, forcarSync: true);
                return;
            case Key.F2:
                e.Handled = true;
                // Reuses the click handler, which is async void and isn't awaited here.
                NovoPedido_Click(sender, e);
                return;
            case Key.F when Keyboard.Modifiers == ModifierKeys.Control:
                e.Handled = true;
                TxtBusca.Focus();
                TxtBusca.SelectAll();
                return;
            case Key.Escape:
                e.Handled = true;
                // The first Escape clears a non-empty search and a second one closes the window.
                if (!string.IsNullOrEmpty(TxtBusca.Text)) {
                    LimparBusca_Click(sender, e);
                } else {
                    Close();
                }
                return;
        }
    }

    protected override void OnClosed(EventArgs e) {
        // Stopping every timer keeps ticks from reloading or polling after the window is gone.
        _localTimer.Stop();
        _syncTimer.Stop();
        _tempoTimer.Stop();
        _ifoodPollingTimer.Stop();
        base.OnClosed(e);
    }
}
