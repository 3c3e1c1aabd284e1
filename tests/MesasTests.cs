/*
 * Exercises the comanda (tab) flow against a temporary database, sometimes with a local HTTP
 * retaguarda server on a free port. One path runs from opening a tab in the Mesas screen, through
 * the queue that pushes changes to the server, to the PDV, which looks a tab up by number,
 * validates it, turns it into sale items and closes it. Another path runs from the waiter app
 * closing a table to the caixa turning that closing into a sale. The tests write to static Sessao
 * fields (BaseURL, WebEmpId, Token, UsuarioID), so that state is shared by every test in the
 * process.
 */
using System.Text.Json.Nodes;
using PDV.Core.Application.Services;
using PDV.Core.Domain.Entities;
using PDV.Core.Infrastructure.External.Fiscal;
using PDV.Desktop.Wpf;
using PDV.Stubs.Retaguarda;
using Xunit;

namespace PDV.Tests;

/// <summary>Comandas: abertas na tela Mesas, lidas na venda do PDV e encerradas na retaguarda.</summary>
public class MesasTests
{
    [Fact]
    public async Task ComandaLidaNoPdvViraItensDeVendaEEncerraNaRetaguarda()
    {
        using var banco = new BancoTemporario();
        // The server starts with an empty comandas collection, so the single-element assertion
        // later counts only the tab this test sends. Sessao is then pointed at it for the API
        // service and the background closing.
        var porta = Configuracao.PortaLivre();
        using var retaguarda = new ServidorRetaguarda(new JsonObject { ["comandas"] = new JsonArray() });
        retaguarda.Iniciar(porta);
        Sessao.BaseURL = $"http://127.0.0.1:{porta}";
        Sessao.WebEmpId = 1;
        Sessao.Token = "token-de-teste";
        var db = banco.Db;

        // Cartão 7 aberto na tela Mesas (offline primeiro) e enviado pela fila à retaguarda.
        var aberta = db.AbrirComandaLocal(7, null, "João", null, 10m, true).Nova!;
        // The item gets its id from ProximoTempItemId. The total is set by hand to 2 × 20 = 40,
        // the same value as the item's SubTotal.
        aberta.Itens.Add(new ComandaItem { Id = db.ProximoTempItemId(), ComandaId = aberta.Id, ProdutoId = 1, ProdutoNome = "X-Burguer", Quantidade = 2, ValorUnitario = 20m, SubTotal = 40m });
        aberta.Total = 40m;
        db.SalvarComanda(aberta);
        // Passing the tab id runs the queue for this tab. The returned error text is used as the
        // assertion message, so a failed send shows its reason.
        var (enviou, erro) = await new MesaApiService(Sessao.BaseURL, Sessao.WebEmpId, Sessao.Token).ProcessarFilaMesasAsync(db, aberta.Id);
        Assert.True(enviou, erro);
        Assert.Equal("7", Assert.Single(retaguarda.Colecao("comandas"))!["numero"]!.ToString());

        // O caixa lê o cartão na venda: o número casa em qualquer forma digitada.
        var comanda = ComandaPdvServico.BuscarAbertaPorNumero(db, "nº 007");
        Assert.NotNull(comanda);
        // After the queue run, the tab found by number carries a positive id.
        Assert.True(comanda.Id > 0);
        Assert.Null(ComandaPdvServico.ValidarParaVenda(comanda, jaNaVenda: false));
        // The same tab is rejected once the sale already holds it: validation returns a message
        // instead of null.
        Assert.Contains("já está nesta venda", ComandaPdvServico.ValidarParaVenda(comanda, jaNaVenda: true));
        // The one tab item becomes one sale item, and its subtotal of 2 × 20 = 40 carries over.
        var itens = ComandaPdvServico.MontarItensVenda(db, comanda);
        Assert.Equal(40m, Assert.Single(itens).Subtotal);

        // Venda registrada: a comanda sai do PDV e o fechamento chega à retaguarda em segundo plano.
        ComandaPdvServico.Encerrar(db, comanda.Id);
        Assert.Null(db.BuscarComandaPorId(comanda.Id));
        // The closing reaches the server in the background, so an immediate assertion would race
        // it. The loop polls up to 100 × 100 ms, about 10 seconds, and stops once the remote
        // situacao is "fechada" and no fechar-conta entry remains in the local queue.
        string? Situacao() => retaguarda.Colecao("comandas")[0]!["situacao"]!.ToString();
        for (var i = 0; i < 100 && (Situacao() != "fechada" || db.MesasFilaPedidosComFecharContaPendente().Count > 0); i++)
            await Task.Delay(100);
        Assert.Equal("fechada", Situacao());
        Assert.Empty(db.MesasFilaPedidosComFecharContaPendente());
    }

