using System.Text.Json.Nodes;
using Newtonsoft.Json;
using PDV.Core.Application.DTOs.Delivery;
using PDV.Core.Application.Services;
using Xunit;

namespace PDV.Tests;

public class DeliveryTests
{
    [Fact]
    public async Task PedidoFeitoNoPdvChegaNaRetaguardaAteFinalizar()
    {
        using var banco = new BancoTemporario();
        using var nuvem = new Nuvem();
        var db = banco.Db;
        var sync = new PedidoDeliverySyncService(new ApiClient());

        await sync.SincronizarBairrosAsync(db);
        Assert.Equal(7.5m, db.ListarBairrosDeliveryCache().Single(b => b.Nome == "Liberdade").ValorEntrega);

        // Como a tela de delivery grava: pedido com id temporário, item, aprovação e finalização,
        // cada passo na fila com o payload que PedidoDeliverySyncService lê.
        var dados = new PedidoDeliveryAberturaDados { ClienteNome = "Bruno", ClienteFone = "11911112222", BairroId = 2, Rua = "Rua Galvão Bueno", Numero = "10" };
        var pedidoTemp = db.ProximoTempPedidoDeliveryId();
        db.InserirPedidoDeliveryLocal(dados, pedidoTemp, db.ProximoNumeroLocalPedidoDelivery());
        db.DeliveryFilaEnqueue(pedidoTemp, "CRIAR_PEDIDO", null, JsonConvert.SerializeObject(dados));
        var itemTemp = db.ProximoTempItemDeliveryId();
        db.AdicionarItemPedidoDeliveryLocal(pedidoTemp, itemTemp, 1, null, "X-Burguer", 2, 18.5m, 37m, "", null);
        db.DeliveryFilaEnqueue(pedidoTemp, "ADD_ITEM", itemTemp, JsonConvert.SerializeObject(new
        {
            tempItemId = itemTemp, produtoId = 1, quantidade = 2m, valorUnitario = 18.5m, subTotal = 37m
        }));
        db.AtualizarEstadoPedidoDeliveryLocal(pedidoTemp, "aprovado");
        db.DeliveryFilaEnqueue(pedidoTemp, "ATUALIZAR_ESTADO", null, JsonConvert.SerializeObject(new { estado = "aprovado" }));
        db.AtualizarEstadoPedidoDeliveryLocal(pedidoTemp, "finalizado", "17");
        db.DeliveryFilaEnqueue(pedidoTemp, "FINALIZAR_PDV", null, JsonConvert.SerializeObject(new { tipoPagamento = "17", trocoPara = 50m }));

        var (ok, erro) = await sync.ProcessarFilaAsync(db);
        Assert.True(ok, erro);
        Assert.Equal(0, db.DeliveryFilaContagem());

        var remoto = nuvem.Servidor.Colecao("pedidos_delivery").Single(p => (string?)p!["cliente_nome"] == "Bruno")!;
        Assert.Equal("finalizado", (string?)remoto["estado"]);
        Assert.Equal("17", (string?)remoto["tipo_pagamento"]);
        Assert.Equal(44.5m, (decimal)remoto["valor_total"]!);
        var itemRemoto = Assert.Single((JsonArray)remoto["itens"]!)!;

        // O pedido e o item locais passam aos ids da retaguarda.
        var pedidoApi = (int)remoto["id"]!;
        Assert.Equal(pedidoApi, db.ResolverPedidoDeliveryIdLocal(pedidoTemp));
        Assert.Equal((int)itemRemoto["id"]!, Assert.Single(db.ListarItensPedidoDeliveryLocal(pedidoApi)).Id);
    }
}
