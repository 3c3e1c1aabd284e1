/*
 * Shows and updates one shared WPF splash window during startup, checks for the 32-bit Windows
 * Desktop runtime 9, and reports fatal errors. All splash calls go through ExecutarNaUiWpf, so
 * they run on the WPF dispatcher thread whichever thread calls them. After each change they call
 * BombeiarMensagens, which keeps the splash painting while the startup thread is busy.
 * AguardarTaskComSplash uses the same pumping to wait on a task without freezing the window.
 * Unhandled exceptions on the UI thread and on other threads both end in MostrarErroFatal, which
 * logs the error and shows a message box.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using PDV.Core.Shared.Constants;
using PDV.Desktop.Wpf;

namespace PDV.Desktop
{
    /// <summary>
    /// Handlers globais e UI de inicialização (splash) do PDV.
    /// </summary>
    internal static class StartupHelper
    {
        /// <summary>
        /// The single splash instance used by every method here. It is null when no splash is open,
        /// and that null is what decides between creating a splash and reusing one.
        /// </summary>
        private static PDV.Desktop.Wpf.SplashWindow _splash;
        /// <summary>
        /// Volatile, so a thread other than the one that set it reads the latest value.
        /// </summary>
        internal static volatile bool JanelaInicialExibida;

        internal static void RegistrarHandlersGlobais()
        {
            // CatchException sends exceptions on the WinForms UI thread to ThreadException instead
            // of crashing there. WinForms throws if this is set after the first window or control
            // is created.
            Application.SetUnhandledExceptionMode(
                UnhandledExceptionMode.CatchException);

            Application.ThreadException += (_, e) =>
            {
                MostrarErroFatal("Erro inesperado na interface", e.Exception);
            };

            // Covers exceptions from non-UI threads. The process still terminates after this
            // handler returns, and exception objects that are not Exception are ignored.
            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            {
                if (e.ExceptionObject is Exception ex)
                {
                    MostrarErroFatal("Erro fatal ao iniciar o PDV", ex);
                }
            };
        }

        internal static void MostrarSplash(string mensagem = "Iniciando PDV, aguarde...")
        {
            ExecutarNaUiWpf(() =>
            {
                if (_splash != null)
                {
                    // A splash is already open, so it is reused and only its text changes.
                    _splash.Atualizar(mensagem);
                    BombeiarMensagens();
                    return;
                }

                _splash = new SplashWindow();
                _splash.Atualizar(mensagem);
                _splash.Loaded += (_, _) => MarcarJanelaInicialExibida();
                _splash.Show();
                // The flag is set right after Show returns, and again when Loaded fires.
                MarcarJanelaInicialExibida();
                BombeiarMensagens();
            });
        }

        internal static void MostrarSplashSincronizacao()
        {
            ExecutarNaUiWpf(() =>
            {
                if (_splash != null)
                {
                    // An open splash is switched to synchronisation mode in place. Unlike
                    // MostrarSplash, this path never sets JanelaInicialExibida.
                    _splash.ConfigurarModoSincronizacao();
                    BombeiarMensagens();
                    return;
                }

                _splash = new SplashWindow();
                _splash.ConfigurarModoSincronizacao();
                _splash.Show();
                BombeiarMensagens();
            });
        }

        internal static void AtualizarSplash(string mensagem, string detalhe = null)
        {
            // The check before dispatching avoids marshalling to the UI thread when there is
            // nothing to update.
            if (_splash == null)
            {
                return;
            }

            try
            {
                ExecutarNaUiWpf(() =>
                {
                    // IsLoaded skips the update when the window is not yet loaded or already
                    // closed, but messages are still pumped.
                    if (_splash != null && _splash.IsLoaded)
                    {
                        _splash.Atualizar(mensagem, detalhe);
                    }

                    BombeiarMensagens();
                });
            }
            catch
            {
            }
        }

        internal static void AtualizarSplashDetalhe(string detalhe, bool erro = false)
        {
            if (_splash == null)
            {
                return;
            }

            try
            {
                ExecutarNaUiWpf(() =>
                {
                    if (_splash != null && _splash.IsLoaded)
                    {
                        _splash.AtualizarDetalhe(detalhe, erro);
                    }

                    BombeiarMensagens();
                });
            }
            catch
            {
            }
        }

        internal static void FecharSplash()
        {
            if (_splash == null)
            {
                return;
            }

            try
            {
                ExecutarNaUiWpf(() =>
                {
                    if (_splash != null)
                    {
                        // Close runs on the dispatcher thread.
                        _splash.Close();
                        _splash = null;
                    }
                });
            }
            catch
            {
            }
            finally
            {
                // The reference is cleared even if Close or the dispatch threw, so a later
                // MostrarSplash creates a new window.
                _splash = null;
            }
        }

        internal static void MarcarJanelaInicialExibida()
        {
            JanelaInicialExibida = true;
        }

        private static void ExecutarNaUiWpf(Action acao)
        {
            AppNavigationHelper.GarantirAplicacaoWpf();

            var dispatcher = System.Windows.Application.Current.Dispatcher;
            // On the dispatcher thread the action runs inline. Otherwise Invoke blocks the caller
            // until the action has finished on that thread, and any exception from the action
            // propagates back to the caller.
            if (dispatcher.CheckAccess())
            {
                acao();
                return;
            }

            dispatcher.Invoke(acao);
        }

        /// <summary>
        /// Aguarda conclusão de Task mantendo a UI do splash viva.
        /// </summary>
        internal static void AguardarTaskComSplash(System.Threading.Tasks.Task task)
        {
            // Polls every 30 ms and pumps both WinForms and WPF messages in between, so the
            // calling thread stays responsive while the task runs elsewhere.
            while (!task.IsCompleted)
            {
                BombeiarMensagens();
                System.Threading.Thread.Sleep(30);
            }

            // Rethrows the task's own exception rather than an AggregateException.
            task.GetAwaiter().GetResult();
        }

        private static void BombeiarMensagens()
        {
            // Pumps pending WinForms messages first.
            Application.DoEvents();

            try
            {
                var dispatcher = System.Windows.Application.Current?.Dispatcher;
                if (dispatcher == null || dispatcher.HasShutdownStarted)
                {
                    return;
                }

                // An empty Background-priority invoke returns only after the dispatcher has
                // handled higher-priority work such as layout, rendering and input, so it forces a
                // WPF repaint.
                dispatcher.Invoke(
                    System.Windows.Threading.DispatcherPriority.Background,
                    new Action(() => { }));
            }
            catch
            {
            }
        }

        internal static bool VerificarRuntimeDesktop9x86(
            out string versaoEncontrada,
            out string instrucaoInstalacao)
        {
            versaoEncontrada = ObterVersaoRuntimeDesktop9x86();
            instrucaoInstalacao =
                "Instale o .NET Desktop Runtime 9.0 (32 bits / x86):\n\n" +
                "https://builds.dotnet.microsoft.com/dotnet/WindowsDesktop/9.0.19/windowsdesktop-runtime-9.0.19-win-x86.exe\n\n" +
                "Após instalar, reinicie o computador e tente abrir o PDV novamente.";

            // True when at least one major-9 x86 version was found in the registry. The install
            // text is filled in either case.
            return !string.IsNullOrEmpty(versaoEncontrada);
        }

        private static string ObterVersaoRuntimeDesktop9x86()
        {
            // Looks under both the native path and the WOW6432Node path. Values from both keys are
            // compared together.
            string[] chavesRegistro =
            {
                @"SOFTWARE\dotnet\Setup\InstalledVersions\x86\sharedfx\Microsoft.WindowsDesktop.App",
                @"SOFTWARE\WOW6432Node\dotnet\Setup\InstalledVersions\x86\sharedfx\Microsoft.WindowsDesktop.App"
            };

            Version maiorVersao = null;

            foreach (var chave in chavesRegistro)
            {
                // The key is disposed at the end of each iteration. A key that is missing is
                // skipped.
                using var registro = Registry.LocalMachine.OpenSubKey(chave);
                if (registro == null)
                {
                    continue;
                }

                foreach (var nomeVersao in registro.GetValueNames())
                {
                    // Value names that are not versions are skipped. Only major 9 counts, and the
                    // highest one wins. For example, 9.0.3 and 9.0.11 give 9.0.11.
                    if (Version.TryParse(nomeVersao, out var versao) &&
                        versao.Major == 9)
                    {
                        if (maiorVersao == null || versao > maiorVersao)
                        {
                            maiorVersao = versao;
                        }
                    }
                }
            }

            // Null when no major-9 version exists, which makes VerificarRuntimeDesktop9x86 return
            // false.
            return maiorVersao?.ToString();
        }

        internal static void MostrarErroFatal(string titulo, Exception ex)
        {
            try
            {
                // Logging is wrapped in a try so that a failure here does not stop the message
                // box.
                Logger.Error(titulo, ex, "Startup");
            }
            catch
            {
            }

            var caminhoLog =
                PDV.Core.Shared.Constants.ApplicationConstants.GetCaminhoPastaLogs();

            // The innermost exception's message is shown, because wrapper exceptions often carry
            // only a generic text.
            var mensagem = ex.GetBaseException().Message;

            try
            {
                MessageBox.Show(
                    mensagem + "\n\nConsulte os logs em:\n" + caminhoLog,
                    titulo,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            catch
            {
            }
        }
    }
}
