/*
 * Finishes a point-of-sale sale by running a TEF transaction first when the payment form calls for
 * one, then handing the items, payment and TEF result to IVendaService.FinalizarVendaAsync.
 * FinalizarVendaComTefAsync decides through RequerTef and the service's availability check whether
 * a transaction is needed. A declined transaction, or TEF needed but unavailable, returns a
 * failure tuple before the sale service is reached. An exception from the TEF call is rethrown as
 * FinalizadorTefException with continuarSemTef set. FinalizarVendaSemTefAsync skips the TEF step
 * and passes no TEF result. Progress text goes to the optional IStatusUpdater.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using PDV.Core.Application.Services.Interfaces;
using PDV.Core.Domain.Entities;
using PDV.Integrations.Tef;

namespace PDV.Core.Application.Services
{
    public class FinalizadorTefPosService : IFinalizadorTefPosService
    {
        private readonly IVendaService _vendaService;
        private readonly ITefService _tefService;

        public FinalizadorTefPosService(IVendaService vendaService, ITefService tefService)
        {
            _vendaService = vendaService ?? throw new ArgumentNullException(nameof(vendaService));
            _tefService = tefService ?? throw new ArgumentNullException(nameof(tefService));
        }

        /// <summary>
        /// Every TEF failure comes back as sucesso false with erros empty and the reason in
        /// avisosTef. avisosTef is null whenever the sale service was called. The NFC-e question is
        /// asked only after TEF has authorized or was not needed, so the operator is never prompted
        /// for a sale that stops here.
        /// </summary>
        public async Task<(bool sucesso, string erros, string avisosTef, bool emitirNfce)> FinalizarVendaComTefAsync(
            List<ItemVenda> vendaAtual,
            decimal totalVenda,
            string formaPagamento,
            string orderId,
            Func<bool> perguntarEmitirNfce,
            IStatusUpdater statusUpdater,
            string? cpfCnpjConsumidor = null,
            decimal troco = 0m,
            decimal desconto = 0m,
            decimal acrescimo = 0m)
        {
            Logger.TefInfo($"FinalizarVendaComTefAsync: totalVenda={totalVenda} | formaPagamento={formaPagamento ?? "(null)"} | orderId={orderId ?? "(vazio)"} | RequerTef={RequerTef(formaPagamento)}");
            if (RequerTef(formaPagamento))
                Logger.TefInfo($"FinalizarVendaComTefAsync: forma de pagamento que será enviada ao TEF: \"{formaPagamento}\"");

            TefRetornoResult? tefRetorno = null;
            // A transaction starts only when the payment form needs TEF and the service reports
            // itself available. For example, "PIX" with an available service enters this block,
            // while "DINHEIRO" skips both branches and tefRetorno stays null.
            if (RequerTef(formaPagamento) && _tefService != null && _tefService.VerificarDisponibilidade())
            {
                Logger.TefInfo("FinalizarVendaComTefAsync: Chamando IniciarTransacaoAsync (SuperTEF)");
                // Feedback imediato: usuário deve aproximar/inserir o cartão
                statusUpdater?.AtualizarTexto("Aguardando pagamento no PinPad... Aproxime ou insira o cartão.", "Blue");
                statusUpdater?.ProcessarEventosUI();
                try
                {
                    tefRetorno = await _tefService.IniciarTransacaoAsync(totalVenda, formaPagamento, orderId);
                    Logger.TefInfo($"FinalizarVendaComTefAsync: TEF retornou | Sucesso={tefRetorno?.Sucesso} | Msg={tefRetorno?.Mensagem ?? "(null)"}");
                }
                catch (Exception ex)
                {
                    Logger.TefError("FinalizarVendaComTefAsync: Exceção ao processar TEF - " + ex.Message, ex);
                    // Any exception from the transaction call is logged and turned into
                    // FinalizadorTefException with continuarSemTef true, leaving it to the caller
                    // to finish the sale some other way. Only the message is carried over; the
                    // original exception is not attached as an inner exception.
                    throw new FinalizadorTefException("Erro ao processar transação TEF: " + ex.Message, continuarSemTef: true);
                }

                if (!tefRetorno.Sucesso)
                {
                    // A declined transaction ends the method without calling the sale service. The
                    // TEF message, or a default text when it is null, goes in avisosTef.
                    return (false, "", tefRetorno.Mensagem ?? "Transação TEF não autorizada.", false);
                }
                else
                {
                    Logger.TefInfo("FinalizarVendaComTefAsync: TEF autorizado | CodigoAutorizacao=" + tefRetorno.CodigoAutorizacao);
                    statusUpdater?.AtualizarTexto($"TEF autorizado: {tefRetorno.CodigoAutorizacao}", "Green");
                }
            }
            else if (RequerTef(formaPagamento))
            {
                Logger.TefWarn("FinalizarVendaComTefAsync: TEF requerido mas não disponível - _tefService null ou VerificarDisponibilidade=false");
                return (false, "", "TEF não disponível. Verifique Provider, Token e Chave do cliente em Config Sistema.", false);
            }

            // A null callback means no NFC-e is requested.
            bool emitirNfce = perguntarEmitirNfce?.Invoke() ?? false;
            Logger.TefInfo($"FinalizarVendaComTefAsync: Chamando FinalizarVendaAsync");
            // tefRetorno is passed as null for payment forms that need no TEF. For those that do,
            // it holds the authorized result.
            var (sucesso, erros, emitirNfceResult) = await _vendaService.FinalizarVendaAsync(
                vendaAtual,
                formaPagamento,
                statusUpdater,
                emitirNfce,
                tefRetorno,
                null,
                cpfCnpjConsumidor,
                troco,
                desconto,
                acrescimo);

            return (sucesso, erros, null, emitirNfceResult);
        }

        /// <summary>
        /// Runs the same sale call as the TEF path, except the caller supplies emitirNfce directly
        /// and no TEF result is sent.
        /// </summary>
        public async Task<(bool sucesso, string erros, bool emitirNfce)> FinalizarVendaSemTefAsync(
            List<ItemVenda> vendaAtual,
            string formaPagamento,
            bool emitirNfce,
            IStatusUpdater statusUpdater,
            string? cpfCnpjConsumidor = null,
            decimal troco = 0m,
            decimal desconto = 0m,
            decimal acrescimo = 0m)
        {
            var (sucesso, erros, emitirNfceRetorno) = await _vendaService.FinalizarVendaAsync(
                vendaAtual,
                formaPagamento,
                statusUpdater,
                emitirNfce,
                null,
                null,
                cpfCnpjConsumidor,
                troco,
                desconto,
                acrescimo);

            return (sucesso, erros, emitirNfceRetorno);
        }

        /// <summary>
        /// Null or empty gives false. Otherwise the match ignores case: any form containing
        /// "cartão", such as "Cartão de Crédito", or a form exactly equal to "TEF POS" or "PIX".
        /// Because those two use equality, "PIX QR" does not need TEF.
        /// </summary>
        private static bool RequerTef(string? formaPagamento)
        {
            if (string.IsNullOrEmpty(formaPagamento))
                return false;
            return formaPagamento.Contains("CARTÃO", StringComparison.OrdinalIgnoreCase)
                || formaPagamento.Contains("Cartão", StringComparison.OrdinalIgnoreCase)
                || string.Equals(formaPagamento, "TEF POS", StringComparison.OrdinalIgnoreCase)
                || string.Equals(formaPagamento, "PIX", StringComparison.OrdinalIgnoreCase);
        }
    }
}
