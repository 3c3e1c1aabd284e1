/*
 * Finishes the sale of a table order (comanda) once it has been paid. It turns the comanda items
 * into sale items, checks that the cash register is open, then runs one of three follow-up flows:
 * store credit (crediário), a single card payment through TEF, or the regular sale service. Each
 * flow asks for an optional consumer CPF/CNPJ, asks whether to issue an NFC-e, and offers to print
 * either the authorized NFC-e or a non-fiscal receipt. Each flow returns a ResultadoCupomMesa that
 * either blocks the payment or releases the table with a success flag and an optional warning. The
 * file also handles cancelling a comanda, manual sync and table generation, all of which update
 * the shared _db, _api, _comandaAtiva, _comandas and _mesas state.
 */
using System.Windows.Forms;
using PDV.Core.Application.DTOs.CupomNaoFiscal;
using PDV.Core.Application.Services;
using PDV.Core.Application.Services.Interfaces;
using PDV.Core.Domain.Entities;
using PDV.Core.DTOs;
using PDV.Desktop.Forms.Floating;
using System.Globalization;
using PDV.Desktop.Wpf;
using PDV.Core.Infrastructure.Data;

namespace PDV.Desktop.Forms.Mesas;

using Newtonsoft.Json;
using PDV.Core.Application.Services;
using PDV.Core.Domain.Entities;
using PDV.Core.DTOs;
using PDV.Desktop.Forms.Mesas;

public partial class FormMesas : FormLayoutPadrao
{
    /// <summary>
    /// Antes de tratar a comanda como inexistente no servidor, tenta enviar a fila local (evita cancelar um pedido
    /// que acabou de ser registado e ainda não chegou ao outro PDV).
    /// </summary>
    private async Task TentarSincronizarFilaBestEffortMesasAsync()
    {
        // The returned message is discarded, and only the success flag decides whether a status
        // warning is shown. A failed send therefore never stops the caller, but an exception
        // thrown by the call is not caught here and reaches the caller.
        var (ok, _) = await _api.ProcessarFilaMesasAsync(_db);
        if (!ok)
            SetStatus("⚠ Retaguarda indisponível — continuando no PDV");
    }

