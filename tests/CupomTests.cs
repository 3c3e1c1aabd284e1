/*
 * Saves a one-item coupon, edits its only payment, and checks that the stored payment total
 * becomes amount paid minus change and that the coupon total follows it.
 */
using PDV.Core.Domain.Entities;
using Xunit;

namespace PDV.Tests;

public class CupomTests
{
    [Fact]
    public void EditarPagamentosDoCupomGravaValoresETotal()
    {
        using var banco = new BancoTemporario();
        var cupom = new Cupom { DataVenda = DateTime.Now, NumeroCupom = "000001", Subtotal = 30m, Total = 30m, Status = "FINALIZADA" };
        cupom.Itens.Add(new CupomItem { ProdutoId = 1, Quantidade = 1, ValorUnitario = 30m, Subtotal = 30m });
        cupom.Pagamentos.Add(new CupomPagamento { TipoPagamentoId = "01", ValorTotal = 30m, ValorPago = 30m });
        var cupomId = banco.Db.SalvarCupom(cupom);

        var pagamentos = banco.Db.BuscarPagamentosCupom(cupomId);
        // 50 paid with 7.35 change gives 50 − 7.35 = 42.65. The assertions expect that value both
        // as the payment's ValorTotal and as the coupon's total.
        pagamentos[0].ValorPago = 50m;
        pagamentos[0].Troco = 7.35m;
        banco.Db.AtualizarCupomPagamentos(cupomId, pagamentos);

        var gravado = Assert.Single(banco.Db.BuscarPagamentosCupom(cupomId));
        Assert.Equal(42.65m, gravado.ValorTotal);
        Assert.Equal(50m, gravado.ValorPago);
        Assert.Equal(7.35m, gravado.Troco);
        // The total column is read back as a double and compared to two decimal places.
        Assert.Equal(42.65, Convert.ToDouble(banco.Escalar("SELECT total FROM cupom WHERE id = $id", ("$id", cupomId))), 2);
    }
}
