using System.Diagnostics;

namespace PDV.Garcom;

/// <summary>
/// Comandos de instalação do serviço do Windows, chamados elevados pelo PDV:
/// --install-service cria o serviço (início automático, rodando com --service), libera a URL
/// (URL ACL) e a porta no firewall, e inicia o serviço; --uninstall-service desfaz tudo.
/// </summary>
internal static class GarcomServiceInstaller
{
    private const string NomeServico = "TaltezaGarcomServer";
    private const string NomeExibicao = "App Garçom - servidor local";

    /// <summary>Código de saída do comando executado, ou -1 quando nenhum comando de serviço foi pedido.</summary>
    public static int Executar(string[] args)
    {
        var instalar = args.Contains("--install-service", StringComparer.OrdinalIgnoreCase);
        if (!instalar && !args.Contains("--uninstall-service", StringComparer.OrdinalIgnoreCase))
            return -1;

        if (!OperatingSystem.IsWindows())
        {
            Console.Error.WriteLine("Instalação do serviço só existe no Windows. Aqui, rode o servidor direto (dotnet run).");
            return 1;
        }

        var porta = GarcomConfig.Carregar(args).Port;
        var url = $"http://+:{porta}/";
        var regra = $"App Garçom {porta}";

        if (instalar)
        {
            var exe = Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "GarcomServer.exe");
            var erro = Rodar("sc.exe", $"create {NomeServico} binPath= \"\\\"{exe}\\\" --service\" start= auto DisplayName= \"{NomeExibicao}\"");
            if (erro != 0) return erro;
            // Todos (WD) podem escutar na URL; o firewall libera a porta para os celulares da rede.
            Rodar("netsh", $"http add urlacl url={url} sddl=D:(A;;GX;;;WD)");
            Rodar("netsh", $"advfirewall firewall add rule name=\"{regra}\" dir=in action=allow protocol=TCP localport={porta}");
            return Rodar("sc.exe", $"start {NomeServico}");
        }

        Rodar("sc.exe", $"stop {NomeServico}");
        Rodar("netsh", $"http delete urlacl url={url}");
        Rodar("netsh", $"advfirewall firewall delete rule name=\"{regra}\"");
        return Rodar("sc.exe", $"delete {NomeServico}");
    }

    private static int Rodar(string programa, string argumentos)
    {
        using var p = Process.Start(new ProcessStartInfo(programa, argumentos) { UseShellExecute = false, CreateNoWindow = true })!;
        p.WaitForExit();
        GarcomLog.Info($"{programa} {argumentos} → código {p.ExitCode}");
        return p.ExitCode;
    }
}
