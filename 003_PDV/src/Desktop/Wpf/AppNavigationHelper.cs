using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using WinFormsApplication = System.Windows.Forms.Application;

namespace PDV.Desktop.Wpf;

/// <summary>
/// Makes WPF windows usable from a Windows Forms host; the flag keeps the setup, handler and bridge
/// registration from running twice.
/// </summary>
internal static class AppNavigationHelper
{
    private static bool _wpfInicializado;

    public static void GarantirAplicacaoWpf()
    {
        if (_wpfInicializado)
            return;

        if (Application.Current is null)
        {
            // The new Application registers itself as Application.Current, so the variable is
            // otherwise unused. OnExplicitShutdown keeps WPF alive when its last window closes.
            var app = new Application
            {
                ShutdownMode = ShutdownMode.OnExplicitShutdown
            };
        }
        else
        {
            Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        }

        RegistrarEstilosGlobais();

        // Marking the exception handled keeps a UI error from ending the process; the operator
        // sees a message and the till keeps running.
        Application.Current.DispatcherUnhandledException += (_, e) =>
        {
            Logger.Error("Exceção não tratada na UI WPF", e.Exception, "WPF");
            MessageBox.Show($"Erro inesperado na interface:\n{e.Exception.Message}", "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
            e.Handled = true;
        };

        FiscalUiBridge.Registrar();
        _wpfInicializado = true;
    }

    /// <summary>
    /// Scroll moderno herdado por todo <c>ScrollViewer</c> das telas WPF
    /// — ver <c>ScrollModerno.xaml</c>.
    /// </summary>
    private static void RegistrarEstilosGlobais()
    {
        // A failed style load is only logged, but the screens take their colours and styles from
        // this dictionary too: without it, those that use them as StaticResource do not open.
        try
        {
            Application.Current.Resources.MergedDictionaries.Add(new ResourceDictionary
            {
                Source = new Uri("/PDV;component/PDV.Desktop/Wpf/Estilos/ScrollModerno.xaml", UriKind.Relative)
            });
        }
        catch (Exception ex)
        {
            Logger.Error("Erro ao carregar estilos globais WPF", ex, "WPF");
        }
    }

    /// <summary>
    /// Sobe uma nova instância do executável e encerra a atual.
    /// </summary>
    public static void ReiniciarAplicacao()
    {
        try
        {
            // A failed start is swallowed so the current instance still closes below.
            Process.Start(new ProcessStartInfo
            {
                FileName = WinFormsApplication.ExecutablePath,
                UseShellExecute = true
            });
        }
        catch
        {
            // se não der para subir a nova instância, tenta ao menos fechar.
        }

        try
        {
            WinFormsApplication.Exit();
        }
        catch
        {
            // ignora
        }

        // Forces the process to end even if Exit leaves foreground threads or message loops
        // running.
        Environment.Exit(0);
    }
}
