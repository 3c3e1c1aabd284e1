using System.Text.Json.Nodes;
using PDV.Core.Application.DTOs.Delivery;
using PDV.Core.Application.Services;
using PDV.Core.Domain.Entities;
using PDV.Desktop.Wpf;
using Xunit;

namespace PDV.Tests;

public class DeliveryTests
{
    /// <summary>
    /// Passo da tela que termina redesenhando o quadro (Application.Current, do WPF, que não carrega
    /// aqui): o que ele grava no banco e na fila vem antes e fica feito.
    /// </summary>
    private static async Task NaTela(Func<Task> passo)
    {
        try { await passo(); }
        catch (FileNotFoundException e) when (e.Message.Contains("PresentationFramework")) { }
    }

    [Fact]
    public async Task PedidoFeitoNaTelaDeDeliveryChegaNaRetaguardaAteFinalizar()
    {
        using var banco = new BancoTemporario();
        using var nuvem = new Nuvem();
        var db = banco.Db;
        var sync = new PedidoDeliverySyncService(new ApiClient());

        await sync.SincronizarBairrosAsync(db);
        Assert.Equal(7.5m, db.ListarBairrosDeliveryCache().Single(b => b.Nome == "Liberdade").ValorEntrega);

        // A tela de delivery (PedidosDeliveryViewModel) grava cada passo no banco local e na fila:
        // pedido com id temporário, item, taxa, desconto, aprovação e finalização sem o PDV.
        var vm = new PedidosDeliveryViewModel(db);
        var pedido = db.ProximoTempPedidoDeliveryId();
        await NaTela(() => vm.CriarPedidoAsync(new PedidoDeliveryAberturaDados
        {
            ClienteNome = "Bruno", ClienteFone = "11911112222", BairroId = 2, Rua = "Rua Galvão Bueno", Numero = "10"
        }));
        vm.AdicionarItemLocal(pedido, new Produto { Id = 1, Nome = "X-Burguer", ValorUnitario = "18.50" }, 2m, "sem cebola");
        vm.PersistirTaxaEntregaLocal(pedido, 9m);
        vm.EnfileirarTaxaEntregaParaSync(pedido, 9m);
        vm.PersistirDescontoLocal(pedido, 5m, 0m);
        vm.EnfileirarDescontoParaSync(pedido, 5m, 0m);
        await NaTela(() => vm.AprovarAsync(pedido));
        await NaTela(() => vm.FinalizarSemPdvAsync(pedido, "17", null, 50m, null));

        var (ok, erro) = await sync.ProcessarFilaAsync(db);
        Assert.True(ok, erro);
        Assert.Equal(0, db.DeliveryFilaContagem());

        var remoto = nuvem.Servidor.Colecao("pedidos_delivery").Single(p => (string?)p!["cliente_nome"] == "Bruno")!;
        Assert.Equal("finalizado", (string?)remoto["estado"]);
        Assert.Equal("17", (string?)remoto["tipo_pagamento"]);
        Assert.Equal(9m, (decimal)remoto["valor_entrega"]!);
        Assert.Equal(5m, (decimal)remoto["desconto"]!);
        Assert.Equal(41m, (decimal)remoto["valor_total"]!);
        var item = Assert.Single((JsonArray)remoto["itens"]!)!;
        Assert.Equal(37m, (decimal)item["sub_total"]!);
        Assert.Equal("sem cebola", (string?)item["observacao"]);

        // O pedido e o item locais passam aos ids da retaguarda.
        var pedidoApi = (int)remoto["id"]!;
        Assert.Equal(pedidoApi, db.ResolverPedidoDeliveryIdLocal(pedido));
        Assert.Equal((int)item["id"]!, Assert.Single(db.ListarItensPedidoDeliveryLocal(pedidoApi)).Id);
    }

    [Fact]
    public void DescontoFixoMaiorQueOPedidoSeMantemAoAcrescentarItem()
    {
        using var banco = new BancoTemporario();
        var db = banco.Db;
        var pedido = db.ProximoTempPedidoDeliveryId();
        db.InserirPedidoDeliveryLocal(new PedidoDeliveryAberturaDados { ClienteNome = "Carla", Retirada = true }, pedido, db.ProximoNumeroLocalPedidoDelivery());
        db.AdicionarItemPedidoDeliveryLocal(pedido, db.ProximoTempItemDeliveryId(), 1, null, "Pizza", 1m, 20m, 20m, "", null);

        // Desconto de R$ 25 num pedido de R$ 20: o total fica zero; com mais R$ 20 de item, R$ 15.
        Assert.Equal(0m, db.AtualizarDescontoPedidoDeliveryLocal(pedido, 25m, 0m).total);
        db.AdicionarItemPedidoDeliveryLocal(pedido, db.ProximoTempItemDeliveryId(), 2, null, "Pizza", 1m, 20m, 20m, "", null);

        var resumo = db.BuscarPedidoDeliveryResumoLocal(pedido)!;
        Assert.Equal((25m, 15m), (resumo.Desconto, resumo.ValorTotal));
    }
}
