/*
 * Declares how a sale is closed. The items, payment data and options go in. A success flag and the
 * coupon number come back asynchronously, and the general call also reports whether an NFC-e was
 * issued.
 */
using PDV.Core.Domain.Entities;
using PDV.Integrations.Tef;

namespace PDV.Core.Application.Services.Interfaces
{
    /// <summary>
    /// Salva a venda como cupom (itens e pagamentos) e emite a NFC-e quando pedido.
    /// </summary>
    public interface IVendaService
    {
        /// <summary>
        /// Every argument after emitirNfce is optional, defaulting to null or zero, so a caller
        /// needs only the first four.
        /// </summary>
        Task<(bool sucesso, string numeroCupom, bool nfceEmitida)> FinalizarVendaAsync(
            List<ItemVenda> vendaAtual,
            string formaPagamento,
            IStatusUpdater statusUpdater,
            bool emitirNfce,
            TefRetornoResult? resultadoTef = null,
            List<PagamentoItem>? pagamentosMultiplos = null,
            string? cpfCnpjConsumidor = null,
            decimal troco = 0m,
            decimal desconto = 0m,
            decimal acrescimo = 0m,
            List<(DateTime vencimento, decimal valor)>? parcelasCrediario = null,
            int? clienteId = null);

        /// <summary>
        /// Unlike FinalizarVendaAsync, the total is passed in explicitly and the result does not
        /// say whether the NFC-e was issued.
        /// </summary>
        Task<(bool sucesso, string numeroCupom)> SalvarCupomCrediarioEEmitirNFCeAsync(
            List<ItemVenda> itens,
            decimal total,
            IStatusUpdater statusUpdater,
            bool emitirNfce = true,
            string? cpfCnpjConsumidor = null,
            decimal desconto = 0m,
            decimal acrescimo = 0m);
    }
}
