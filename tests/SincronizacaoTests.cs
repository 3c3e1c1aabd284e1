/*
 * Drives ApiClient, the local database and CaixaService against the Nuvem backend created in each
 * test, then asserts on both the local rows and the collections the server received. Each test
 * gets its own temporary database and server, disposed at the end. In the first test data flows
 * only from the server into the database; the next two push local data to the server. The last
 * test supplies the base URL and token through AppSettingsDeTeste instead of constructor
 * arguments, since ApiClient is built with none.
 */
using System.Text.Json.Nodes;
using PDV.Core.Application.DTOs.Enquetes;
using PDV.Core.Application.Services;
using PDV.Core.Domain.Entities;
using PDV.Desktop.Wpf;
using Xunit;

namespace PDV.Tests;

/// <summary>
/// Primeiro acesso (Program.ExecutarSincronizacaoPrimeiroAcesso) e a sincronização periódica
/// (Sincronizacao.SincronizarTudoAsync, como o painel a roda), contra a retaguarda substituta.
/// </summary>
public class SincronizacaoTests
{
    [Fact]
    public async Task PrimeiroAcessoGravaOsCadastrosDaRetaguarda()
    {
        using var banco = new BancoTemporario();
        using var nuvem = new Nuvem();
        var db = banco.Db;
        var api = new ApiClient();

        // Each download result is null-forgiven and saved straight away, so a missing response
        // shows up as a failure inside the matching Salvar call. The lambda discards the progress
        // reports from SalvarProdutosAsync.
        db.SalvarCidades((await api.GetCidadesAsync())!);
        await db.SalvarProdutosAsync((await api.BuscarProdutosAsync())!, (_, _) => { });
        db.SalvarClientes((await api.BuscarClientesAsync())!);
        db.SalvarEmitente((await api.GetEmitenteAsync())!);
        db.SalvarTiposPagamento((await api.GetTiposPagamentoAsync())!);
        db.SalvarConfigGeral((await api.GetConfigGeralAsync(null))!);
        // The company id is read back from the local data saved above and only then used to fetch
        // and store the price lists, so it has to come after those saves.
        var empresa = db.ObterEmpresaIdLocal();
        db.SalvarListasPreco(empresa, (await api.BuscarListasPrecoAsync(empresa))!);

        Assert.Equal(1, empresa);
        Assert.Equal("6.00", db.BuscarProdutoPorId(2).ValorUnitario);
        Assert.Equal(4, db.BuscarProdutos("").Count);
        Assert.Equal("Maria da Silva", Assert.Single(db.ObterClientes()).RazaoSocial);
        Assert.Contains(db.GetTiposPagamento(), t => t.Id == 17 && t.Nome == "PIX");
        // The list price comes back as a string with a dot separator, so it is parsed with the
        // invariant culture. It should be 5.40, while the product's own price on the line above is
        // 6.00.
        Assert.Equal(5.40m, decimal.Parse(db.ObterValorUnitarioLista(1, 2)!, System.Globalization.CultureInfo.InvariantCulture));
    }

    [Fact]
    public void AberturaEFechamentoDoCaixaChegamNaRetaguarda()
    {
        using var banco = new BancoTemporario(bancoDoPrograma: true);
        using var nuvem = new Nuvem();
        var caixaService = new CaixaService(banco.Db, nuvem.Config);

        Assert.True(caixaService.AbrirCaixa(1, 150m, "troco"));
        var remoto = (JsonObject)Assert.Single(nuvem.Servidor.Colecao("caixas"))!;
        Assert.Equal("150.00", (string?)remoto["valor_abertura"]);
        // O caixa local passa a ter o id da retaguarda.
        Assert.Equal((int)remoto["id"]!, caixaService.BuscarCaixaAberto(1)!.Id);

        Assert.True(caixaService.FecharCaixa(1, 1, 180.5m, 150m, 0m, 30.5m));
        // There is still exactly one remote record, so closing the register updated the record
        // created at opening instead of adding a second one.
        remoto = (JsonObject)Assert.Single(nuvem.Servidor.Colecao("caixas"))!;
        Assert.Equal(0, (int)remoto["status"]!);
        Assert.Equal("180.50", (string?)remoto["valor_fechamento"]);
        // Closing and other amounts go out as strings with two decimals, so 180.5 arrives as
        // "180.50".
        Assert.Equal("30.50", (string?)remoto["valor_outros"]);
    }

