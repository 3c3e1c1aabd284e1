/*
 * Closes a delivery order as a POS sale. It rejects orders with items not linked to a local
 * product, turns the order items into sale items and makes sure the cash register is open. It then
 * gathers payment, consumer ID and document type through dialogs and finalizes through the sale
 * service. After a successful sale it records the payment locally, enqueues a "FINALIZAR_PDV" job
 * for the delivery back office, posts the pending sale and optionally prints a fiscal or
 * non-fiscal receipt. The local order update, queue entry and sale post all depend on the coupon
 * number the sale service returns, so they run only after it succeeds.
 */
using System.Windows;
using System.Globalization;
using PDV.Core.Application.DTOs.CupomNaoFiscal;
using PDV.Core.Application.DTOs.Delivery;
using PDV.Core.Application.Services.Interfaces;
using PDV.Core.Domain.Entities;
using PDV.Core.Infrastructure.Configuration;
using PDV.Core.Infrastructure.Data;
using PDV.Core.Infrastructure.External.Fiscal;

namespace PDV.Desktop.Wpf
{
    /// <summary>
    /// Monta venda no caixa (F1) e finaliza no VendaService/FiscalManager a partir do detalhe do pedido delivery.
    /// </summary>
    internal sealed class PedidoDeliveryServico
    {
        private static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");

        private readonly DatabaseHelper _db;
        private readonly ApiClient _api;
        private readonly PDV.Core.Application.Services.PedidoDeliverySyncService _sync;
        /// <summary>
        /// These four services are optional at construction, but FinalizarComPdvAsync refuses to
        /// run unless all four are set, and GarantirCaixaAberto returns false without the cash
        /// service.
        /// </summary>
        private readonly IVendaService? _vendaService;
        private readonly ICaixaService? _caixaService;
        private readonly ICupomNaoFiscalService? _cupomNaoFiscalService;
        private readonly FiscalManager? _fiscalManager;

        public PedidoDeliveryServico(
            DatabaseHelper db,
            ApiClient api,
            PDV.Core.Application.Services.PedidoDeliverySyncService sync,
            IVendaService? vendaService,
            ICaixaService? caixaService,
            ICupomNaoFiscalService? cupomNaoFiscalService,
            FiscalManager? fiscalManager)
        {
            _db = db;
            _api = api;
            _sync = sync;
            _vendaService = vendaService;
            _caixaService = caixaService;
            _cupomNaoFiscalService = cupomNaoFiscalService;
            _fiscalManager = fiscalManager;
        }

