/*
 * Contract with two ways to finish a sale, each returning success, error text and the final NFC-e
 * choice.
 */
using PDV.Core.Domain.Entities;

namespace PDV.Core.Application.Services.Interfaces
{
    /// <summary>
    /// Fecha a venda passando (ou não) pelo TEF antes de salvar o cupom.
    /// </summary>
    public interface IFinalizadorTefPosService
    {
        /// <summary>
        /// The TEF path also takes the sale total and an order id, receives a callback for asking
        /// about NFC-e, and returns TEF notices separately.
        /// </summary>
        Task<(bool sucesso, string erros, string avisosTef, bool emitirNfce)> FinalizarVendaComTefAsync(
            List<ItemVenda> vendaAtual,
            decimal totalVenda,
            string formaPagamento,
            string orderId,
            Func<bool> perguntarEmitirNfce,
            IStatusUpdater statusUpdater,
            string? cpfCnpjConsumidor = null,
            decimal troco = 0m,
            decimal desconto = 0m,
            decimal acrescimo = 0m);

        /// <summary>
        /// Here the NFC-e choice is passed in already made.
        /// </summary>
        Task<(bool sucesso, string erros, bool emitirNfce)> FinalizarVendaSemTefAsync(
            List<ItemVenda> vendaAtual,
            string formaPagamento,
            bool emitirNfce,
            IStatusUpdater statusUpdater,
            string? cpfCnpjConsumidor = null,
            decimal troco = 0m,
            decimal desconto = 0m,
            decimal acrescimo = 0m);
    }
}