    [Fact]
    public void ComandaComPagamentoParcialNaoEntraNaVendaDoPdv()
    {
        using var banco = new BancoTemporario();
        var db = banco.Db;
        var aberta = db.AbrirComandaLocal(12, null, null, null, 10m, true).Nova!;
        aberta.Itens.Add(new ComandaItem { Id = db.ProximoTempItemId(), ComandaId = aberta.Id, ProdutoId = 1, ProdutoNome = "Chopp", Quantidade = 1, ValorUnitario = 12m, SubTotal = 12m });
        db.SalvarComanda(aberta);
        // Validation of a tab with no items needs no database, and it reports that the tab has no
        // items yet.
        Assert.Contains("ainda não tem itens", ComandaPdvServico.ValidarParaVenda(new Comanda { Comanda_Numero = "013" }, false));

        // A partial payment of 5 against a 12 tab is enough to block the sale.
        db.SalvarPagamentoParcial(new PagamentoParcial { ComandaId = aberta.Id, Valor = 5m, TipoPagamento = "01", TipoPagamentoNome = "Dinheiro" });

        // The plain text "12" finds the tab opened as card 12.
        var comanda = ComandaPdvServico.BuscarAbertaPorNumero(db, "12")!;
        Assert.Contains("pagamento parcial", ComandaPdvServico.ValidarParaVenda(comanda, false));
    }

    [Fact]
    public async Task FechamentoDeMesaPeloAppGarcomViraVendaNoCaixa()
    {
        using var banco = new BancoTemporario();
        var db = banco.Db;
        // This user id matches the one passed to AbrirCaixa below.
        Sessao.UsuarioID = 5;
        var configuracao = Configuracao.Api();
        var caixa = new CaixaService(db, configuracao);
        var venda = new VendaService(db, new FiscalService(new FiscalManager(db), configuracao));
        db.SalvarMesas(new() { new Mesa { Id = 3, Nome = "Mesa 3", Status = 1 } });
        db.SalvarProdutos(new() { new Produto { Id = 1, Nome = "Picanha", ValorUnitario = "50.00" }, new Produto { Id = 2, Nome = "Refrigerante", ValorUnitario = "6.50" } });

        // Mesa aberta no PDV (taxa de 10%) e fechada pelo garçom no app, com troco.
        var comanda = db.AbrirComandaLocal(null, new Mesa { Id = 3, Nome = "Mesa 3" }, "Ana", null, 10m, true).Nova!;
        comanda.Itens.Add(new ComandaItem { Id = -1, ComandaId = comanda.Id, ProdutoId = 1, ProdutoNome = "Picanha", Quantidade = 1, ValorUnitario = 50m, SubTotal = 50m });
        comanda.Itens.Add(new ComandaItem { Id = -2, ComandaId = comanda.Id, ProdutoId = 2, ProdutoNome = "Refrigerante", Quantidade = 2, ValorUnitario = 6.5m, SubTotal = 13m });
        // The subtotal is 50 + 2 × 6.5 = 63, and the 10% service fee is 6.3.
        comanda.Total = 63m;
        comanda.Taxa = 6.3m;
        db.SalvarComanda(comanda);
        // The waiter app's database opens the same file as the PDV, so both work on the same
        // tables. GarantirTabelas has to run before FinalizarMesa uses its tables.
        var garcom = new PDV.Garcom.GarcomDb(banco.Caminho);
        garcom.GarantirTabelas();
        // With cobrarTaxa true, the bill is 63 + 6.3 = 69.3, paid with 80 in cash.
        var fechamento = garcom.FinalizarMesa(comanda.Id, 1, "Beto",
            new() { new PDV.Garcom.PagamentoFinalizacaoDto { Forma = "Dinheiro", Valor = 80m } }, cobrarTaxa: true);
        Assert.Equal(69.3m, fechamento.TotalConta);

        // Sem caixa aberto a finalização espera; com o caixa aberto vira venda (timer do painel).
        await GarcomFinalizacaoProcessor.ProcessarAsync(db, venda, caixa);
        // The first run, with no open caixa, leaves the row PENDENTE instead of failing.
        Assert.Equal("PENDENTE", banco.Escalar("SELECT status FROM garcom_finalizacoes"));
        Assert.True(caixa.AbrirCaixa(5, 100m));
        await GarcomFinalizacaoProcessor.ProcessarAsync(db, venda, caixa);

        // The second run marks the row PROCESSADA and stores the coupon number, which is used to
        // load the full coupon.
        Assert.Equal("PROCESSADA", banco.Escalar("SELECT status FROM garcom_finalizacoes"));
        var numero = (string)banco.Escalar("SELECT numero_cupom FROM garcom_finalizacoes")!;
        var cupom = db.BuscarCupomCompleto(db.BuscarCupomIdPorNumero(numero)!.Value)!;
        Assert.Equal(63m, cupom.Subtotal);
        Assert.Equal(69.3m, cupom.Total);
        Assert.Equal(2, cupom.Itens.Count);
        var pagamento = Assert.Single(cupom.Pagamentos);
        // "01" is the payment type that the partial payment test also pairs with "Dinheiro". The
        // payment records the 69.3 total, and the change is 80 − 69.3 = 10.7.
        Assert.Equal("01", pagamento.TipoPagamentoId);
        Assert.Equal(69.3m, pagamento.ValorTotal);
        Assert.Equal(10.7m, pagamento.Troco);
    }