        /// <summary>
        /// Every expected failure comes back as (false, message) rather than an exception. Success
        /// returns (true, "") with an empty string, not null. Exceptions thrown inside the
        /// finalization block are caught and returned as their message.
        /// </summary>
        public async Task<(bool ok, string? erro)> FinalizarComPdvAsync(
            Window janela,
            PedidoDeliveryDetalheResponse detalhe,
            int? motoboyId)
        {
            if (_vendaService == null || _fiscalManager == null || _cupomNaoFiscalService == null || _caixaService == null)
                return (false, "Serviços de venda/fiscal não disponíveis.");

            var pedido = detalhe.Pedido;
            if (pedido.Itens == null || pedido.Itens.Count == 0)
                return (false, "O pedido não possui itens para finalizar no PDV.");

            // Todo item do pedido deve virar um item de venda. Item importado do delivery
            // (não vinculado a um produto do cardápio) NÃO pode ser ignorado: a venda ficaria
            // com total menor que o pedido e o cupom sairia adulterado.
            var semVinculo = pedido.Itens
                .Where(i => !i.ProdutoId.HasValue || i.ProdutoId.Value <= 0)
                .ToList();
            // The "0.###" format prints up to three decimals without trailing zeros, so a quantity
            // of 2 shows as "2x" and 1.5 as "1.5x" (with the current culture's separator).
            if (semVinculo.Count > 0)
            {
                return (false,
                    "Estes itens não têm produto vinculado no PDV e ficariam fora da venda:\n\n" +
                    string.Join("\n", semVinculo.Select(i => $"• {i.Quantidade:0.###}x {i.Nome}")) +
                    "\n\nRemova-os e lance os produtos cadastrados ([F2] Adicionar item) antes de finalizar.");
            }

            var itensVenda = MontarItensVenda(pedido);
            if (itensVenda.Count == 0)
                return (false, "Nenhum item do pedido possui produto vinculado no PDV local.");

            var subtotal = itensVenda.Sum(i => i.Subtotal);
            var entrega = pedido.ValorEntrega;
            var descontoDelivery = pedido.Desconto;
            // The order's own total wins when it is positive. Otherwise it is rebuilt, e.g.
            // subtotal 50 + delivery fee 8 - discount 5 = 53. This value is what the payment
            // dialog starts from.
            var esperadoDelivery = pedido.ValorTotal > 0
                ? pedido.ValorTotal
                : subtotal + entrega - descontoDelivery;

            // The register is checked before any payment dialog opens, so the operator is never
            // asked for payment on a closed register.
            if (!GarantirCaixaAberto(janela))
                return (false, "Caixa fechado — operação cancelada.");

            // The preselected payment form comes from the order's payment key. Keys without a
            // mapping, such as "05" or "06", give null and leave the choice to the operator.
            var dlgPag = new FinalizarVendaDialog(esperadoDelivery, null, null, 0m, true, ResolverFormaPagamentoPorKey(pedido.TipoPagamento))
            {
                Owner = janela
            };

            if (dlgPag.ShowDialog() != true)
                return (false, "Finalização cancelada pelo operador.");

            // CPF / tipo documento
            string? cpfCupom = null;
            // Identifying the consumer is optional: cancelling leaves cpfCupom null and the sale
            // continues.
            var dlgCpf = new IdentificarConsumidorDialog(null) { Owner = janela };
            if (dlgCpf.ShowDialog() == true)
                cpfCupom = dlgCpf.CpfCnpj;

            // Unlike the CPF dialog, cancelling the document-type choice aborts the whole
            // finalization.
            var dlgNFCe = new EscolhaTipoVendaDialog(permitirNfceTef: false) { Owner = janela };
            if (dlgNFCe.ShowDialog() != true)
                return (false, "Tipo de documento não selecionado.");

            var emitirNFCe = dlgNFCe.EmitirNFCe;
            var descCupom = dlgPag.ValorDesconto + descontoDelivery;
            var acrCupom = dlgPag.ValorAcrescimo + entrega;
            // Reconciles the cupom with what the operator accepted. The delivery discount is
            // folded into the discount and the delivery fee into the surcharge, and any leftover
            // gap goes to one side. Example: subtotal 50, fee 8, discount 5, final 55 gives a
            // difference of 55 - 53 = 2, so the surcharge becomes 10. A final of 51 gives -2, so
            // the discount becomes 7.
            var diferencaCupom = Math.Round(dlgPag.ValorFinal - (subtotal - descCupom + acrCupom), 2);
            if (diferencaCupom > 0)
                acrCupom += diferencaCupom;
            else if (diferencaCupom < 0)
                descCupom -= diferencaCupom;

            var progresso = new ProgressoNFCeDialog { Owner = janela };
            // The scope is disposed when the method leaves, including the early return after a
            // failed sale and the catch path.
            using var fiscalUi = FiscalUiBridge.BeginScope(janela, progresso);
            try
            {
                progresso.Show();
                IStatusUpdater statusUpdater = new DeliveryStatusUpdater(progresso);

                // The sale service returns whether it succeeded, the coupon number used to look up
                // the persisted cupom, and whether a fiscal document was issued, which later picks
                // the printing path.
                var (sucesso, numeroCupom, foiFiscal) = await _vendaService.FinalizarVendaAsync(
                    itensVenda,
                    dlgPag.FormaPagamentoSelecionada,
                    statusUpdater,
                    emitirNFCe,
                    null,
                    dlgPag.Pagamentos,
                    cpfCupom,
                    dlgPag.Troco,
                    descCupom,
                    acrCupom,
                    null);
                // The progress window is closed right after the sale so the follow-up steps and
                // print prompts are not hidden behind it. The catch block closes it too when an
                // exception occurs earlier.
                progresso.Close();

                if (!sucesso)
                    return (false, "Não foi possível finalizar a venda no PDV.");

                string tipoPagamentoKey = ResolverTipoPagamentoKey(dlgPag.FormaPagamentoSelecionada);
                // Cash entries are matched case-insensitively. The amount handed over is cash plus
                // change, e.g. 40 in cash with 10 change gives 50, sent as trocoPara. It stays
                // null when no cash was used.
                var valorDinheiro = dlgPag.Pagamentos
                    .Where(p => string.Equals(p.FormaPagamento, "Dinheiro", StringComparison.OrdinalIgnoreCase))
                    .Sum(p => p.Valor);
                decimal? valorPagoDinheiro = valorDinheiro > 0
                    ? valorDinheiro + dlgPag.Troco
                    : null;

                var pedidoIdSync = ResolverPedidoIdApi(pedido);
                // The local order is marked "finalizado" right away, whether or not the back
                // office can be reached.
                _db.AtualizarEstadoPedidoDeliveryLocal(pedidoIdSync, "finalizado", tipoPagamentoKey);
                _db.AtualizarPagamentoPedidoDeliveryLocal(
                    pedidoIdSync,
                    tipoPagamentoKey,
                    valorPagoDinheiro,
                    motoboyId ?? pedido.MotoboyId);

                if (pedidoIdSync > 0)
                {
                    // The finalization is always queued first. The immediate sync below only
                    // processes that queue for this order, so the queue remains the record when
                    // the API call fails.
                    _db.DeliveryFilaEnqueue(
                        pedidoIdSync,
                        "FINALIZAR_PDV",
                        null,
                        Newtonsoft.Json.JsonConvert.SerializeObject(new
                        {
                            tipoPagamento = tipoPagamentoKey,
                            motoboyId = motoboyId ?? pedido.MotoboyId,
                            trocoPara = valorPagoDinheiro
                        }));

                    // Processing is attempted only when the API answers the connection check. A
                    // failed sync only logs a warning and does not change the result returned to
                    // the caller.
                    if (await _api.VerificarConexaoAsync())
                    {
                        var (syncOk, syncMsg) = await _sync.ProcessarFilaAsync(_db, pedidoIdSync, null);
                        if (!syncOk && !string.IsNullOrWhiteSpace(syncMsg))
                            Logger.Warning($"Pedido delivery #{pedido.NumeroExibicao}: sync retaguarda pendente — {syncMsg}", nameof(PedidoDeliveryServico));
                    }
                }
                else
                {
                    // With no positive order id, the job is enqueued without attempting any sync.
                    Logger.Warning($"Pedido delivery #{pedido.NumeroExibicao}: ID API indisponível; finalização ficará na fila offline.", nameof(PedidoDeliveryServico));
                    _db.DeliveryFilaEnqueue(
                        pedido.Id,
                        "FINALIZAR_PDV",
                        null,
                        Newtonsoft.Json.JsonConvert.SerializeObject(new
                        {
                            tipoPagamento = tipoPagamentoKey,
                            motoboyId = motoboyId ?? pedido.MotoboyId,
                            trocoPara = valorPagoDinheiro
                        }));
                }

                // The order's own id is used when positive. Otherwise it is looked up by its
                // display number, when that number parses as an integer.
                var pedidoIdLocal = pedido.Id;
                if (pedidoIdLocal <= 0 && int.TryParse(pedido.NumeroExibicao, out var numDelivery))
                    pedidoIdLocal = _db.BuscarPedidoDeliveryIdPorNumeroLocal(numDelivery) ?? pedidoIdLocal;

                // Persiste o cupom antes do POST: ao fechar (ou crash/queda de rede) entre os dois
                // passos, o cupom pendente garante que a vendas-pdv será enfileirada pelo F5.
                var cupomIdSync = _db.BuscarCupomIdPorNumero(numeroCupom);
                // The pending sale is posted only when the cupom was found and the order id is
                // known. A found cupom without an order id only logs a warning.
                if (cupomIdSync.HasValue && pedidoIdLocal > 0)
                {
                    // The reconciled discount and surcharge are passed so the back-office sale
                    // matches the printed cupom.
                    var vendaSync = Sincronizacao.MontarVendaPendente(
                        _db.BuscarCupomCompleto(cupomIdSync.Value),
                        Sessao.UsuarioID,
                        descCupom,
                        acrCupom);
                    // A blank client name is replaced by "Consumidor Final".
                    vendaSync.cliente_nome = string.IsNullOrWhiteSpace(pedido.ClienteNome) ? "Consumidor Final" : pedido.ClienteNome;
                    vendaSync.cliente_id = pedido.ClienteId;
                    vendaSync.pedido_delivery_id = pedidoIdLocal;
                    vendaSync.observacao = $"Pedido delivery #{pedido.NumeroExibicao}";
                    _db.EnriquecerVendaComDadosFiscaisNfce(vendaSync, cupomIdSync.Value);
                    // A failed post only logs a warning. Finalization still counts as successful.
                    if (!await _api.PostVendaPendenteAsync(vendaSync, cupomIdSync.Value))
                        Logger.Warning("Venda delivery: sync vendas-pdv falhou; cupom ficará pendente no F5.", nameof(PedidoDeliveryServico));
                }
                else if (cupomIdSync.HasValue && pedidoIdLocal <= 0)
                {
                    Logger.Warning("Venda delivery: pedido ainda não sincronizado; cupom sem pedido_delivery_id.", nameof(PedidoDeliveryServico));
                }

                // Short-circuit: when the settings say no confirmation is needed for this kind of
                // document, printing happens without asking. Otherwise the operator decides.
                var imprimir = !FiscalSettings.DeveConfirmarImpressaoNfce(foiFiscal)
                    || DialogHelper.Confirmar(janela, "Impressão", "Deseja imprimir o cupom?", confirmarLabel: "Imprimir", cancelarLabel: "Não");
                if (imprimir)
                {
                    var progImp = new ProgressoNFCeDialog { Owner = janela };
                    // Printing errors are shown to the operator but do not turn the finished sale
                    // into a failure.
                    try
                    {
                        progImp.Atualizar(foiFiscal ? "Imprimindo NFC-e..." : "Imprimindo cupom...");
                        progImp.Show();

                        if (foiFiscal)
                        {
                            // Printing runs on a worker thread so the progress window stays
                            // responsive.
                            await Task.Run(() => _fiscalManager.ImprimirUltimaNfcePreparada());
                        }
                        else
                        {
                            // The non-fiscal receipt is rebuilt from the local sale items and the
                            // reconciled amounts, not read back from the database.
                            await Task.Run(() => ImprimirCupomNaoFiscal(
                                itensVenda,
                                dlgPag.ValorFinal,
                                dlgPag.Pagamentos,
                                dlgPag.FormaPagamentoSelecionada,
                                dlgPag.Troco,
                                numeroCupom,
                                descCupom,
                                acrCupom));
                        }
                    }
                    catch (Exception ex)
                    {
                        DialogHelper.Erro(janela, "Impressão", ex.Message);
                    }
                    finally
                    {
                        progImp.Close();
                    }
                }

                return (true, "");
            }
            catch (Exception ex)
            {
                progresso.Close();
                return (false, ex.Message);
            }
        }

