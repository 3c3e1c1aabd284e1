/*
 * Drives kitchen tickets from the Mesas screen and the delivery order slip through preview mode,
 * then reads back the text that would have gone to the printer. The first test fills a temporary
 * database with products tied to production printers, launches items on a table's comanda through
 * MesasViewModel and sends them to production. The others print a delivery order built from the
 * local database, or check the error raised when no printer is set. The assertions expect
 * uppercase text without accents, so João is searched as JOAO.
 */
using PDV.Core.Application.DTOs.Delivery;
using PDV.Core.Application.Services;
using PDV.Core.DTOs;
using PDV.Core.Domain.Entities;
using PDV.Desktop.Wpf;
using Xunit;

namespace PDV.Tests;

/// <summary>Ticket de produção (tela Mesas, F4) e via do pedido delivery, em modo prévia.</summary>
public class ImpressaoProducaoTests
{
    /// <summary>
    /// Returns every preview file decoded as code page 850. The files are ordered by name so the
    /// order is stable, but the tests look for content and not for position.
    /// </summary>
    private static string[] Impressoes(AppSettingsDeTeste settings) =>
        Directory.GetFiles(settings.PastaPreview, "preview_*.txt").OrderBy(f => f)
            .Select(f => File.ReadAllText(f, System.Text.Encoding.GetEncoding(850))).ToArray();

    [Fact]
    public async Task TicketDeCozinhaSaiUmPorImpressoraDeProducaoEMarcaOTicket()
    {
        using var banco = new BancoTemporario();
        using var nuvem = new Nuvem();
        // Preview writes each print to a file in the preview folder. ImprimirCliente is on because
        // the kitchen ticket is expected to show the client line.
        using var settings = new AppSettingsDeTeste("""{ "Fiscal": { "Preview": true }, "ImpressaoProducao": { "ImprimirCliente": true } }""");
        var db = banco.Db;
        db.SalvarProdutos(new List<Produto>
        {
            new() { Id = 1, Nome = "X-Burguer", ValorUnitario = "20.00", ImpressoraProducao = "COZINHA-01", ImpressoraProducaoNome = "Cozinha" },
            new() { Id = 2, Nome = "Chopp", ValorUnitario = "12.00", ImpressoraProducao = "BAR-01", ImpressoraProducaoNome = "Bar" },
            new() { Id = 3, Nome = "Água", ValorUnitario = "4.00" },
            new() { Id = 4, Nome = "Pizza Grande", ValorUnitario = "60.00", ImpressoraProducao = "COZINHA-01", ImpressoraProducaoNome = "Cozinha" },
            new() { Id = 11, Nome = "Pizza de Calabresa", ValorUnitario = "0" },
            new() { Id = 12, Nome = "Pizza Frango", ValorUnitario = "0" },
        });
        db.SincronizarAdicionais(new List<AdicionalApiDto> { new() { Id = 5, Nome = "Bacon", Valor = 3m } },
            new List<ProdutoAdicionalApiDto> { new() { ProdutoId = 1, AdicionalId = 5 } });

        // Tela Mesas: itens lançados na comanda da Mesa 4 e enviados à cozinha (F4).
        var comanda = db.AbrirComandaLocal(1004, new Mesa { Id = 4, Nome = "Mesa 4" }, "João", null, 10m, true).Nova!;
        // Only the database and the stub configuration are passed. The null! arguments mean the
        // calls made in this test must not need those other dependencies.
        var vm = new MesasViewModel(db, null!, null!, null!, null!, nuvem.Config, null!);
        vm.SelecionarComandaPorId(comanda.Id);
        vm.AdicionarItem(db.BuscarProdutoPorId(1), 2m, "sem cebola", new List<int> { 5 });
        vm.AdicionarItem(db.BuscarProdutoPorId(2), 1m, "");
        vm.AdicionarItem(db.BuscarProdutoPorId(3), 1m, "");
        var pizza = db.BuscarProdutoPorId(4);
        // A two-flavour pizza: flavours 11 and 12 are expected on the ticket as 1/2 CALABRESA and
        // 1/2 FRANGO.
        pizza.Pizza = new PizzaEscolha { Sabores = { new() { ProdutoId = 11 }, new() { ProdutoId = 12 } } };
        vm.AdicionarItem(pizza, 1m, "");
        await vm.EnviarParaCozinhaAsync(vm.ComandaAtiva!.Itens.Select(i => i.Id).ToList());

        // The ticket row read here must be marked as printed. The value comes back as a 64-bit
        // integer, hence 1L.
        Assert.Equal(1L, banco.Escalar("SELECT impresso FROM tickets_cozinha"));

        var impressoes = Impressoes(settings);
        // Two prints, one per production printer: X-Burguer and Pizza Grande both go to COZINHA-01
        // and Chopp alone to BAR-01. Água has no production printer and gives none.
        Assert.Equal(2, impressoes.Length);
        var cozinha = Assert.Single(impressoes, t => t.Contains("X-BURGUER"));
        Assert.Contains("MESA 4", cozinha);
        Assert.Contains("CLIENTE: JOAO", cozinha);
        Assert.Contains("+ BACON", cozinha);
        Assert.Contains("OBS: SEM CEBOLA", cozinha);
        Assert.Contains("1/2 CALABRESA", cozinha);
        Assert.Contains("1/2 FRANGO", cozinha);
        Assert.DoesNotContain("CHOPP", cozinha);
        var bar = Assert.Single(impressoes, t => t.Contains("CHOPP"));
        Assert.DoesNotContain("X-BURGUER", bar);
        Assert.DoesNotContain(impressoes, t => t.Contains("AGUA"));
    }

