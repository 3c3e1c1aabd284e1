/*
 * Manages the Windows service that hosts the waiter server. It reports the service state, starts,
 * stops and restarts it, and installs or removes it by running the server executable elevated. It
 * also edits the bill printer in the server's config.json, all under one fixed folder. Start and
 * stop go through ControlarServico, which, after an access-denied error, asks once for elevation
 * to rewrite the service security descriptor with sc sdset and then retries. Failures come back as
 * (ok, mensagem) tuples; DefinirImpressoraConta and AbrirPastaLogs throw instead.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PDV.Desktop.Wpf;

internal static class GarcomServicoHelper
{
    public const string ServiceName = "TaltezaGarcomServer";
    public const string DisplayName = "Talteza PDV - App Garçom";

    /// <summary>Permite iniciar, parar e consultar sem Administrador depois da instalação.</summary>
    private const string SddlServico =
        "D:(A;;CCLCSWRPWPDTLOCRRC;;;SY)" +
        "(A;;CCDCLCSWRPWPDTLOCRSDRCWDWO;;;BA)" +
        "(A;;CCLCSWRPWPDTLOCRRC;;;IU)" +
        "(A;;CCLCSWLOCRRC;;;SU)";

    /// <summary>
    /// All three paths are absolute and fixed; they do not depend on where the PDV itself runs.
    /// </summary>
    public static string CaminhoExecutavel => Path.Combine("C:\\TaltezaPDV", "Garcom", "GarcomServer.exe");
    public static string PastaLogs => Path.Combine("C:\\TaltezaPDV", "Garcom", "Logs");
    public static string CaminhoConfig => Path.Combine("C:\\TaltezaPDV", "Garcom", "config.json");

    public static bool ExecutavelExiste() => File.Exists(CaminhoExecutavel);

    /// <summary>Impressora da conta. Vazio quando não configurada.</summary>
    public static string ObterImpressoraConta()
    {
        try
        {
            // A missing file, unreadable JSON or any read error all give "", which callers cannot
            // tell apart from a printer that was never set.
            if (!File.Exists(CaminhoConfig)) return "";
            var obj = JObject.Parse(File.ReadAllText(CaminhoConfig));
            return obj["ImpressoraConta"]?.ToString() ?? "";
        }
        catch { return ""; }
    }

    public static void DefinirImpressoraConta(string impressora)
    {
        // Other keys in an existing file are kept. If that file holds invalid JSON, Parse throws
        // and the exception reaches the caller.
        var obj = File.Exists(CaminhoConfig)
            ? JObject.Parse(File.ReadAllText(CaminhoConfig))
            : new JObject();
        obj["ImpressoraConta"] = impressora?.Trim() ?? "";

        Directory.CreateDirectory(Path.GetDirectoryName(CaminhoConfig)!);
        // The JSON is written to a temporary file and then moved over config.json with overwrite,
        // so a failure mid-write does not leave a truncated config behind.
        string tmp = CaminhoConfig + ".tmp";
        File.WriteAllText(tmp, obj.ToString(Formatting.Indented));
        File.Move(tmp, CaminhoConfig, overwrite: true);
    }

    public static GarcomServicoEstado ObterEstado()
    {
        // Existence is checked first, so a missing service reports NaoInstalado and not
        // Desconhecido.
        if (!ServicoExiste())
            return GarcomServicoEstado.NaoInstalado;

        try
        {
            using var sc = new ServiceController(ServiceName);
            // Paused and continue-pending states fall into Desconhecido.
            return sc.Status switch
            {
                ServiceControllerStatus.Running => GarcomServicoEstado.EmExecucao,
                ServiceControllerStatus.Stopped => GarcomServicoEstado.Parado,
                ServiceControllerStatus.StartPending => GarcomServicoEstado.Iniciando,
                ServiceControllerStatus.StopPending => GarcomServicoEstado.Parando,
                _ => GarcomServicoEstado.Desconhecido
            };
        }
        catch
        {
            return GarcomServicoEstado.Desconhecido;
        }
    }

    public static string ObterEstadoTexto(GarcomServicoEstado estado) => estado switch
    {
        GarcomServicoEstado.NaoInstalado => "Não instalado",
        GarcomServicoEstado.Parado => "Parado",
        GarcomServicoEstado.EmExecucao => "Em execução",
        GarcomServicoEstado.Iniciando => "Iniciando…",
        GarcomServicoEstado.Parando => "Parando…",
        _ => "Desconhecido"
    };

    public static (bool ok, string mensagem) Iniciar()
    {
        return ControlarServico(sc =>
        {
            if (sc.Status == ServiceControllerStatus.Running)
                return "Serviço já está em execução.";

            sc.Start();
            // If the service is not running after 45 seconds, WaitForStatus throws a timeout
            // exception, which the general catch in ControlarServico turns into (false, message).
            sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(45));
            return "Serviço iniciado.";
        });
    }

    public static (bool ok, string mensagem) Parar()
    {
        return ControlarServico(sc =>
        {
            if (sc.Status == ServiceControllerStatus.Stopped)
                return "Serviço já está parado.";

            sc.Stop();
            sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(45));
            return "Serviço parado.";
        });
    }

    private static (bool ok, string mensagem) ControlarServico(Func<ServiceController, string> acao)
    {
        // At most two attempts are made. The second happens only after an access denial on the
        // first attempt followed by a successful LiberarControleParaUsuario. A denial on the
        // second attempt no longer matches the filter and returns its message through the general
        // catch.
        for (int tentativa = 1; tentativa <= 2; tentativa++)
        {
            try
            {
                using var sc = new ServiceController(ServiceName);
                return (true, acao(sc));
            }
            catch (InvalidOperationException ex) when (tentativa == 1 && AcessoNegado(ex))
            {
                if (!LiberarControleParaUsuario())
                    return (false, "Sem permissão para controlar o serviço do App Garçom. " +
                        "Abra o PDV como Administrador uma vez ou reinstale o serviço em Apps > Serviço Garçom.");
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }

        return (false, "Não foi possível controlar o serviço do App Garçom.");
    }

    private static bool AcessoNegado(Exception ex)
    {
        // ServiceController wraps the Win32 error in an InvalidOperationException; native code 5
        // in that inner exception is taken as access denied.
        return ex.InnerException is System.ComponentModel.Win32Exception w && w.NativeErrorCode == 5;
    }

    private static bool LiberarControleParaUsuario()
    {
        try
        {
            // The runas verb with UseShellExecute makes Windows show the elevation prompt before
            // running sc.exe.
            var psi = new ProcessStartInfo
            {
                FileName = "sc.exe",
                Arguments = $"sdset {ServiceName} {SddlServico}",
                Verb = "runas",
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            using var p = Process.Start(psi);
            // Success requires the process to exit within 60 seconds with code 0; a timeout or any
            // other exit code returns false.
            if (p != null && p.WaitForExit(60_000) && p.ExitCode == 0)
            {
                Logger.Info("Controle do serviço TaltezaGarcomServer liberado para o usuário do Windows.", "GarcomServicoHelper");
                return true;
            }

            Logger.Error("Não foi possível liberar o controle do serviço TaltezaGarcomServer (sc sdset).", "GarcomServicoHelper");
            return false;
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            Logger.Error("Liberação do serviço TaltezaGarcomServer cancelada (Administrador negado).", "GarcomServicoHelper");
            return false;
        }
        catch (Exception ex)
        {
            Logger.Error("Falha ao liberar o controle do serviço TaltezaGarcomServer", ex, "GarcomServicoHelper");
            return false;
        }
    }

    public static (bool ok, string mensagem) Reiniciar()
    {
        // A service that is already stopped makes Parar return ok, so it is simply started. If
        // stopping fails, that result is returned and no start is tried.
        var parar = Parar();
        if (!parar.ok) return parar;
        return Iniciar();
    }

    public static (bool ok, string mensagem) Instalar()
    {
        // The executable is checked before any elevation prompt, so a missing build fails without
        // asking for Administrator.
        if (!ExecutavelExiste())
        {
            return (false,
                $"GarcomServer não encontrado em:\n{CaminhoExecutavel}\n\n" +
                "Compile e publique o projeto PDV.Garcom.");
        }

        return ExecutarElevado("--install-service",
            "Será solicitada permissão de Administrador para instalar o serviço.");
    }

    public static (bool ok, string mensagem) Desinstalar()
    {
        // Removing a service that does not exist counts as success.
        if (!ServicoExiste())
            return (true, "Serviço não está instalado.");

        return ExecutarElevado("--uninstall-service",
            "Será solicitada permissão de Administrador para remover o serviço.");
    }

    public static void AbrirPastaLogs()
    {
        try
        {
            Directory.CreateDirectory(PastaLogs);
            Process.Start(new ProcessStartInfo
            {
                FileName = PastaLogs,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                "Não foi possível abrir a pasta de logs: " + ex.Message, ex);
        }
    }

    private static bool ServicoExiste()
    {
        try
        {
            using var sc = new ServiceController(ServiceName);
            // Creating the controller does not query the service; reading Status does. The
            // InvalidOperationException it throws is treated as "not installed".
            _ = sc.Status;
            return true;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    private static (bool ok, string mensagem) ExecutarElevado(string argumentos, string aviso)
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = CaminhoExecutavel,
                Arguments = argumentos,
                Verb = "runas",
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(CaminhoExecutavel) ?? "C:\\TaltezaPDV"
            };

            // Returns ok with the notice as soon as the elevated process is launched; it does not
            // wait for the process to finish or check its exit code.
            Process.Start(psi);
            return (true, aviso);
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            return (false, "Operação cancelada (permissão de Administrador negada).");
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }
}