    [Fact]
    public async Task SincronizacaoEnviaEMarcaOsPendentes()
    {
        using var banco = new BancoTemporario(bancoDoPrograma: true);
        using var nuvem = new Nuvem();
        var db = banco.Db;
        var api = new ApiClient();
        // Cidades do primeiro acesso; venda de meio quilo, cliente cadastrado offline, resposta de
        // enquete; a abertura do caixa deixa um evento de auditoria.
        db.SalvarCidades((await api.GetCidadesAsync())!);
        var caixaService = new CaixaService(db, nuvem.Config);
        caixaService.AbrirCaixa(1, 100m);
        var caixa = caixaService.BuscarCaixaAberto(1)!;
        var cupom = new Cupom { NumeroCupom = "000001", Subtotal = 9.25m, Total = 9.25m, CaixaId = caixa.Id, UsuarioId = 1 };
        cupom.Itens.Add(new CupomItem { ProdutoId = 1, Descricao = "X-Burguer", Quantidade = 0.5m, ValorUnitario = 18.5m, Subtotal = 9.25m });
        cupom.Pagamentos.Add(new CupomPagamento { TipoPagamentoId = "01", ValorTotal = 9.25m, ValorPago = 9.25m });
        db.SalvarCupom(cupom);
        var cliente = new Cliente { RazaoSocial = "João Offline", CpfCnpj = "39053344705", CidadeId = 1, Cep = "01001000", Rua = "Rua Direita", Numero = "1", Bairro = "Sé", Status = 1 };
        // The offline client is saved with a temporary id from ProximoIdClienteTemp. The assertion
        // after the sync checks that this id is replaced by the id the server assigned.
        cliente.Id = db.ProximoIdClienteTemp();
        db.InserirCliente(cliente, "N");
        db.SalvarRespostaEnquete(new EnqueteRespostaLocal { EnqueteId = 1, UsuarioId = 1, Itens = { new EnqueteRespostaItemDto { PerguntaId = 1, Nota = 5 } } });

        // One call sends coupons, clients, audit events and survey answers. The assertions below
        // check both that each item reached its server collection and that it is no longer pending
        // locally.
        await Sincronizacao.SincronizarTudoAsync(api, db, null, caixaService);

        Assert.Empty(db.BuscarCupomNaoEnviados());
        var venda = Assert.Single(nuvem.Servidor.Colecao("vendas"))!;
        // The half-kilo quantity must reach the server as the decimal 0.5, not rounded to a whole
        // unit.
        Assert.Equal(0.5m, (decimal)venda["itens"]![0]!["quantidade"]!);

        Assert.Empty(db.ObterClientesPendentesEnvio());
        var remoto = nuvem.Servidor.Colecao("clientes").Single(c => (string?)c!["razao_social"] == "João Offline")!;
        Assert.Equal((int)remoto["id"]!, db.BuscarClientePorDocumento("39053344705", null)!.Id);

        Assert.Equal(0, db.ContarAuditoriaPendente());
        Assert.Contains(nuvem.Servidor.Colecao("auditoria"), e => (string?)e!["tipo"] == "abertura_caixa");
        Assert.Equal(0, db.ContarRespostasEnquetePendentes());
        Assert.Single(nuvem.Servidor.Colecao("respostas_enquete"));
    }

    [Fact]
    public async Task SincronizarDoZeroFalhaQuandoOsProdutosNaoSaoBaixados()
    {
        using var banco = new BancoTemporario();
        using var nuvem = new Nuvem();
        // A retaguarda responde, mas recusa o token: a base é limpa e nada é baixado.
        using var appsettings = new AppSettingsDeTeste(Newtonsoft.Json.JsonConvert.SerializeObject(
            new { API = new { Ambiente = "Personalizado", BaseUrl = nuvem.Url, Token = "token-revogado" } }));

        // The tuple's second element is ignored. Only the success flag matters here, and it has to
        // be false when the server refuses the token.
        var (sucesso, _) = await Sincronizacao.SincronizarDoZeroAsync(new ApiClient(), banco.Db);

        Assert.False(sucesso);
    }
}
