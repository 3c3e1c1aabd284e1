/*
 * Finalizes sales through VendaService, built on a temporary database with NFC-e emission turned
 * off, and reads the results back with SQL and the database's query methods. The sales check
 * totals, item quantities, payment rows and their type codes, sequential coupon numbers, change,
 * installment rows, how a TEF result is linked to its payment, and that an empty sale writes
 * nothing. The number FinalizarVendaAsync returns is how each test finds its coupon id.
 */
using PDV.Core.Application.Services;
using PDV.Core.Domain.Entities;
using PDV.Core.Infrastructure.External.Fiscal;
using PDV.Integrations.Tef;
using Xunit;

namespace PDV.Tests;

public class VendaTests
{
    /// <summary>
    /// FiscalService and FiscalManager use the same database as VendaService.
    /// </summary>
    private static VendaService Servico(BancoTemporario banco) =>
        new(banco.Db, new FiscalService(new FiscalManager(banco.Db), Configuracao.Api()));

    /// <summary>
    /// 2 × 4.50 = 9.00 plus 0.5 × 30.00 = 15.00, so these items always add up to 24.00.
    /// </summary>
    private static List<ItemVenda> Itens() => new()
    {
        new ItemVenda(new Produto { Id = 1, Nome = "Café", ValorUnitario = "4.50" }, 2),
        new ItemVenda(new Produto { Id = 2, Nome = "Queijo", ValorUnitario = "30.00" }, 0.5m),
    };

    private static int IdDoCupom(BancoTemporario banco, string numero) =>
        Convert.ToInt32(banco.Escalar("SELECT id FROM cupom WHERE numero_cupom = $n", ("$n", numero)));

    [Fact]
    public async Task FinalizarVendaSemNfceGravaCupomItensPagamentosENumeraEmSequencia()
    {
        using var banco = new BancoTemporario();
        var vendas = Servico(banco);

        // 9,00 + 15,00 = 24,00; - 2,00 de desconto + 1,00 de acréscimo = 23,00; débito 3 + dinheiro 20, sem troco.
        var (ok, numero, nfce) = await vendas.FinalizarVendaAsync(Itens(), "Dinheiro", null!, emitirNfce: false,
            pagamentosMultiplos: new List<PagamentoItem> { new("Cartão de Débito", 3m), new("Dinheiro", 20m) },
            troco: 0m, desconto: 2m, acrescimo: 1m);
        Assert.True(ok);
        Assert.False(nfce);
        var cupomId = IdDoCupom(banco, numero);
        // The stored total is compared as a double to two decimal places.
        Assert.Equal(23.0, Convert.ToDouble(banco.Escalar("SELECT total FROM cupom WHERE id = $id", ("$id", cupomId))), 2);
        var itens = banco.Db.BuscarItensCupom(cupomId);
        Assert.Equal(new[] { 2m, 0.5m }, itens.Select(i => i.Quantidade));
        // Payment rows keep the order they were given in: debit is stored as "04" and cash as
        // "01".
        Assert.Equal(new[] { "04", "01" }, banco.Db.BuscarPagamentosCupom(cupomId).Select(p => p.TipoPagamentoId));

        // With no pagamentosMultiplos, the single payment comes from the main method. 24.00 due
        // plus 6.00 change gives 30.00 paid.
        var (ok2, numero2, _) = await vendas.FinalizarVendaAsync(Itens(), "Dinheiro", null!, emitirNfce: false, troco: 6m);
        Assert.True(ok2);
        // The second coupon number is the first plus one.
        Assert.Equal(int.Parse(numero) + 1, int.Parse(numero2));
        var dinheiro = Assert.Single(banco.Db.BuscarPagamentosCupom(IdDoCupom(banco, numero2)));
        Assert.Equal((24m, 30m, 6m), (dinheiro.ValorTotal, dinheiro.ValorPago, dinheiro.Troco));
    }

    [Fact]
    public async Task CrediarioGravaUmaParcelaPorVencimentoSemOPagamentoPai()
    {
        using var banco = new BancoTemporario();
        var venc1 = DateTime.Today.AddDays(30);
        var (ok, numero, _) = await Servico(banco).FinalizarVendaAsync(Itens(), "Crediário", null!, emitirNfce: false,
            parcelasCrediario: new List<(DateTime, decimal)> { (venc1, 12m), (venc1.AddDays(30), 12m) });

        Assert.True(ok);
        var pagamentos = banco.Db.BuscarPagamentosCupom(IdDoCupom(banco, numero));
        // The two 12.00 installments make up the 24.00 total. Only the installment rows are
        // stored, each one "05" with its own due date, and there is no parent row for the whole
        // amount.
        Assert.Equal(2, pagamentos.Count);
        Assert.All(pagamentos, p => Assert.Equal("05", p.TipoPagamentoId));
        Assert.Equal(new DateTime?[] { venc1, venc1.AddDays(30) }, pagamentos.Select(p => p.Vencimento?.Date));
    }

    [Fact]
    public async Task TefDoCartaoFicaLigadoAoPagamentoDoCartaoMesmoComDinheiroDepois()
    {
        using var banco = new BancoTemporario();
        var tef = new TefRetornoResult { Sucesso = true, NsuLocal = "123", DadosAdicionais = "{\"PaymentUniqueid\":123,\"PaymentStatus\":1}" };
        var (ok, numero, _) = await Servico(banco).FinalizarVendaAsync(Itens(), "Cartão de Crédito", null!, emitirNfce: false,
            resultadoTef: tef, pagamentosMultiplos: new List<PagamentoItem> { new("Cartão de Crédito", 10m), new("Dinheiro", 14m) });

        Assert.True(ok);
        // The TEF record points to the credit row "03", not to the cash row that comes after it.
        Assert.Equal("03", banco.Escalar(
            "SELECT p.tipo_pagamento_id FROM tef_transacao t JOIN cupom_pagamento p ON p.id = t.cupom_pagamento_id WHERE t.cupom_id = $id",
            ("$id", IdDoCupom(banco, numero))));
    }

    [Fact]
    public async Task VendaSemItensNaoGravaNada()
    {
        using var banco = new BancoTemporario();
        var (ok, numero, _) = await Servico(banco).FinalizarVendaAsync(new List<ItemVenda>(), "Dinheiro", null!, emitirNfce: false);
        Assert.False(ok);
        // A failed sale returns an empty number and inserts no coupon row.
        Assert.Equal("", numero);
        Assert.Equal(0L, banco.Escalar("SELECT COUNT(*) FROM cupom"));
    }
}