        /// <summary>
        /// Builds one sale item per order item that has a positive product id and skips the rest.
        /// The caller has already rejected orders containing such items.
        /// </summary>
        private List<ItemVenda> MontarItensVenda(PedidoDeliveryResumoDto pedido)
        {
            var itens = new List<ItemVenda>();
            foreach (var item in pedido.Itens)
            {
                if (!item.ProdutoId.HasValue || item.ProdutoId.Value <= 0)
                    continue;

                // A zero or negative quantity is treated as 1.
                var qtd = item.Quantidade > 0 ? item.Quantidade : 1m;
                // The unit price is derived from the order line total so quantity times price
                // reproduces it, e.g. SubTotal 30 over 3 units gives 10.
                var valorUnit = qtd > 0 ? item.SubTotal / qtd : item.ValorUnitario;
                var prodBase = _db.BuscarProdutoPorId(item.ProdutoId.Value);
                // When the product is not in the local database, a minimal product with unit "UN"
                // and no tax fields is used so the line still enters the sale.
                if (prodBase == null)
                {
                    itens.Add(new ItemVenda(new Produto
                    {
                        Id = item.ProdutoId.Value,
                        Nome = item.Nome ?? "Produto",
                        Unidade = "UN",
                        ValorUnitario = valorUnit.ToString(CultureInfo.InvariantCulture)
                    }, qtd));
                    continue;
                }

                var produto = new Produto
                {
                    Id = prodBase.Id,
                    Nome = !string.IsNullOrWhiteSpace(item.Nome) ? item.Nome : prodBase.Nome,
                    CodigoBarras = prodBase.CodigoBarras ?? string.Empty,
                    Unidade = prodBase.Unidade ?? "UN",
                    ValorUnitario = valorUnit.ToString(CultureInfo.InvariantCulture),
                    Ncm = prodBase.Ncm,
                    CfopEstadual = prodBase.CfopEstadual,
                    PercIcms = prodBase.PercIcms,
                    CstCsosn = prodBase.CstCsosn,
                    GerenciarEstoque = prodBase.GerenciarEstoque,
                    VariacaoId = item.VariacaoId,
                    StrGrade = item.VariacaoId.HasValue
                        ? _db.ListarVariacoesProduto(prodBase.Id).FirstOrDefault(v => v.Id == item.VariacaoId.Value)?.Descricao
                        : prodBase.StrGrade
                };

                itens.Add(new ItemVenda(produto, qtd));
            }

            return itens;
        }