    /// <summary>
    /// Verifica se o caixa está aberto e se houver Sessao válida; do contrário força abertura do caixa.
    /// </summary>
    private bool GarantirCaixaAbertoParaMesas()
    {
        // With no cash service the method returns false without any message, so callers treat the
        // register as not open.
        if (_caixaService == null)
            return false;

        // A user id of zero or less means no identified user, so the register check cannot be done
        // for anyone.
        if (Sessao.UsuarioID <= 0)
        {
            MessageBox.Show(
                "Não é possível verificar o caixa — usuário não identificado.",
                "Caixa",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return false;
        }

        // If the register is already open for this user, the method returns at once without
        // showing any dialog.
        if (_caixaService.VerificarCaixaAberto(Sessao.UsuarioID))
            return true;

        // The notice has only an OK button, so the flow always goes on to the register-opening
        // dialog.
        var mr = MessageBox.Show(
            "O caixa está FECHADO.\n\nPara emitir cupom fiscal é necessário abrir o caixa.\n\nClique OK para abrir o caixa agora.",
            "Caixa fechado",
            MessageBoxButtons.OK,
            MessageBoxIcon.Warning);

        // ShowDialog on this WPF dialog returns a nullable bool, and GetValueOrDefault treats both
        // null and false as a cancel.
        var abrirForm = new PDV.Desktop.Wpf.AbrirCaixaDialog();
        if (!abrirForm.ShowDialog().GetValueOrDefault())
            return false;

        // The result is whatever AbrirCaixa reports, using the amount and note typed into the
        // dialog.
        return _caixaService.AbrirCaixa(Sessao.UsuarioID, abrirForm.ValorAbertura, abrirForm.Observacao);
    }

    /// <summary>
    /// Builds one ItemVenda per comanda item and derives the unit price as the item subtotal
    /// divided by its quantity. A quantity of zero or less is replaced by 1, so the whole subtotal
    /// becomes the unit price. For example, SubTotal 25 with Quantidade 2 gives a unit price of
    /// 12.5.
    /// </summary>
    private List<ItemVenda> MontarItensVendaDaComanda(Comanda c)
    {
        var itensVenda = new List<ItemVenda>();
        foreach (var ci in c.Itens)
        {
            var qtd = ci.Quantidade > 0 ? ci.Quantidade : 1m;
            var precoUnit = qtd > 0 ? ci.SubTotal / qtd : 0m;
            // When the product exists in the local database, its barcode, scale, reference,
            // sequence and stock fields are copied into the sale item. The comanda's own name and
            // unit still win whenever they are not blank.
            var produtoCanonico = _db.BuscarProdutoPorId(ci.ProdutoId);
            Produto prod;
            if (produtoCanonico != null)
            {
                // The price is written with six decimals in invariant culture, then trailing zeros
                // and the dot are trimmed. So 12.5 becomes "12.500000" and then "12.5", and 10
                // becomes "10.000000", then "10.", then "10".
                prod = new Produto
                {
                    Id = produtoCanonico.Id,
                    Nome = string.IsNullOrWhiteSpace(ci.ProdutoNome) ? produtoCanonico.Nome : ci.ProdutoNome,
                    CodigoBarras = produtoCanonico.CodigoBarras ?? "",
                    Unidade = string.IsNullOrWhiteSpace(ci.Unidade) ? (produtoCanonico.Unidade ?? "UN") : ci.Unidade,
                    ValorUnitario = precoUnit.ToString("F6", CultureInfo.InvariantCulture).TrimEnd('0').TrimEnd('.'),
                    BalancaPdv = produtoCanonico.BalancaPdv,
                    ReferenciaBalanca = produtoCanonico.ReferenciaBalanca,
                    Referencia = produtoCanonico.Referencia,
                    NumeroSequencial = produtoCanonico.NumeroSequencial,
                    GerenciarEstoque = produtoCanonico.GerenciarEstoque,
                    Estoque = produtoCanonico.Estoque
                };
            }
            else
            {
                // Fallback for products not found locally. It carries only the id, the name
                // (default "Produto"), the unit (default "UN") and the invariant price string,
                // with no trimming.
                prod = new Produto
                {
                    Id = ci.ProdutoId,
                    Nome = string.IsNullOrWhiteSpace(ci.ProdutoNome) ? "Produto" : ci.ProdutoNome,
                    CodigoBarras = "",
                    Unidade = string.IsNullOrWhiteSpace(ci.Unidade) ? "UN" : ci.Unidade,
                    ValorUnitario = precoUnit.ToString(CultureInfo.InvariantCulture)
                };
            }

            itensVenda.Add(new ItemVenda(prod, qtd));
        }

        return itensVenda;
    }

    /// <summary>
    /// Fluxo NFC-e / cupom / TEF / crediário alinhado ao PDV principal.
    /// </summary>
    private async Task<MesaApiErros.ResultadoCupomMesa> ExecutarFluxoPosFinalizarVendaMesasAsync(
        List<ItemVenda> itensVenda,
        decimal subtotalItens,
        decimal taxaValor,
        decimal totalComDesconto,
        decimal trocoCliente,
        decimal valorDescontoCupom,
        decimal acrescimoTotalCupom,
        string formaPrincipal,
        List<PagamentoItem> pagamentosMultiplos)
    {
        // If any of the three services is missing, the table is released with success false and a
        // warning, and no dialog is shown.
        if (_vendaService == null || _fiscalManager == null || _cupomNaoFiscalService == null)
        {
            return MesaApiErros.ResultadoCupomMesa.LiberarMesa(false,
                "Pagamento recebido. Cupom fiscal não foi emitido — verifique o histórico de vendas.");
        }

        // The CPF/CNPJ is optional, and cancelling the dialog leaves it null while the sale goes
        // on.
        string? cpfCnpjConsumidor = null;
        using (var formCpf = new FormInformarCpf())
        {
            if (formCpf.ShowDialog(this) == DialogResult.OK)
                cpfCnpjConsumidor = formCpf.CpfCnpj;
        }

        // A crediário entry anywhere in the payment list selects this path ahead of TEF and the
        // regular flow, even when other payment forms are mixed in.
        if (pagamentosMultiplos.Any(p => p.FormaPagamento == "Crediário"))
        {
            // Cancelling the crediário form blocks the payment, unlike the later cancellations,
            // which release the table with success false.
            using var formCrediario = new FormFinalizacaoCrediario(_db, subtotalItens, itensVenda, Sessao.UsuarioID);
            if (formCrediario.ShowDialog(this) != DialogResult.OK)
                return MesaApiErros.ResultadoCupomMesa.BloquearPagamento();

            using var escolhaTipo = new FormEscolhaTipoVenda();
            if (escolhaTipo.ShowDialog(this) != DialogResult.OK)
                return MesaApiErros.ResultadoCupomMesa.LiberarMesa(false);

            var emitirNfceCrediario = escolhaTipo.EmitirNFCe;
            var statusUpdaterCrediario = new MesasFormStatusUpdater(this);

            try
            {
                // Saves the crediário sale and, if chosen, sends the NFC-e. The returned message
                // is also used as the receipt code when a non-fiscal receipt is printed.
                var (fiscalOk, nfceMsg) = await _vendaService.SalvarCupomCrediarioEEmitirNFCeAsync(
                    itensVenda,
                    (decimal)subtotalItens,
                    statusUpdaterCrediario,
                    emitirNfceCrediario,
                    cpfCnpjConsumidor,
                    valorDescontoCupom,
                    acrescimoTotalCupom);

                // An empty message is treated as the sale not having been recorded, so the table
                // is released with success false.
                if (string.IsNullOrEmpty(nfceMsg))
                    return MesaApiErros.ResultadoCupomMesa.LiberarMesa(false,
                        "Pagamento recebido. Cupom fiscal não foi emitido — verifique o histórico de vendas.");

                // The warning is set only when an NFC-e was requested and not authorized, so
                // choosing no NFC-e never raises it.
                var msgNfceFalhou = emitirNfceCrediario && !fiscalOk
                    ? "NFC-e não transmitida à SEFAZ. Reenvie pelo Histórico NFC-e quando possível."
                    : null;

                // Change is passed as 0 because crediário sales have no cash change here.
                using (var formConfirm = new FormConfirmarImpressao(totalComDesconto, nfceMsg, 0, mensagemSucesso: fiscalOk ? "NFCe autorizada com sucesso!" : null,
                    desconto: valorDescontoCupom, acrescimo: acrescimoTotalCupom))
                {
                    if (formConfirm.ShowDialog(this) == DialogResult.OK && formConfirm.Imprimir)
                    {
                        // An authorized NFC-e is printed from the last prepared document.
                        // Otherwise a non-fiscal receipt is printed that lists the installments of
                        // the client picked in the crediário form.
                        if (fiscalOk)
                        {
                            try
                            {
                                _fiscalManager.ImprimirUltimaNfcePreparada();
                            }
                            catch (Exception exImp)
                            {
                                MessageBox.Show("Erro ao imprimir cupom fiscal: " + exImp.Message, "Impressão",
                                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            }
                        }
                        else
                        {
                            ImprimirCupomNaoFiscalCrediarioMesas(
                                itensVenda,
                                totalComDesconto,
                                formCrediario.ClienteNomeSelecionado,
                                formCrediario.ParcelasParaCupom,
                                nfceMsg,
                                valorDescontoCupom,
                                acrescimoTotalCupom);
                        }
                    }
                }

                // Success is true even when the NFC-e failed, and the failure reaches the caller
                // only through the warning text.
                return MesaApiErros.ResultadoCupomMesa.LiberarMesa(true, msgNfceFalhou);
            }
            catch (Exception ex)
            {
                // An exception from the save call or the dialogs releases the table with success
                // false and appends the exception text to the standard warning.
                return MesaApiErros.ResultadoCupomMesa.LiberarMesa(false,
                    "Pagamento recebido. Cupom fiscal não foi emitido — verifique o histórico de vendas.\n\n" + ex.Message);
            }
        }

        var statusUpdater = new MesasFormStatusUpdater(this);
        // TEF is used only with exactly one payment, a card or POS payment form, TEF enabled and a
        // finalizer present. For example, two payments that include "Cartão de Crédito" go to the
        // regular flow instead.
        var tefPagamentoUnico = pagamentosMultiplos.Count == 1;
        var modalidadeTef = formaPrincipal == "TEF POS" || formaPrincipal == "Cartão de Crédito" || formaPrincipal == "Cartão de Débito";

        if (tefPagamentoUnico && modalidadeTef && TefHabilitado && _finalizadorTefPos != null)
        {
            // The receipt number is generated before the NFC-e question and handed to the TEF
            // finalizer.
            var cupomTefMesa = Uteis.GerarNumeroCupom(_db);
            bool emitirNfceCrediario;
            using (var escolhaTipo = new FormEscolhaTipoVenda())
            {
                if (escolhaTipo.ShowDialog(this) != DialogResult.OK)
                    return MesaApiErros.ResultadoCupomMesa.LiberarMesa(false);
                emitirNfceCrediario = escolhaTipo.EmitirNFCe;
            }

            // The callback simply returns the choice captured from the dialog.
            Func<bool> gerarNfceCallback = () => emitirNfceCrediario;

            try
            {
                Cursor = Cursors.WaitCursor;
                var (finalizarOk, nfceMsg, errorMessage, nfceAutorizada) = await _finalizadorTefPos.FinalizarVendaComTefAsync(
                    itensVenda,
                    totalComDesconto,
                    formaPrincipal,
                    cupomTefMesa,
                    gerarNfceCallback,
                    statusUpdater,
                    cpfCnpjConsumidor,
                    0,
                    0,
                    0);

                // A non-null error means the card transaction was not authorized. The payment is
                // blocked so the table stays open and the operator can try again.
                if (errorMessage != null)
                {
                    Cursor = Cursors.Default;
                    MessageBox.Show("Transação TEF não autorizada.\n\n" + errorMessage, "TEF", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return MesaApiErros.ResultadoCupomMesa.BloquearPagamento();
                }

                // The print offer is made only when the sale was finalized. Change is passed as 0
                // to the confirmation form.
                if (finalizarOk)
                {
                    var msgNfceMesa = nfceAutorizada ? "NFCe autorizada com sucesso!" : null;
                    using var formConfirm = new FormConfirmarImpressao(totalComDesconto, nfceMsg, 0, msgNfceMesa, valorDescontoCupom, acrescimoTotalCupom);
                    if (formConfirm.ShowDialog(this) == DialogResult.OK && formConfirm.Imprimir)
                    {
                        if (nfceAutorizada)
                        {
                            try
                            {
                                _fiscalManager.ImprimirUltimaNfcePreparada();
                            }
                            catch (Exception exImp)
                            {
                                MessageBox.Show("Erro ao imprimir cupom fiscal: " + exImp.Message, "Impressão",
                                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            }
                        }
                        else
                        {
                            ImprimirCupomNaoFiscalSimplesMesas(itensVenda, totalComDesconto, formaPrincipal, trocoCliente,
                                nfceMsg, valorDescontoCupom, acrescimoTotalCupom);
                        }
                    }
                }

                // The NFC-e warning applies only to a finalized sale where an NFC-e was requested
                // but not authorized.
                var msgNfceFalhouTef = finalizarOk && emitirNfceCrediario && !nfceAutorizada
                    ? "NFC-e não transmitida à SEFAZ. Reenvie pelo Histórico NFC-e quando possível."
                    : null;

                // A failed finalization without a TEF error message releases the table with
                // success false.
                if (!finalizarOk)
                    return MesaApiErros.ResultadoCupomMesa.LiberarMesa(false,
                        "Pagamento recebido. Cupom fiscal não foi emitido — verifique o histórico de vendas.");

                return MesaApiErros.ResultadoCupomMesa.LiberarMesa(true, msgNfceFalhouTef);
            }
            catch (FinalizadorTefException ex)
            {
                // A TEF finalizer failure offers to finish without TEF. Answering No blocks the
                // payment.
                Cursor = Cursors.Default;
                var resultFallback = MessageBox.Show(
                    "Erro ao processar transação TEF.\n\n" + ex.Message + "\n\nDeseja continuar sem TEF?",
                    "Erro TEF",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning);
                if (resultFallback != DialogResult.Yes)
                    return MesaApiErros.ResultadoCupomMesa.BloquearPagamento();
                // The NFC-e choice is asked again here and overwrites the earlier answer.
                using (var detalheVenda = new FormEscolhaTipoVenda())
                {
                    if (detalheVenda.ShowDialog(this) != DialogResult.OK)
                        return MesaApiErros.ResultadoCupomMesa.LiberarMesa(false);
                    emitirNfceCrediario = detalheVenda.EmitirNFCe;
                }
                // Finishes the sale through the finalizer without TEF, using the same items,
                // payment form and consumer document.
                var (fallbackOk, fallbackNfceMensagem, fallbackNfceAutorizada) = await _finalizadorTefPos.FinalizarVendaSemTefAsync(
                    itensVenda,
                    formaPrincipal,
                    emitirNfceCrediario,
                    statusUpdater,
                    cpfCnpjConsumidor,
                    0,
                    0,
                    0);
                // If the fallback fails, the table is released with success false and the standard
                // warning.
                if (!fallbackOk)
                    return MesaApiErros.ResultadoCupomMesa.LiberarMesa(false,
                        "Pagamento recebido. Cupom fiscal não foi emitido — verifique o histórico de vendas.");

                var msgNfceFB = fallbackNfceAutorizada ? "NFCe autorizada com sucesso!" : null;
                using (var formConfirmFB = new FormConfirmarImpressao(totalComDesconto, fallbackNfceMensagem, 0, msgNfceFB, valorDescontoCupom, acrescimoTotalCupom))
                {
                    if (formConfirmFB.ShowDialog(this) == DialogResult.OK && formConfirmFB.Imprimir)
                    {
                        if (fallbackNfceAutorizada)
                        {
                            try
                            {
                                _fiscalManager.ImprimirUltimaNfcePreparada();
                            }
                            catch (Exception exImp)
                            {
                                MessageBox.Show("Erro ao imprimir cupom fiscal: " + exImp.Message, "Impressão",
                                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            }
                        }
                        else
                            ImprimirCupomNaoFiscalSimplesMesas(itensVenda, totalComDesconto, formaPrincipal, 0m,
                                fallbackNfceMensagem, valorDescontoCupom, acrescimoTotalCupom);
                    }
                }

                // The NFC-e warning is set when the new choice requested an NFC-e that was not
                // authorized.
                var msgNfceFbFalhou = emitirNfceCrediario && !fallbackNfceAutorizada
                    ? "NFC-e não transmitida à SEFAZ. Reenvie pelo Histórico NFC-e quando possível."
                    : null;
                return MesaApiErros.ResultadoCupomMesa.LiberarMesa(true, msgNfceFbFalhou);
            }
            catch (Exception ex)
            {
                // Any other exception releases the table with success false and includes the
                // exception text.
                Cursor = Cursors.Default;
                return MesaApiErros.ResultadoCupomMesa.LiberarMesa(false,
                    "Pagamento recebido. Cupom fiscal não foi emitido — verifique o histórico de vendas.\n\n" + ex.Message);
            }
            finally
            {
                // The finally block resets the cursor on every exit from the TEF path, including
                // the early returns.
                Cursor = Cursors.Default;
            }
        }

        // Regular path for every case not taken above, such as non-card forms, several payments,
        // or TEF being unavailable.
        bool emitirNfceSemTef;
        try
        {
            using (var escolhaForm = new FormEscolhaTipoVenda())
            {
                escolhaForm.StartPosition = FormStartPosition.CenterParent;
                if (escolhaForm.ShowDialog(this) != DialogResult.OK)
                    return MesaApiErros.ResultadoCupomMesa.LiberarMesa(false);
                emitirNfceSemTef = escolhaForm.EmitirNFCe;
            }

            Cursor = Cursors.WaitCursor;

            // Passes the full payment list and the change amount so the sale service records the
            // mixed payments.
            var (ok, nfceMensagem, nfceAutorizada) = await _vendaService.FinalizarVendaAsync(
                itensVenda,
                formaPrincipal,
                statusUpdater,
                emitirNfceSemTef,
                null,
                pagamentosMultiplos,
                cpfCnpjConsumidor,
                trocoCliente,
                valorDescontoCupom,
                acrescimoTotalCupom);

            // A failed sale releases the table with success false and skips the print offer.
            if (!ok)
                return MesaApiErros.ResultadoCupomMesa.LiberarMesa(false,
                    "Pagamento recebido. Cupom fiscal não foi emitido — verifique o histórico de vendas.");

            var msgNfceMesa = nfceAutorizada ? "NFCe autorizada com sucesso!" : null;
            using (var formConfirm = new FormConfirmarImpressao(totalComDesconto, nfceMensagem,
                trocoCliente, msgNfceMesa, valorDescontoCupom, acrescimoTotalCupom))
            {
                if (formConfirm.ShowDialog(this) == DialogResult.OK && formConfirm.Imprimir)
                {
                    if (nfceAutorizada)
                    {
                        try
                        {
                            _fiscalManager.ImprimirUltimaNfcePreparada();
                        }
                        catch (Exception exImp)
                        {
                            MessageBox.Show("Erro ao imprimir cupom fiscal: " + exImp.Message, "Impressão",
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                    }
                    else if (pagamentosMultiplos.Count > 1)
                    {
                        // With more than one payment, the receipt gets one payment line per entry
                        // instead of a single line for the main form.
                        ImprimirCupomNaoFiscalMultiploMesas(
                            itensVenda,
                            totalComDesconto,
                            pagamentosMultiplos,
                            trocoCliente,
                            nfceMensagem,
                            valorDescontoCupom,
                            acrescimoTotalCupom);
                    }
                    else
                    {
                        ImprimirCupomNaoFiscalSimplesMesas(
                            itensVenda,
                            totalComDesconto,
                            formaPrincipal,
                            trocoCliente,
                            nfceMensagem,
                            valorDescontoCupom,
                            acrescimoTotalCupom);
                    }
                }
            }

            // The warning is raised only when an NFC-e was chosen and not authorized.
            var msgNfceFalhou2 = emitirNfceSemTef && !nfceAutorizada
                ? "NFC-e não transmitida à SEFAZ. Reenvie pelo Histórico NFC-e quando possível."
                : null;
            return MesaApiErros.ResultadoCupomMesa.LiberarMesa(true, msgNfceFalhou2);
        }
        catch (Exception ex)
        {
            Cursor = Cursors.Default;
            return MesaApiErros.ResultadoCupomMesa.LiberarMesa(false,
                "Pagamento recebido. Cupom fiscal não foi emitido — verifique o histórico de vendas.\n\n" + ex.Message);
        }
        finally
        {
            // Resets the cursor on every exit, including the early return after the sale-type
            // dialog is cancelled.
            Cursor = Cursors.Default;
        }
    }

    /// <summary>
    /// Shared builder for the three non-fiscal receipt printers; callers add the payment lines
    /// afterwards. The subtotal is the sum of the item subtotals. ValorRecebido is total plus
    /// change only when change is positive, otherwise 0. For example, total 47 with change 3 gives
    /// 50 received.
    /// </summary>
    private global::PDV.Core.Application.DTOs.CupomNaoFiscal.CupomNaoFiscalDTO MontarDadosCupomNaoFiscalMesas(
        List<ItemVenda> itens,
        decimal total,
        string? clienteNome,
        decimal troco,
        string codigoVenda,
        decimal desconto,
        decimal acrescimo)
    {
        var subtotal = itens.Sum(iv => iv.Subtotal);
        var dto = new global::PDV.Core.Application.DTOs.CupomNaoFiscal.CupomNaoFiscalDTO
        {
            CodigoVenda = codigoVenda,
            DataVenda = DateTime.Now,
            Subtotal = subtotal,
            Desconto = desconto,
            Acrescimo = acrescimo,
            Total = total,
            ClienteNome = clienteNome,
            Troco = troco,
            ValorRecebido = troco > 0 ? (total + troco) : 0
        };
        foreach (var iv in itens)
        {
            // Parses the price string written by MontarItensVendaDaComanda back to a decimal in
            // invariant culture. An unparsable value becomes 0.
            var valorUnit = decimal.TryParse(iv.Produto.ValorUnitario, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var u) ? u : 0m;
            dto.Itens.Add(new global::PDV.Core.Application.DTOs.CupomNaoFiscal.CupomNaoFiscalItemDTO
            {
                ProdutoId = iv.Produto.Id,
                ProdutoNome = iv.Produto.Nome ?? "",
                Quantidade = iv.Quantidade,
                ValorUnitario = valorUnit,
                Subtotal = iv.Subtotal
            });
        }
        return dto;
    }

    private void ImprimirCupomNaoFiscalSimplesMesas(
        List<ItemVenda> itens,
        decimal total,
        string? formaPagamento,
        decimal troco,
        string? numeroCupom,
        decimal desconto,
        decimal acrescimo)
    {
        // Returns silently when there is no receipt service or no items.
        if (_cupomNaoFiscalService == null || itens.Count == 0) return;
        try
        {
            // Without a receipt number, the current time in ddMMyyyyHHmmss format is used as the
            // code.
            var codigoParaCupom = !string.IsNullOrEmpty(numeroCupom) ? numeroCupom! : DateTime.Now.ToString("ddMMyyyyHHmmss");
            var dto = MontarDadosCupomNaoFiscalMesas(itens, total, null, troco, codigoParaCupom, desconto, acrescimo);
            // Adds a single payment line for the whole total, named "Dinheiro" when no form is
            // given.
            dto.Pagamentos.Add(new global::PDV.Core.Application.DTOs.CupomNaoFiscal.CupomNaoFiscalPagamentoDTO
            {
                TipoPagamentoNome = formaPagamento ?? "Dinheiro",
                Valor = total
            });
            _cupomNaoFiscalService.Imprimir(dto);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Erro ao imprimir cupom: " + ex.Message, "Impressão", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void ImprimirCupomNaoFiscalMultiploMesas(
        List<ItemVenda> itens,
        decimal total,
        List<PagamentoItem> pagamentos,
        decimal troco,
        string? numeroCupom,
        decimal desconto,
        decimal acrescimo)
    {
        if (_cupomNaoFiscalService == null || itens.Count == 0) return;
        try
        {
            var codigoParaCupom = !string.IsNullOrEmpty(numeroCupom) ? numeroCupom! : DateTime.Now.ToString("ddMMyyyyHHmmss");
            var dto = MontarDadosCupomNaoFiscalMesas(itens, total, null, troco, codigoParaCupom, desconto, acrescimo);
            // A null or empty payment list falls back to a single "Dinheiro" line for the total.
            if (pagamentos != null && pagamentos.Count > 0)
            {
                foreach (var p in pagamentos)
                    dto.Pagamentos.Add(new global::PDV.Core.Application.DTOs.CupomNaoFiscal.CupomNaoFiscalPagamentoDTO
                    {
                        TipoPagamentoNome = p.FormaPagamento,
                        Valor = p.Valor
                    });
            }
            else
                dto.Pagamentos.Add(new global::PDV.Core.Application.DTOs.CupomNaoFiscal.CupomNaoFiscalPagamentoDTO
                {
                    TipoPagamentoNome = "Dinheiro",
                    Valor = total
                });
            _cupomNaoFiscalService.Imprimir(dto);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Erro ao imprimir cupom: " + ex.Message, "Impressão", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void ImprimirCupomNaoFiscalCrediarioMesas(
        List<ItemVenda> itens,
        decimal total,
        string? clienteNome,
        List<(DateTime Vencimento, decimal Valor)> parcelas,
        string? numeroCupom,
        decimal desconto,
        decimal acrescimo)
    {
        if (_cupomNaoFiscalService == null || itens.Count == 0) return;
        try
        {
            var codigoParaCupom = !string.IsNullOrEmpty(numeroCupom) ? numeroCupom! : DateTime.Now.ToString("ddMMyyyyHHmmss");
            // Change is fixed at 0, and the client name from the crediário form goes onto the
            // receipt.
            var dto = MontarDadosCupomNaoFiscalMesas(itens, total, clienteNome, 0, codigoParaCupom, desconto, acrescimo);
            // Adds one "Crediário" line per installment value and leaves out the due dates. A null
            // list adds no payment lines.
            foreach (var (_, valor) in parcelas ?? new List<(DateTime, decimal)>())
                dto.Pagamentos.Add(new global::PDV.Core.Application.DTOs.CupomNaoFiscal.CupomNaoFiscalPagamentoDTO
                {
                    TipoPagamentoNome = "Crediário",
                    Valor = valor
                });
            _cupomNaoFiscalService.Imprimir(dto);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Erro ao imprimir cupom: " + ex.Message, "Impressão", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Cancels the active comanda on the server, then frees its table and removes its local data.
    /// This runs only after the operator confirms and the local queue has been emptied.
    /// </summary>
    private async void BtnCancelarComanda_Click(object? sender, EventArgs e)
    {
        if (_comandaAtiva == null) return;

        var result = MessageBox.Show(
            $"Cancelar comanda {_comandaAtiva.Comanda_Numero} completamente?",
            "Cancelar", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
        if (result != DialogResult.Yes) return;

        // Requires the local queue to be empty first; if it is not, cancellation stops.
        if (!await GarantirFilaMesasVaziaAsync("Cancelar comanda")) return;

        // Only items with a positive id are sent for cancellation.
        var itemIds = _comandaAtiva.Itens.Where(i => i.Id > 0).Select(i => i.Id).ToList();
        var (ok, error) = await _api.CancelarComandaAsync(_comandaAtiva.Id, itemIds);
        // An error meaning the order no longer exists on the server is not treated as a failure,
        // and local cleanup still runs.
        if (!ok && !MesaApiErros.PedidoJaInexistenteNoServidor(error))
        {
            MessageBox.Show("Erro: " + error, "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        // Libera mesa
        if (_comandaAtiva.MesaId.HasValue)
            _db.AtualizarOcupacaoMesa(_comandaAtiva.MesaId.Value, false);

        // Partial payments are cleared before the comanda is removed locally, and then the active
        // reference is dropped before the grid reloads.
        _db.LimparPagamentosParciaisComanda(_comandaAtiva.Id);
        _db.RemoverComandaLocal(_comandaAtiva.Id);
        _comandaAtiva = null;

        // The open comandas are reread from the local database so the grid no longer shows the
        // removed one.
        _comandas = _db.BuscarComandasAbertas();
        CarregarGrid();
        // Here ok is false only in the already-missing case, so the operator is told that the
        // table was freed locally.
        if (!ok)
            MessageBox.Show(
                "A comanda não existia mais no servidor. Mesa liberada no PDV.",
                "Cancelar",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
    }

    private async void BtnSync_Click(object? sender, EventArgs e)
    {
        // Redraws the grid after the sync finishes.
        await SincronizarAsync();
        CarregarGrid();
    }

    private async void BtnGerarMesas_Click(object? sender, EventArgs e)
    {
        using var dlg = new FormGerarMesas();
        // Cancelling the dialog leaves everything unchanged.
        if (dlg.ShowDialog() != DialogResult.OK) return;

        SetStatus($"Gerando {dlg.Quantidade} mesas...");
        var (ok, mesas, error) = await _api.GerarMesasAsync(dlg.Quantidade);

        // An API failure shows the error and saves nothing locally.
        if (!ok)
        {
            MessageBox.Show("Erro: " + error, "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        // The created tables are stored locally, and _mesas is reloaded from the database rather
        // than taken from the API result.
        _db.SalvarMesas(mesas);
        _mesas = _db.BuscarMesas();
        CarregarGrid();
        SetStatus($"✓ {mesas.Count} mesas criadas");
        MessageBox.Show($"{mesas.Count} mesas criadas com sucesso!", "Sucesso", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

}