    [Fact]
    public void ViaDoPedidoDeliverySaiComClienteEnderecoItensETotal()
    {
        using var banco = new BancoTemporario();
        // NomeImpressora is set so the printer check passes, and Preview puts the slip where
        // UltimaImpressao reads it.
        using var settings = new AppSettingsDeTeste("""{ "Fiscal": { "Preview": true, "NomeImpressora": "Termica" } }""");
        var db = banco.Db;
        db.SalvarEmitente(new Emitente { Id = 1, Nome = "Pizzaria Modelo Ltda", NomeFantasia = "Pizzaria Modelo", CpfCnpj = "11222333000181", Rua = "Rua A", Numero = "10" });
        var id = db.ProximoTempPedidoDeliveryId();
        db.InserirPedidoDeliveryLocal(new PedidoDeliveryAberturaDados
        {
            ClienteNome = "Maria Souza", ClienteFone = "11987654321", Rua = "Rua das Flores", Numero = "20", Observacao = "interfone 3"
        }, id, db.ProximoNumeroLocalPedidoDelivery());
        db.AdicionarItemPedidoDeliveryLocal(id, db.ProximoTempItemDeliveryId(), 4, null, "Pizza Grande", 1, 55m, 55m, "bem assada", new List<string> { "Borda de catupiry" });

        // Como PedidosDeliveryViewModel.ImprimirAsync: dados do banco local e a via na térmica.
        ImpressaoPedidoDelivery.Imprimir(db.MontarImpressaoPedidoDeliveryLocal(id)!);

        var texto = settings.UltimaImpressao();
        Assert.Contains("PIZZARIA MODELO", texto);
        Assert.Contains("PEDIDO #", texto);
        Assert.Contains("MARIA SOUZA", texto);
        Assert.Contains("RUA DAS FLORES", texto);
        Assert.Contains("PIZZA GRANDE", texto);
        Assert.Contains("+ BORDA DE CATUPIRY", texto);
        // Values print with a comma as the decimal separator, so the 55m item appears as 55,00.
        Assert.Contains("55,00", texto);
        Assert.Contains("INTERFONE 3", texto);
    }

    [Fact]
    public void ViaDoPedidoDeliverySemImpressoraConfiguradaFalhaComMensagem()
    {
        using var banco = new BancoTemporario();
        using var settings = new AppSettingsDeTeste("""{ "Fiscal": { "Preview": false, "NomeImpressora": "" } }""");
        // An empty response is enough here. With preview off and an empty printer name, the call
        // is expected to throw with this message.
        var erro = Assert.Throws<InvalidOperationException>(() => ImpressaoPedidoDelivery.Imprimir(new PedidoDeliveryImpressaoResponse()));
        Assert.Contains("Impressora nao configurada", erro.Message);
    }
}
