using Microsoft.Extensions.Hosting;

namespace PDV.Garcom;

/// <summary>
/// Serviço hospedado que roda o servidor HTTP do garçom no banco do PDV até o host parar (Ctrl+C,
/// SIGTERM ou parada do serviço do Windows).
/// </summary>
internal sealed class GarcomWorkerService : BackgroundService
{
    private readonly GarcomConfig _config;
    private readonly IHostApplicationLifetime _lifetime;

    public GarcomWorkerService(GarcomConfig config, IHostApplicationLifetime lifetime)
    {
        _config = config;
        _lifetime = lifetime;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            var banco = _config.ResolverCaminhoBanco();
            GarcomLog.Info("Banco de dados: " + banco);
            var servidor = new GarcomHttpServer(_config, banco);
            await servidor.RunAsync(stoppingToken);
        }
        catch (Exception ex)
        {
            // Banco sem o esquema do PDV ou porta ocupada: registra e encerra com código 1.
            GarcomLog.Error("Servidor do garçom parou", ex);
            Environment.ExitCode = 1;
            _lifetime.StopApplication();
        }
    }
}
