/*
 * Starts the waiter server. Service-management arguments are handled first; otherwise a generic
 * host runs GarcomWorkerService, either as a Windows service or in a console.
 */
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace PDV.Garcom;

internal static class Program
{
    private static async Task Main(string[] args)
    {
        // Makes code-page encodings available in addition to the Unicode ones .NET includes by
        // default.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        Console.OutputEncoding = Encoding.UTF8;

        // A non-negative result ends the process with that exit code, while a negative one
        // continues to start the server.
        var svcExit = GarcomServiceInstaller.Executar(args);
        if (svcExit >= 0)
            Environment.Exit(svcExit);

        // Service mode is chosen by the --service flag or by running without an interactive
        // session.
        var runAsService = args.Any(a => a.Equals("--service", StringComparison.OrdinalIgnoreCase))
            || !Environment.UserInteractive;
        if (!runAsService)
            Console.WriteLine("=== APP Garçom — servidor local ===");

        var config = GarcomConfig.Carregar(args);

        var builder = Host.CreateApplicationBuilder(args);
        // Default log providers are removed, and console logging is added only in an interactive
        // session.
        builder.Logging.ClearProviders();
        if (Environment.UserInteractive)
            builder.Logging.AddConsole();

        if (runAsService)
        {
            builder.Services.AddWindowsService(options =>
            {
                options.ServiceName = "TaltezaGarcomServer";
            });
        }

        builder.Services.AddSingleton(config);
        builder.Services.AddHostedService<GarcomWorkerService>();

        await builder.Build().RunAsync();
    }
}
