using System.Text.Json.Nodes;
using Newtonsoft.Json;
using PDV.Core.Application.Services;
using PDV.Core.Domain.Entities;
using Xunit;

namespace PDV.Tests;

public class MesasFilaTests
{
    [Fact]
    public async Task FilaDeMesasAbreAComandaEEnviaOItemComOsIdsDaRetaguarda()
    {
        using var banco = new BancoTemporario();
        using var nuvem = new Nuvem();
        var db = banco.Db;
        // Comanda do cartão 7 aberta offline (id temporário, ABRIR_COMANDA na fila) e um item com
        // id temporário, na fila como FormMesas.UI o grava.
        var comanda = db.AbrirComandaLocal(7, null, "Ana", null, 10m, true).Nova!;
        var item = new ComandaItem { Id = db.ProximoTempItemId(), ComandaId = comanda.Id, ProdutoId = 1, ProdutoNome = "X-Burguer", Quantidade = 2, ValorUnitario = 18.5m, SubTotal = 37m };
        comanda.Itens.Add(item);
        db.SalvarComanda(comanda);
        db.MesasFilaEnqueue(comanda.Id, "ADD_ITEM", item.Id, JsonConvert.SerializeObject(new
        {
            tempItemId = item.Id, produtoId = 1, quantidade = 2m, subtotal = 37m, observacao = "sem cebola"
        }));

        var (ok, erro) = await new MesaApiService(Sessao.BaseURL, Sessao.WebEmpId, Sessao.Tokem).ProcessarFilaMesasAsync(db);
        Assert.True(ok, erro);
        Assert.Empty(db.MesasFilaListar());

        var remota = (JsonObject)Assert.Single(nuvem.Servidor.Colecao("comandas"))!;
        Assert.Equal(7, (int)remota["numero"]!);
        Assert.Equal("Ana", (string?)remota["cliente_nome"]);
        var itemRemoto = Assert.Single((JsonArray)remota["itens"]!)!;
        Assert.Equal(37m, (decimal)itemRemoto["sub_total"]!);
        Assert.Equal("sem cebola", (string?)itemRemoto["observacao"]);

        // A comanda e o item locais passam aos ids da retaguarda (o id temporário segue resolvendo).
        var local = db.BuscarComandaPorId(comanda.Id)!;
        Assert.Equal((int)remota["id"]!, local.Id);
        Assert.Equal((int)itemRemoto["item_id"]!, Assert.Single(local.Itens).Id);
    }
}