        /// <summary>
        /// Returns the order id when positive. Otherwise it looks the id up by the numeric display
        /// number, and falls back to the original non-positive id when the number does not parse or
        /// nothing is found.
        /// </summary>
        private int ResolverPedidoIdApi(PedidoDeliveryResumoDto pedido)
        {
            if (pedido.Id > 0)
                return pedido.Id;

            if (int.TryParse(pedido.NumeroExibicao, out var numero))
                return _db.BuscarPedidoDeliveryIdPorNumeroLocal(numero) ?? pedido.Id;

            return pedido.Id;
        }

        /// <summary>
        /// Maps payment names to codes. "TEF POS" shares "03" with credit card, and any unknown
        /// name falls back to "01" (cash).
        /// </summary>
        private static string ResolverTipoPagamentoKey(string formaPagamento) => formaPagamento switch
        {
            "Dinheiro" => "01",
            "Cheque" => "02",
            "Cartão de Crédito" => "03",
            "TEF POS" => "03",
            "Cartão de Débito" => "04",
            "Crédito Loja" => "05",
            "Crediário" => "06",
            "PIX" => "17",
            _ => "01"
        };

        /// <summary>
        /// Not an exact inverse of ResolverTipoPagamentoKey: "05" and "06" map to null here.
        /// </summary>
        private static string? ResolverFormaPagamentoPorKey(string? key) => key switch
        {
            "01" => "Dinheiro",
            "02" => "Cheque",
            "03" => "Cartão de Crédito",
            "04" => "Cartão de Débito",
            "17" => "PIX",
            _ => null
        };

