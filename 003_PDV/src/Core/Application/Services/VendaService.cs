/*
 * Records a finished sale as a cupom with its items and payments, then optionally issues the NFC-e
 * through the fiscal service, reporting progress through IStatusUpdater. FinalizarVendaAsync
 * builds payment rows from either a payment list or one payment for the whole total. It splits
 * crediário into dated instalments, attaches TEF approval data to the payment matching the chosen
 * form, and stores any TEF transaction only after the cupom has an id.
 * SalvarCupomCrediarioEEmitirNFCeAsync saves a cupom with a single crediário payment and then
 * emits. Both methods get the cupom number and persistence from DatabaseHelper, show error text
 * before rethrowing, and on success end with the status "Pronto".
 */
using PDV.Core.Application.Services.Interfaces;
using PDV.Core.Domain.Entities;
using PDV.Core.Infrastructure.Data;
using PDV.Core.Infrastructure.External.Integrations.Tef;
using PDV.Integrations.Tef;

namespace PDV.Core.Application.Services
{
    public class VendaService : IVendaService
    {
        /// <summary>
        /// Used both to generate the cupom number and to persist the cupom, its payment rows and
        /// the TEF record.
        /// </summary>
        private readonly DatabaseHelper _dbHelper;
        private readonly IFiscalService _fiscalService;

        public VendaService(DatabaseHelper dbHelper, IFiscalService fiscalService)
        {
            _dbHelper = dbHelper;
            _fiscalService = fiscalService;
        }

        /// <summary>
        /// Converte a descrição exibida no combo de formas de pagamento no código SEFAZ.
        /// </summary>
        private static string MapearTipoPagamento(string formaPagamento) =>
            formaPagamento switch
            {
                "Dinheiro" => "01",
                "Cheque" => "02",
                "Cartão de Crédito" => "03",
                "TEF POS" => "03",
                "Cartão de Débito" => "04",
                "Crediário" => "05",
                "Vale Alimentação" => "10",
                "Vale Refeição" => "11",
                "Vale Presente" => "12",
                "Vale Combustível" => "13",
                "Boleto" => "15",
                "Depósito" => "16",
                "PIX" => "17",
                "Transferência" => "18",
                // Fallback: assume Dinheiro para manter o cupom válido
                _ => "01"
            };

