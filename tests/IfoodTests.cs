using Microsoft.Extensions.Configuration;
using PDV.Core.Application.Services;
using PDV.Core.Infrastructure.Configuration;
using PDV.Stubs.Ifood;
using Xunit;

namespace PDV.Tests;

public class IfoodTests
{
    [Fact]
    public async Task TokenEPollingTrazemOPedidoIfoodParaODeliveryUmaVezSo()
    {
        using var banco = new BancoTemporario(bancoDoPrograma: true);
        using var appsettings = new AppSettingsDeTeste("{}");
        using var ifood = ServidorIfood.DeArquivo(Path.Combine(AppContext.BaseDirectory, "ifood.exemplo.json"));
        var porta = Configuracao.PortaLivre();
        ifood.Iniciar(porta);
        var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Ifood:BaseUrl"] = $"http://127.0.0.1:{porta}",
            ["Ifood:ClientId"] = "cliente-exemplo",
            ["Ifood:ClientSecret"] = "segredo-exemplo",
            ["Ifood:MerchantUuid"] = "6b1c2f0e-3a4d-4e5f-8a9b-0c1d2e3f4a5b",
        }).Build();

        // O token vai para o appsettings.json, de onde as telas do iFood o releem.
        var auth = new IfoodAuthService(config);
        var token = await auth.ObterTokenAsync();
        Assert.Equal(token.AccessToken, (string?)AppSettingsManager.Carregar()["Ifood"]?["AccessToken"]);
        // O mesmo serviço reaproveita o token ainda válido, sem pedir outro.
        Assert.Equal(token.AccessToken, (await auth.ObterTokenAsync()).AccessToken);

        // Como o painel de delivery faz o polling: status da loja e depois a importação, duas vezes.
        var operacional = new IfoodOperationalService(config);
        Assert.Equal("OPEN", (await operacional.ConsultarStatusLojaAsync()).Status);
        Assert.Equal(1, await operacional.ImportarEventosPendentesParaFluxoDeliveryAsync(null));
        Assert.Equal(1, await operacional.ImportarEventosPendentesParaFluxoDeliveryAsync(null));

        var pedido = Assert.Single(banco.Db.ListarPedidosDeliveryLocal());
        Assert.Equal("Cliente iFood", pedido.ClienteNome);
        Assert.Equal(4321, pedido.NumeroSequencial);
        Assert.Equal(41.5m, pedido.ValorTotal);
        Assert.Equal(36.5m, Assert.Single(banco.Db.ListarItensPedidoDeliveryLocal(pedido.Id)).SubTotal);

        // Sem o iFood no ar, a consulta falha e a loja não aparece como aberta.
        ifood.Dispose();
        Assert.False((await new IfoodOperationalService(config).ConsultarStatusLojaAsync()).EstaAberta);
    }
}