    [Fact]
    public async Task ItemLancadoNaTelaMesasChegaNaRetaguardaESaiDelaAoSerCancelado()
    {
        using var banco = new BancoTemporario();
        using var nuvem = new Nuvem();
        var db = banco.Db;
        var api = new MesaApiService(Sessao.BaseURL, Sessao.WebEmpId, Sessao.Token);
        // Cartão 9 aberto offline (id temporário) e um item no F2 da tela Mesas: os dois entram na
        // fila, que os leva à retaguarda e passa a comanda e o item locais aos ids dela.
        var aberta = db.AbrirComandaLocal(9, null, "Rui", null, 10m, true).Nova!;
        // Only the database and the config from nuvem are given; the other constructor arguments
        // are null!.
        var vm = new MesasViewModel(db, null!, null!, null!, null!, nuvem.Config, null!);
        vm.SelecionarComandaPorId(aberta.Id);
        // Two units at 18.50 give the 37 sub_total checked on the server.
        vm.AdicionarItem(new Produto { Id = 1, Nome = "X-Burguer", ValorUnitario = "18.50", Unidade = "UN" }, 2m, "sem cebola");
        // Called without a tab id, the call processes the whole queue, and the queue must be empty
        // afterwards.
        var (ok, erro) = await api.ProcessarFilaMesasAsync(db);
        Assert.True(ok, erro);
        Assert.Empty(db.MesasFilaListar());
        var remota = (JsonObject)Assert.Single(nuvem.Servidor.Colecao("comandas"))!;
        Assert.Equal("Rui", (string?)remota["cliente_nome"]);
        var remoto = Assert.Single((JsonArray)remota["itens"]!)!;
        Assert.Equal(37m, (decimal)remoto["sub_total"]!);
        Assert.Equal("sem cebola", (string?)remoto["observacao"]);
        var local = db.BuscarComandaPorId(aberta.Id)!;
        // Read back by aberta.Id, the local tab and its item carry the ids that the server
        // assigned.
        Assert.Equal((int)remota["id"]!, local.Id);
        var item = Assert.Single(local.Itens);
        Assert.Equal((int)remoto["item_id"]!, item.Id);

        // Cancelar o item já enviado leva a remoção à retaguarda.
        vm.SelecionarComandaPorId(local.Id);
        // The server's item list is checked right after this await with no queue run, so removing
        // an item already sent must reach the server during this call.
        await vm.RemoverItemAsync(new ComandaItemRow(item, System.Globalization.CultureInfo.GetCultureInfo("pt-BR")));
        Assert.Empty((JsonArray)nuvem.Servidor.Colecao("comandas")[0]!["itens"]!);
        Assert.Empty(db.BuscarComandaPorId(local.Id)!.Itens);
    }

    [Fact]
    public async Task MesasCarregamComATaxaDeServicoAtivaEmTexto()
    {
        var porta = Configuracao.PortaLivre();
        using var retaguarda = new ServidorRetaguarda(new JsonObject
        {
            ["mesas"] = new JsonArray(new JsonObject { ["id"] = 1, ["nome"] = "Mesa 1", ["status"] = 1 }),
            ["taxa_servico"] = new JsonObject { ["percentual"] = 12, ["ativa"] = "1" }
        });
        retaguarda.Iniciar(porta);
        var api = new MesaApiService($"http://127.0.0.1:{porta}", 1, "token-de-teste");

        Assert.Equal("Mesa 1", Assert.Single((await api.BuscarMesasAsync())!).Nome);
        // ConfigTaxaServidor is filled while BuscarMesasAsync runs, and the text "1" reads as
        // active.
        Assert.Equal((12m, true), api.ConfigTaxaServidor);
    }

    [Fact]
    public void DuasMesasSemNumeroDeComandaListamCadaUmaComSeusItens()
    {
        using var banco = new BancoTemporario();
        var db = banco.Db;
        // Mesas vindas da retaguarda sem número de comanda, com itens lançados alternadamente.
        ComandaItem Item(int id, int comanda) => new() { Id = id, ComandaId = comanda, ProdutoId = 1, ProdutoNome = "Chopp", Quantidade = 1, ValorUnitario = 10m, SubTotal = 10m };
        db.SalvarComanda(new Comanda { Id = 101, MesaId = 1, MesaNome = "Mesa 1", Status = 1, EmAtendimento = 1, Itens = { Item(1, 101), Item(3, 101) } });
        db.SalvarComanda(new Comanda { Id = 102, MesaId = 2, MesaNome = "Mesa 2", Status = 1, EmAtendimento = 1, Itens = { Item(2, 102) } });

        // Each tab must come back with only its own items, not merged with or lost to the other.
        var abertas = db.BuscarComandasAbertas();
        Assert.Equal(2, abertas.Count);
        Assert.Equal(2, abertas.Single(c => c.Id == 101).Itens.Count);
        Assert.Single(abertas.Single(c => c.Id == 102).Itens);
    }
}
