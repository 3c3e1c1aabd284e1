/*
 * Shows the state of the App Garçom Windows service and lets the user install, uninstall, start,
 * stop or restart it, or open its logs. A two-second DispatcherTimer runs AtualizarEstado. The
 * timer starts on Loaded and stops on Closed. AtualizarEstado reads from GarcomServicoHelper
 * whether the executable exists and what state the service is in, then sets the labels, the badge
 * brush and which buttons are enabled. Install, uninstall and stop first ask for confirmation.
 * Every service action then runs off the UI thread through ExecutarAcao, which shows the message
 * the action returns.
 */
using System.Windows;
using System.Windows.Threading;

namespace PDV.Desktop.Wpf;

public partial class GarcomServicoWindow : Window
{
    private readonly DispatcherTimer _timer;

    public GarcomServicoWindow()
    {
        InitializeComponent();

        // Polling every two seconds keeps the view current while the service changes on its own,
        // for example when it moves from Iniciando to EmExecucao.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _timer.Tick += (_, _) => AtualizarEstado();

        Loaded += (_, _) =>
        {
            AtualizarEstado();
            _timer.Start();
        };

        // Stopping the timer on Closed keeps its ticks from updating controls of a window that is
        // already closed.
        Closed += (_, _) => _timer.Stop();
    }

    private void AtualizarEstado()
    {
        var existe = GarcomServicoHelper.ExecutavelExiste();
        LblExecutavel.Text = existe
            ? GarcomServicoHelper.CaminhoExecutavel
            : $"Não encontrado: {GarcomServicoHelper.CaminhoExecutavel}";

        var estado = GarcomServicoHelper.ObterEstado();
        LblEstado.Text = GarcomServicoHelper.ObterEstadoTexto(estado);

        // Iniciando and Parando share the Primary brush, and any state not listed here falls back
        // to Muted, the same brush as NaoInstalado.
        BadgeEstado.Background = estado switch
        {
            GarcomServicoEstado.EmExecucao    => (System.Windows.Media.Brush)FindResource("Verde"),
            GarcomServicoEstado.Parado        => (System.Windows.Media.Brush)FindResource("Aviso"),
            GarcomServicoEstado.NaoInstalado  => (System.Windows.Media.Brush)FindResource("Muted"),
            GarcomServicoEstado.Iniciando or GarcomServicoEstado.Parando
                                              => (System.Windows.Media.Brush)FindResource("Primary"),
            _                                 => (System.Windows.Media.Brush)FindResource("Muted")
        };

        // Install and start need the executable on disk, but uninstall does not, so a service
        // whose file is gone can still be removed. For example, with Parado and existe false, only
        // Desinstalar is enabled.
        BtnInstalar.IsEnabled    = existe && estado == GarcomServicoEstado.NaoInstalado;
        BtnDesinstalar.IsEnabled = estado != GarcomServicoEstado.NaoInstalado
                                   && estado != GarcomServicoEstado.Iniciando
                                   && estado != GarcomServicoEstado.Parando;
        BtnIniciar.IsEnabled     = existe && estado == GarcomServicoEstado.Parado;
        BtnParar.IsEnabled       = estado == GarcomServicoEstado.EmExecucao;
        BtnReiniciar.IsEnabled   = estado == GarcomServicoEstado.EmExecucao;
    }

    private async void BtnInstalar_Click(object sender, RoutedEventArgs e)
    {
        var r = MessageBox.Show(
            "Instalar o serviço Windows do App Garçom?\n\n" +
            "• Inicia automaticamente com o Windows\n" +
            "• Registra firewall e acesso na rede (porta do config.json)\n\n" +
            "Será solicitada permissão de Administrador.",
            "Instalar serviço",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (r != MessageBoxResult.Yes) return;

        await ExecutarAcao(() => GarcomServicoHelper.Instalar());
        // ExecutarAcao already refreshes right after the action returns, so this delay and second
        // refresh catch the new state if the service manager applies it late.
        await Task.Delay(1500);
        AtualizarEstado();
    }

    private async void BtnDesinstalar_Click(object sender, RoutedEventArgs e)
    {
        var r = MessageBox.Show(
            "Remover o serviço Windows do App Garçom?\n\n" +
            "O servidor deixará de iniciar com o Windows.",
            "Desinstalar serviço",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (r != MessageBoxResult.Yes) return;

        await ExecutarAcao(() => GarcomServicoHelper.Desinstalar());
        await Task.Delay(1500);
        AtualizarEstado();
    }

    private async void BtnIniciar_Click(object sender, RoutedEventArgs e) =>
        await ExecutarAcao(GarcomServicoHelper.Iniciar);

    private async void BtnParar_Click(object sender, RoutedEventArgs e)
    {
        var r = MessageBox.Show(
            "Parar o serviço do App Garçom?\n\n" +
            "Garçons não conseguirão acessar o app enquanto estiver parado.",
            "Parar serviço",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (r != MessageBoxResult.Yes) return;

        await ExecutarAcao(GarcomServicoHelper.Parar);
    }

    private async void BtnReiniciar_Click(object sender, RoutedEventArgs e) =>
        await ExecutarAcao(GarcomServicoHelper.Reiniciar);

    private async void BtnAtualizar_Click(object sender, RoutedEventArgs e)
    {
        AtualizarEstado();
        // This await only gives the async handler something to await and adds no waiting.
        await Task.CompletedTask;
    }

    private void BtnLogs_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            GarcomServicoHelper.AbrirPastaLogs();
        }
        catch (Exception ex)
        {
            // A failure to open the logs folder is shown as a warning instead of escaping the
            // click handler.
            MessageBox.Show(ex.Message, "Logs", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void BtnFechar_Click(object sender, RoutedEventArgs e) => Close();

    private async Task ExecutarAcao(Func<(bool ok, string msg)> acao)
    {
        LblMensagem.Text = "";
        // Disabling the whole window blocks a second action from starting while one is running.
        // The finally block enables it again even if the action throws.
        IsEnabled = false;
        try
        {
            // The action returns ok and msg; when ok is false the message is shown in the Error
            // brush and nothing is thrown.
            var (ok, msg) = await Task.Run(acao);
            // Task.Run keeps the UI thread responsive during the action, and the await brings
            // execution back to it so the label can be set here.
            LblMensagem.Text = msg;
            LblMensagem.Foreground = FindResource(ok ? "Verde" : "Error") as System.Windows.Media.Brush;
            AtualizarEstado();
        }
        finally
        {
            IsEnabled = true;
        }
    }
}
