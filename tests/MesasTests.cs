using System.Text.Json.Nodes;
using PDV.Core.Application.Services;
using PDV.Core.Domain.Entities;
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
        var porta = Configuracao.PortaLivre();
        using var retaguarda = new ServidorRetaguarda(new JsonObject { ["comandas"] = new JsonArray() });
        retaguarda.Iniciar(porta);
        Sessao.BaseURL = $"http://127.0.0.1:{porta}";
        Sessao.WebEmpId = 1;
        Sessao.Tokem = "token-de-teste";
        var db = banco.Db;

        // Cartão 7 aberto na tela Mesas (offline primeiro) e enviado pela fila à retaguarda.
        var aberta = db.AbrirComandaLocal(7, null, "João", null, 10m, true).Nova!;
        aberta.Itens.Add(new ComandaItem { Id = db.ProximoTempItemId(), ComandaId = aberta.Id, ProdutoId = 1, ProdutoNome = "X-Burguer", Quantidade = 2, ValorUnitario = 20m, SubTotal = 40m });
        aberta.Total = 40m;
        db.SalvarComanda(aberta);
        var (enviou, erro) = await new MesaApiService(Sessao.BaseURL, Sessao.WebEmpId, Sessao.Tokem).ProcessarFilaMesasAsync(db, aberta.Id);
        Assert.True(enviou, erro);
        Assert.Equal("7", Assert.Single(retaguarda.Colecao("comandas"))!["numero"]!.ToString());

        // O caixa lê o cartão na venda: o número casa em qualquer forma digitada.
        var comanda = ComandaPdvServico.BuscarAbertaPorNumero(db, "nº 007");
        Assert.NotNull(comanda);
        Assert.True(comanda.Id > 0);
        Assert.Null(ComandaPdvServico.ValidarParaVenda(comanda, jaNaVenda: false));
        Assert.Contains("já está nesta venda", ComandaPdvServico.ValidarParaVenda(comanda, jaNaVenda: true));
        var itens = ComandaPdvServico.MontarItensVenda(db, comanda);
        Assert.Equal(40m, Assert.Single(itens).Subtotal);

        // Venda registrada: a comanda sai do PDV e o fechamento chega à retaguarda em segundo plano.
        ComandaPdvServico.Encerrar(db, comanda.Id);
        Assert.Null(db.BuscarComandaPorId(comanda.Id));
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
        Assert.Contains("ainda não tem itens", ComandaPdvServico.ValidarParaVenda(new Comanda { Comanda_Numero = "013" }, false));

        db.SalvarPagamentoParcial(new PagamentoParcial { ComandaId = aberta.Id, Valor = 5m, TipoPagamento = "01", TipoPagamentoNome = "Dinheiro" });

        var comanda = ComandaPdvServico.BuscarAbertaPorNumero(db, "12")!;
        Assert.Contains("pagamento parcial", ComandaPdvServico.ValidarParaVenda(comanda, false));
    }
}
