/*
 * Runs a credit-card payment through SuperTefService against a local ServidorSuperTef. Settings
 * are supplied through AppSettingsDeTeste: base URL, token, client key and POS id. The test then
 * asks the server directly for the payment by NsuLocal, and checks that the brand, authorization
 * code and NSU in the returned result match the approved payment.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PDV.Core.Infrastructure.External.Integrations.Tef;
using PDV.Stubs.SuperTef;
using Xunit;

namespace PDV.Tests;

public class SuperTefTests
{
    [Fact]
    public async Task PagamentoNoCreditoAprovadoPeloSuperTef()
    {
        // The server accepts the same token that the settings hand to SuperTefService and that the
        // direct HttpClient call sends.
        using var superTef = new ServidorSuperTef("token-tef");
        var porta = Configuracao.PortaLivre();
        superTef.Iniciar(porta);
        using var appsettings = new AppSettingsDeTeste(JsonConvert.SerializeObject(new
        {
            Tef = new { Provider = "SuperTef", SuperTef = new { BaseUrl = $"http://127.0.0.1:{porta}/api", Token = "token-tef", ClienteChave = "loja-1", PosId = 7 } }
        }));

        // Tef:Provider = SuperTef: Program.ConfigureServices registra new SuperTefService().
        var retorno = await new SuperTefService().IniciarTransacaoAsync(25.9m, "Cartão de Crédito", "VENDA-1");

        Assert.True(retorno.Sucesso, retorno.Mensagem);
        Assert.Equal(0, retorno.CodigoRetorno);
        // Bandeira, autorização e NSU guardados são os do pagamento aprovado que o SuperTEF responde pelo id.
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Authorization = new("Bearer", "token-tef");
        // NsuLocal is the unique id the server uses to find the payment.
        var aprovado = JObject.Parse(await http.GetStringAsync($"http://127.0.0.1:{porta}/api/pagamentos/by-uniqueid/{retorno.NsuLocal}"))["payment_data"]!;
        Assert.Equal(((string?)aprovado["brand"], (string?)aprovado["authorization_code"], (string?)aprovado["nsu"]),
            (retorno.Bandeira, retorno.CodigoAutorizacao, retorno.NsuHost));
        // DadosAdicionais holds the raw JSON. Its payment_order should have transaction type "2"
        // for this credit payment, the amount 25.9 and POS id 7 from the settings.
        var pedido = JObject.Parse(retorno.DadosAdicionais)["payment_order"]!;
        Assert.Equal("2", (string?)pedido["transaction_type"]);
        Assert.Equal(25.9m, (decimal)pedido["amount"]!);
        Assert.Equal(7, (int)pedido["pos_id"]!);
    }
}