        /// <summary>
        /// Returns (true, number, nfceEmitida) once the cupom is saved, even when the NFC-e fails.
        /// Returns (false, "", false) for an empty item list or when SalvarCupom gives an id of
        /// zero or less. Other exceptions are rethrown after the status shows them. A non-empty
        /// pagamentosMultiplos replaces the single payment of formaPagamento, and troco, desconto
        /// and acrescimo arrive as amounts already worked out by the caller.
        /// </summary>
        public async Task<(bool sucesso, string numeroCupom, bool nfceEmitida)> FinalizarVendaAsync(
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
            int? clienteId = null)
        {
            // statusUpdater may be null here and in every call below, which is why each call goes
            // through ?.
            if (vendaAtual.Count == 0)
            {
                statusUpdater?.AtualizarTexto("Não há itens na venda para finalizar.", "Red");
                return (false, "", false);
            }

            try
            {
                // Example: items with subtotals 50 and 30, desconto 5 and acrescimo 8 give
                // subtotal 80 and total 83. The discount and surcharge stay at cupom level and are
                // not spread over the items.
                decimal subtotal = vendaAtual.Sum(item => item.Subtotal);
                decimal total = subtotal - desconto + acrescimo;

                // The cupom number is generated before saving, so it is already set for the
                // warning log and the return value, while the database id only comes from
                // SalvarCupom later.
                Cupom cupom = new Cupom
                {
                    DataVenda = DateTime.Now,
                    NumeroCupom = Uteis.GerarNumeroCupom(_dbHelper),
                    Subtotal = subtotal,
                    Total = total,
                    Status = "FINALIZADA",
                    CpfCnpjConsumidor = cpfCnpjConsumidor,
                    ClienteId = clienteId
                };

                foreach (var item in vendaAtual)
                {
                    // Produto.ValorUnitario is text parsed with the invariant culture and
                    // NumberStyles.Any, so a dot is the decimal separator and a comma is read as a
                    // group separator. Text that cannot be parsed throws and aborts the whole sale
                    // through the outer catch. The item Subtotal is copied from ItemVenda, not
                    // recomputed from quantity and price.
                    CupomItem cupomItem = new CupomItem
                    {
                        ProdutoId = item.Produto.Id,
                        Quantidade = item.Quantidade,
                        ValorUnitario = decimal.Parse(item.Produto.ValorUnitario, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture),
                        Subtotal = item.Subtotal
                    };
                    Domain.Entities.PizzaCupom.PreencherItem(cupomItem, item.Produto);
                    cupom.Itens.Add(cupomItem);
                }

                decimal totalCupom = cupom.Total;
                // With no list, or an empty one, a single payment of formaPagamento covers the
                // full total, discount and surcharge included.
                var pagamentos = pagamentosMultiplos is { Count: > 0 }
                    ? pagamentosMultiplos
                    : new List<PagamentoItem> { new PagamentoItem(formaPagamento, totalCupom) };

                // Processar parcelas do crediário
                var temParcelasCrediario = parcelasCrediario != null && parcelasCrediario.Count > 0;

                // O sistema permite múltiplos pagamentos em Dinheiro, com o excedente (troco) lançado
                // apenas no ÚLTIMO pagamento em Dinheiro da lista.
                var indexDinheiroComTroco = troco > 0m
                    ? pagamentos.FindLastIndex(p => string.Equals(p.FormaPagamento, "Dinheiro", StringComparison.OrdinalIgnoreCase))
                    : -1;
                // Holds the first payment row that received TEF data. It is moved to the end of
                // Pagamentos before saving.
                CupomPagamento? pagamentoTef = null;

                for (int i = 0; i < pagamentos.Count; i++)
                {
                    var pagamento = pagamentos[i];

                    // Pulamos os registros "pai" de Crediário quando há parcelas
                    // detalhadas — para não contar o valor duas vezes (pai + parcelas).
                    if (string.Equals(pagamento.FormaPagamento, "Crediário", StringComparison.OrdinalIgnoreCase)
                        && temParcelasCrediario)
                    {
                        continue;
                    }

                    // Only the payment at indexDinheiroComTroco carries change. Example: Dinheiro
                    // 30, Cartão 20, Dinheiro 50 with troco 10 picks index 2 and gives ValorTotal
                    // 50, ValorPago 60, Troco 10. When troco is zero or no payment is Dinheiro
                    // (compared case-insensitively), the index is -1 and no row records change.
                    decimal trocoDoPagamento = i == indexDinheiroComTroco ? troco : 0m;

                    // Descriptions that MapearTipoPagamento does not know map to 01. "TEF POS"
                    // shares code 03 with "Cartão de Crédito".
                    var cupomPagamento = new CupomPagamento
                    {
                        TipoPagamentoId = MapearTipoPagamento(pagamento.FormaPagamento),
                        ValorTotal = pagamento.Valor,
                        ValorPago = pagamento.Valor + trocoDoPagamento,
                        Troco = trocoDoPagamento
                    };

                    // TEF fields are copied onto every payment whose description equals
                    // formaPagamento, ignoring case, when the TEF result succeeded. If several
                    // rows match, all get the same authorization data, but only the first becomes
                    // pagamentoTef.
                    if (resultadoTef != null && resultadoTef.Sucesso && string.Equals(pagamento.FormaPagamento, formaPagamento, StringComparison.OrdinalIgnoreCase))
                    {
                        cupomPagamento.CodigoAutorizacao = resultadoTef.CodigoAutorizacao;
                        cupomPagamento.NsuHost = resultadoTef.NsuHost;
                        cupomPagamento.NsuLocal = resultadoTef.NsuLocal;
                        cupomPagamento.Bandeira = resultadoTef.Bandeira;
                        cupomPagamento.UltimosDigitos = resultadoTef.UltimosDigitos;
                        // PaymentUniqueid is set only when NsuLocal is a whole number that fits in
                        // an int. Otherwise it is left at its default.
                        if (int.TryParse(resultadoTef.NsuLocal, out var puid))
                            cupomPagamento.PaymentUniqueid = puid;
                        pagamentoTef ??= cupomPagamento;
                    }

                    cupom.Pagamentos.Add(cupomPagamento);
                }

                // Registrar cada parcela como um CupomPagamento de crediário (com vencimento = data da parcela)
                // e não um único registro "pai" de Crediário do valor total.
                if (temParcelasCrediario)
                {
                    // Instalment amounts are added as given. They are not checked against the
                    // skipped crediário parent value or the cupom total.
                    foreach (var (vencimentoParcela, valorParcela) in parcelasCrediario!)
                    {
                        cupom.Pagamentos.Add(new CupomPagamento
                        {
                            TipoPagamentoId = "05", // 05 = Crediário
                            ValorTotal = valorParcela,
                            ValorPago = valorParcela,
                            Troco = 0m,
                            Vencimento = vencimentoParcela
                        });
                    }
                }

                // The card payment is placed last so the TEF record below links to its row.
                if (pagamentoTef != null)
                {
                    // Removing and re-adding pagamentoTef places it after every other row,
                    // crediário instalments included.
                    cupom.Pagamentos.Remove(pagamentoTef);
                    cupom.Pagamentos.Add(pagamentoTef);
                }

                // Cupom, items and payments are persisted in one call. A result of zero or less
                // skips everything below and falls through to the (false, "", false) return.
                int cupomId = _dbHelper.SalvarCupom(cupom);

                if (cupomId > 0)
                {
                    // Salvar transação TEF após ter cupomId (evita FK violation)
                    if (resultadoTef != null && resultadoTef.Sucesso && !string.IsNullOrEmpty(resultadoTef.DadosAdicionais))
                    {
                        // Any failure while reading or storing the TEF data is only logged. The
                        // sale stays saved and the method still reports success.
                        try
                        {
                            // The TEF record is linked to the last payment row of this cupom,
                            // where the card payment was placed before saving.
                            var cupomPagamentoId = _dbHelper.ObterUltimoCupomPagamentoId(cupomId);
                            // DadosAdicionais is first read as a SuperTefPagamento. When that
                            // yields no PaymentOrder, the same JSON is read again as
                            // SitefTransacaoData, whose record gets an empty PaymentOrderJson.
                            var superTefPagamento = Newtonsoft.Json.JsonConvert.DeserializeObject<SuperTefPagamento>(resultadoTef.DadosAdicionais);
                            if (superTefPagamento != null && superTefPagamento.PaymentOrder != null)
                            {
                                var tefTransacao = new TefTransacao
                                {
                                    CupomId = cupomId,
                                    CupomPagamentoId = cupomPagamentoId,
                                    PaymentUniqueid = superTefPagamento.PaymentUniqueid,
                                    PaymentStatus = superTefPagamento.PaymentStatus,
                                    PaymentMessage = superTefPagamento.PaymentMessage ?? "",
                                    PaymentCreatedAt = superTefPagamento.CreatedAt ?? "",
                                    PaymentOrderJson = superTefPagamento.PaymentOrder != null
                                        ? Newtonsoft.Json.JsonConvert.SerializeObject(superTefPagamento.PaymentOrder)
                                        : "",
                                    PaymentDataJson = superTefPagamento.PaymentData != null
                                        ? Newtonsoft.Json.JsonConvert.SerializeObject(superTefPagamento.PaymentData)
                                        : "",
                                    CreatedAt = DateTime.Now
                                };
                                _dbHelper.SalvarTefTransacao(tefTransacao);
                            }
                            else
                            {
                                var sitefTransacao = Newtonsoft.Json.JsonConvert.DeserializeObject<SitefTransacaoData>(resultadoTef.DadosAdicionais);
                                if (sitefTransacao != null)
                                {
                                    var tefTransacao = new TefTransacao
                                    {
                                        CupomId = cupomId,
                                        CupomPagamentoId = cupomPagamentoId,
                                        PaymentUniqueid = sitefTransacao.PaymentUniqueid,
                                        PaymentStatus = sitefTransacao.PaymentStatus,
                                        PaymentMessage = sitefTransacao.PaymentMessage ?? "",
                                        PaymentCreatedAt = sitefTransacao.CreatedAt ?? "",
                                        PaymentOrderJson = "",
                                        PaymentDataJson = sitefTransacao.PaymentData != null
                                            ? Newtonsoft.Json.JsonConvert.SerializeObject(sitefTransacao.PaymentData)
                                            : "",
                                        CreatedAt = DateTime.Now
                                    };
                                    _dbHelper.SalvarTefTransacao(tefTransacao);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Warning("Erro ao salvar transação TEF: " + ex.Message, "VendaService.FinalizarVendaAsync");
                        }
                    }

                    bool nfceEmitida = false;
                    if (emitirNfce)
                    {
                        // An exception from emission is logged and counted as not emitted, so the
                        // cupom saved above is kept and the method still returns true.
                        try
                        {
                            // EmitirNFCe runs on a thread-pool thread. Its progress callback
                            // writes blue status text and asks the updater to process UI events,
                            // so the screen refreshes while emission runs.
                            nfceEmitida = await Task.Run(() => _fiscalService.EmitirNFCe(cupomId, texto =>
                            {
                                statusUpdater?.AtualizarTexto(texto, "Blue");
                                statusUpdater?.ProcessarEventosUI();
                            }));
                        }
                        catch (Exception ex)
                        {
                            Logger.Warning($"Venda {cupom.NumeroCupom} gravada; NFC-e não emitida: {ex.Message}", "VendaService.FinalizarVendaAsync");
                        }

                        if (nfceEmitida)
                        {
                            // Read right after a successful emission to pick orange text for a
                            // contingency emission and green for a normal authorization.
                            if (_fiscalService.UltimaEmissaoFoiContingencia)
                                statusUpdater?.AtualizarTexto("Venda finalizada — NFC-e emitida em contingência!", "Orange");
                            else
                                statusUpdater?.AtualizarTexto("Venda finalizada e NFCe autorizada!", "Green");
                        }
                        else
                        {
                            statusUpdater?.AtualizarTexto("Venda finalizada, mas NFCe não foi emitida!", "Orange");
                        }
                    }
                    else
                    {
                        statusUpdater?.AtualizarTexto("Venda finalizada com sucesso!", "Green");
                    }

                    // The final message stays for three seconds before the status returns to
                    // Pronto, so the task completes only after this pause.
                    await Task.Delay(3000);
                    statusUpdater?.AtualizarTexto("Pronto", "Black");
                    return (true, cupom.NumeroCupom, nfceEmitida);
                }
            }
            catch (Exception erro)
            {
                statusUpdater?.AtualizarTexto($"Erro ao finalizar venda: {erro.Message}", "Red");
                // The original exception is rethrown once the error text is shown, so callers must
                // handle it. Nothing here undoes a cupom saved before the failure.
                throw;
            }

            // Reached only when SalvarCupom returned an id of zero or less.
            return (false, "", false);
        }

        /// <summary>
        /// Salva o cupom de uma venda a crediário (pagamento 05) e emite a NFCe.
        /// </summary>
        public async Task<(bool sucesso, string numeroCupom)> SalvarCupomCrediarioEEmitirNFCeAsync(
            List<ItemVenda> itens,
            decimal total,
            IStatusUpdater statusUpdater,
            bool emitirNfce = true,
            string? cpfCnpjConsumidor = null,
            decimal desconto = 0m,
            decimal acrescimo = 0m)
        {
            // Unlike FinalizarVendaAsync, a null list is rejected here too.
            if (itens == null || itens.Count == 0)
            {
                statusUpdater?.AtualizarTexto("Não há itens para emitir NFCe.", "Red");
                return (false, "");
            }

            // The variable named subtotal holds the amount after discount and surcharge. It is
            // stored as Total and as the payment value, while the incoming total is stored as
            // Subtotal. Example: total 100, desconto 10, acrescimo 5 give Subtotal 100 and Total
            // 95. ClienteId is not set on this cupom.
            decimal subtotal = total - desconto + acrescimo;

            try
            {
                Cupom cupom = new Cupom
                {
                    DataVenda = DateTime.Now,
                    NumeroCupom = Uteis.GerarNumeroCupom(_dbHelper),
                    Subtotal = total,
                    Total = subtotal,
                    Status = "FINALIZADA",
                    CpfCnpjConsumidor = cpfCnpjConsumidor
                };

                foreach (var item in itens)
                {
                    // Same item mapping as in FinalizarVendaAsync, including the invariant-culture
                    // parse of ValorUnitario.
                    CupomItem cupomItem = new CupomItem
                    {
                        ProdutoId = item.Produto.Id,
                        Quantidade = item.Quantidade,
                        ValorUnitario = decimal.Parse(item.Produto.ValorUnitario, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture),
                        Subtotal = item.Subtotal
                    };
                    Domain.Entities.PizzaCupom.PreencherItem(cupomItem, item.Produto);
                    cupom.Itens.Add(cupomItem);
                }

                // Adicionar pagamento como Crediário (05)
                cupom.Pagamentos.Add(new CupomPagamento
                {
                    TipoPagamentoId = "05", // 05 = Crediário
                    ValorTotal = subtotal,
                    ValorPago = subtotal,
                    Troco = 0m
                });

                int cupomId = _dbHelper.SalvarCupom(cupom);
                // A non-positive id reports an error and returns before any emission.
                if (cupomId <= 0)
                {
                    statusUpdater?.AtualizarTexto("Erro ao salvar cupom.", "Red");
                    return (false, "");
                }

                // Emitir NFCe de forma assíncrona
                bool nfceEmitida = false;
                if (emitirNfce)
                {
                    await Task.Delay(100);
                    // Unlike FinalizarVendaAsync, emission errors are not caught here. They reach
                    // the outer catch, which rethrows although the cupom is already saved.
                    nfceEmitida = await Task.Run(() => _fiscalService.EmitirNFCe(cupomId, (texto) =>
                    {
                        statusUpdater?.AtualizarTexto(texto, "Blue");
                        statusUpdater?.ProcessarEventosUI();
                    }));

                    if (nfceEmitida)
                    {
                        if (_fiscalService.UltimaEmissaoFoiContingencia)
                            statusUpdater?.AtualizarTexto("Venda a crediário finalizada — NFC-e em contingência!", "Orange");
                        else
                            statusUpdater?.AtualizarTexto("Venda a crediário finalizada e NFCe autorizada!", "Green");
                    }
                    else
                    {
                        statusUpdater?.AtualizarTexto("Venda finalizada, mas NFCe não foi emitida!", "Orange");
                    }
                    // This two-second pause happens only when emission was attempted.
                    await Task.Delay(2000);
                }

                statusUpdater?.AtualizarTexto("Pronto", "Black");
                // The first element is nfceEmitida, so it is false whenever emission is skipped or
                // fails, even though the cupom was saved.
                return (nfceEmitida, cupom.NumeroCupom);
            }
            catch (Exception erro)
            {
                statusUpdater?.AtualizarTexto($"Erro ao emitir NFCe: {erro.Message}", "Red");
                throw;
            }
        }
    }
}