        /// <summary>
        /// Returns false with no cash service or no logged-in user, and true if the register is
        /// already open. Otherwise it asks the operator, shows the opening dialog and returns the
        /// cash service's result for opening it.
        /// </summary>
        private bool GarantirCaixaAberto(Window janela)
        {
            if (_caixaService == null) return false;
            if (Sessao.UsuarioID <= 0) return false;
            if (_caixaService.VerificarCaixaAberto(Sessao.UsuarioID)) return true;

            if (!DialogHelper.Confirmar(janela, "Caixa fechado",
                    "O caixa está FECHADO.\n\nPara finalizar com cupom fiscal é necessário abrir o caixa.",
                    confirmarLabel: "Abrir caixa", cancelarLabel: "Não"))
                return false;

            var dlgCaixa = new AbrirCaixaDialog { Owner = janela };
            if (dlgCaixa.ShowDialog() != true) return false;

            return _caixaService.AbrirCaixa(Sessao.UsuarioID, dlgCaixa.ValorAbertura, dlgCaixa.Observacao);
        }

        /// <summary>
        /// Does nothing when the service is missing or there are no items.
        /// </summary>
        private void ImprimirCupomNaoFiscal(
            List<ItemVenda> itens,
            decimal total,
            List<PagamentoItem>? pagamentos,
            string formaPrincipal,
            decimal troco,
            string? numeroCupom,
            decimal desconto,
            decimal acrescimo)
        {
            if (_cupomNaoFiscalService == null || itens.Count == 0) return;

            var dto = new CupomNaoFiscalDTO
            {
                CodigoVenda = numeroCupom,
                DataVenda = DateTime.Now,
                Subtotal = itens.Sum(iv => iv.Subtotal),
                Desconto = desconto,
                Acrescimo = acrescimo,
                Total = total,
                Troco = troco,
                ValorRecebido = troco > 0 ? total + troco : 0
            };

            foreach (var item in itens)
            {
                dto.Itens.Add(new CupomNaoFiscalItemDTO
                {
                    ProdutoId = item.Produto.Id,
                    ProdutoNome = item.Produto.Nome ?? "",
                    Quantidade = item.Quantidade,
                    ValorUnitario = decimal.TryParse(item.Produto.ValorUnitario, NumberStyles.Any, CultureInfo.InvariantCulture, out var v) ? v : 0,
                    Subtotal = item.Subtotal
                });
            }

            // Split payments are listed one by one. Without them, a single line with the main
            // payment form covers the whole total.
            if (pagamentos != null && pagamentos.Count > 0)
            {
                foreach (var p in pagamentos)
                {
                    dto.Pagamentos.Add(new CupomNaoFiscalPagamentoDTO
                    {
                        TipoPagamentoNome = p.FormaPagamento,
                        Valor = p.Valor
                    });
                }
            }
            else
            {
                dto.Pagamentos.Add(new CupomNaoFiscalPagamentoDTO
                {
                    TipoPagamentoNome = formaPrincipal,
                    Valor = total
                });
            }

            _cupomNaoFiscalService.Imprimir(dto);
        }

        /// <summary>Adapta ProgressoNFCeDialog para a interface IStatusUpdater do Core.</summary>
        private sealed class DeliveryStatusUpdater : IStatusUpdater
        {
            private readonly ProgressoNFCeDialog _dialog;

            public DeliveryStatusUpdater(ProgressoNFCeDialog dialog) => _dialog = dialog;

            public void AtualizarTexto(string texto) => _dialog.Atualizar(texto);
            /// <summary>
            /// The colour argument is ignored, and ProcessarEventosUI does nothing, because the
            /// progress dialog only shows text.
            /// </summary>
            public void AtualizarTexto(string texto, string cor) => _dialog.Atualizar(texto);
            public void ProcessarEventosUI() { }
        }
    }
}
