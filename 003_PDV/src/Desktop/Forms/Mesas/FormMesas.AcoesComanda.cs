/*
 * Handles the actions on the selected order of the tables screen: removing an item, moving the
 * order or some of its items to another table, recording a partial payment, sending new items to
 * the kitchen, printing the bill and closing the account. Most actions write to the local store
 * `_db` first and then push changes to the backend through `_api`, either by queueing an operation
 * and processing the queue for that order or by calling the API directly. Transfers, kitchen sends
 * and partial payments call the backend first and change local data only when it succeeds. All
 * handlers share `_comandaAtiva`, `_comandas` and the service-fee settings `_taxaAtiva` and
 * `_taxaPercentual`, and refresh the grid and order panel after a change. Closing an account runs
 * in a fixed order: a sync attempt, payment, optional fiscal emission, local close and a queued
 * close, and finally an attempt to close on the backend.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using PDV.Core.Application.Services;
using PDV.Core.Application.Services.Interfaces;
using PDV.Core.Domain.Entities;
using PDV.Core.Infrastructure.Data;
using PDV.Core.Infrastructure.External.Fiscal;
using MesaApiErr = PDV.Core.Application.Services.MesaApiErros;

namespace PDV.Desktop.Forms.Mesas
{
    // ── Partial: ações de comanda (remover, pagamento parcial, transferir, cozinha, conta, fechar) ──

    public partial class FormMesas : FormLayoutPadrao
    {
        /// <summary>
        /// Removes the selected item locally first, then pushes the change by processing the queue
        /// for this order only. A negative id marks an item that exists only in the local queue, as
        /// the transfer handler's message also shows. For such an item the pending queue entry is
        /// dropped and no REMOVE_ITEM is sent. A positive id is removed from the list and a
        /// REMOVE_ITEM operation is queued.
        /// </summary>
        private async void BtnRemoverItem_Click(object sender, EventArgs e)
        {
            // Without a selected row or an active order there is nothing to remove.
            if (dgvItens.SelectedRows.Count == 0 || _comandaAtiva == null) return;

            // The colId cell must hold a boxed int; any other value makes this cast throw.
            var itemId = (int)dgvItens.SelectedRows[0].Cells["colId"].Value!;
            var confirmar = MessageBox.Show("Remover este item?", "Confirmação",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (confirmar != DialogResult.Yes) return;

            bool resultado;

            // The item was never sent, so deleting its queue entry is enough for the backend never
            // to see it.
            if (itemId < 0)
            {
                _db.MesasFilaRemoverPorTempItem(itemId);
                var itemLocal = _comandaAtiva.Itens.FirstOrDefault(x => x.Id == itemId);
                if (itemLocal != null)
                    _comandaAtiva.Itens.Remove(itemLocal);
            }
            else
            {
                var itemNoPedido = _comandaAtiva.Itens.FirstOrDefault(x => x.Id == itemId);
                if (itemNoPedido != null)
                    _comandaAtiva.Itens.Remove(itemNoPedido);
                // For item 57 the payload is {"itemId":57}, which the queue sends when it is
                // processed.
                var payload = JsonConvert.SerializeObject(new { itemId = itemId });
                _db.MesasFilaEnqueue(_comandaAtiva.Id, "REMOVE_ITEM", null, payload);
            }

            // The total is recomputed from the remaining items, for example 10 + 15 + 20 with the
            // 15 removed gives 30. It is saved before the queue runs, so the local store already
            // reflects the removal.
            _comandaAtiva.Total = _comandaAtiva.Itens.Sum(i => i.SubTotal);
            _db.SalvarComanda(_comandaAtiva);

            (resultado, _) = await _api.ProcessarFilaMesasAsync(_db, apenasPedidoId: _comandaAtiva.Id);

            // Queue processing can change the stored order, so it is reloaded. If the order is not
            // found, the in-memory copy is kept.
            _comandaAtiva = _db.BuscarComandaPorId(_comandaAtiva.Id) ?? _comandaAtiva;
            AplicarTaxaVisualNaComanda(_comandaAtiva);
            SincronizarComandaNoCacheLocal(_comandaAtiva);

            // The panel refresh is marshalled to the UI thread in case the continuation after the
            // await runs elsewhere.
            if (InvokeRequired)
                BeginInvoke(new Action(AtualizarPainelComanda));
            else
                AtualizarPainelComanda();
            CarregarGrid();

            // A failed send does not undo the local removal. The user is told to sync later with
            // F5.
            if (!resultado)
            {
                Wpf.DialogHelper.ExibirMensagem("Fila",
                    "Removido no PDV.\nEnvio à retaguarda falhou.\n\nUse F5 para sincronizar.",
                    false, true);
            }
        }

        /// <summary>
        /// Moves either the whole order or a chosen set of items to the destination table picked in
        /// the dialog, then resyncs and decides which order to show.
        /// </summary>
        private async void BtnTransferir_Click(object sender, EventArgs e)
        {
            if (_comandaAtiva == null)
            {
                MessageBox.Show("Selecione uma comanda primeiro.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The dialog receives the current tables and orders so the user can choose a
            // destination and items.
            using var dlg = new FormTransferirMesa(_comandaAtiva, _mesas, _comandas);
            if (dlg.ShowDialog() != DialogResult.OK) return;

            var destino = dlg.MesaDestino;
            // The original id is kept because the selection is rebuilt after the sync below.
            var idComandaAnt = _comandaAtiva.Id;

            try
            {
                SetStatus("Transferindo...");

                // The transfer goes ahead only when this check returns true. Otherwise the handler
                // ends without calling the API.
                if (!await GarantirFilaMesasVaziaAsync("Transferir"))
                    return;

                if (dlg.MoverComandaInteira)
                {
                    var (ok, msg) = await _api.TransferirComandaAsync(_comandaAtiva.Id, destino.Id);
                    if (!ok) { MessageBox.Show($"Erro ao transferir: {msg}", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
                }
                else
                {
                    // Items with negative ids exist only locally, so the server cannot move them.
                    // The whole request is refused if even one such item was chosen.
                    if (dlg.ItemIdsSelecionados.Any(id => id < 0))
                    {
                        MessageBox.Show("Há itens ainda não enviados ao servidor (sincronize com F5 antes de mover itens).",
                            "Sincronização", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }

                    var (ok, msg) = await _api.TransferirItensAsync(_comandaAtiva.Id, destino.Id, dlg.ItemIdsSelecionados);
                    if (!ok) { MessageBox.Show($"Erro ao transferir itens: {msg}", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
                }

                // The lookups below read `_comandas` after this sync has run.
                await SincronizarAsync();

                // After a partial move the origin order usually still exists and stays selected.
                // If it is gone, for example after a whole-order move, the in-service order on the
                // destination table with the highest TotalLiquido is shown. If there is none, the
                // selection is cleared.
                var comandaOrigem = _comandas.FirstOrDefault(c => c.Id == idComandaAnt);
                if (comandaOrigem != null)
                {
                    await AplicarDetalheComandaNaTelaAsync(comandaOrigem);
                }
                else
                {
                    var alvo = _comandas
                        .Where(c => c.MesaId == destino.Id && c.EmAtendimento == 1)
                        .OrderByDescending(c => c.TotalLiquido)
                        .FirstOrDefault();
                    if (alvo != null)
                        await AplicarDetalheComandaNaTelaAsync(alvo);
                    else
                        _comandaAtiva = null;
                }

                CarregarGrid();
                AtualizarPainelComanda();
                SetStatus($"✓ Transferido para {destino.Nome}");
                MessageBox.Show($"Transferência realizada para {destino.Nome}.", "Sucesso", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            finally { }
        }

        /// <summary>
        /// Records a partial payment on the backend and then mirrors it locally, so later bill and
        /// close calculations can subtract it.
        /// </summary>
        private async void BtnPagamentoParcial_Click(object sender, EventArgs e)
        {
            if (_comandaAtiva == null)
            {
                MessageBox.Show("Selecione uma comanda.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // An order with no items cannot be partially paid.
            if (_comandaAtiva.Itens.Count == 0)
            {
                MessageBox.Show("A comanda não possui itens.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // TotalPago is refreshed from stored partials before the dialog opens, so the dialog
            // works from the amount already paid.
            _comandaAtiva.TotalPago = _db.TotalPagoParciaisComanda(_comandaAtiva.Id);

            using var dlg = new FormPagamentoParcial(_comandaAtiva);
            if (dlg.ShowDialog() != DialogResult.OK) return;

            try
            {
                SetStatus("Registrando pagamento parcial...");

                // The backend call comes first. Nothing is saved locally unless it reports
                // success.
                var (ok, novoTotalPago, erro) = await _api.RegistrarPagamentoParcialAsync(
                    _comandaAtiva.Id,
                    dlg.ValorPago,
                    dlg.TipoPagamento,
                    dlg.Modalidade,
                    dlg.ItensCobertos,
                    null);

                if (!ok)
                {
                    MessageBox.Show($"Erro: {erro}", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                var registro = new PagamentoParcial
                {
                    ComandaId = _comandaAtiva.Id,
                    Valor = dlg.ValorPago,
                    TipoPagamento = dlg.TipoPagamento,
                    TipoPagamentoNome = dlg.TipoPagamentoNome,
                    Modalidade = dlg.Modalidade,
                    ItensCobertos = dlg.ItensCobertos.Any() ? System.Text.Json.JsonSerializer.Serialize(dlg.ItensCobertos) : null
                };
                _db.SalvarPagamentoParcial(registro);

                // TotalPago is summed again from the store so it includes the record just saved.
                // The Restante shown below is read after this update.
                _comandaAtiva.TotalPago = _db.TotalPagoParciaisComanda(_comandaAtiva.Id);
                AtualizarPainelComanda();
                SetStatus($"✓ Pagamento de R$ {dlg.ValorPago.ToString("N2", Br)} registrado — " +
                          $"Restante: R$ {_comandaAtiva.Restante.ToString("N2", Br)}");
                MessageBox.Show(
                    $"✓ Pagamento de R$ {dlg.ValorPago.ToString("N2", Br)} ({dlg.TipoPagamentoNome}) registrado!\n" +
                    $"Restante a pagar: R$ {_comandaAtiva.Restante.ToString("N2", Br)}",
                    "Pagamento Parcial",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            finally { }
        }

        /// <summary>
        /// Sends only the items not yet sent to the kitchen. The backend is called first, then
        /// local flags are set and a kitchen ticket is saved and printed.
        /// </summary>
        private async void BtnCozinha_Click(object sender, EventArgs e)
        {
            if (_comandaAtiva == null || !_comandaAtiva.Itens.Any()) return;

            // Items already flagged EnviadoCozinha are skipped, so repeated clicks send only new
            // additions.
            var novos = _comandaAtiva.Itens.Where(it => !it.EnviadoCozinha).ToList();
            if (!novos.Any())
            {
                MessageBox.Show("Todos os itens já foram enviados para a cozinha.", "Aviso",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Each line reads like "  • 2x Juice (no ice)"; the note in parentheses appears only
            // when Observacao is not null.
            var resumo = string.Join("\n", novos.Select(it => $"  • {it.Quantidade:N0}x {it.ProdutoNome}" +
                (it.Observacao != null ? " (" + it.Observacao + ")" : "")));
            var conf = MessageBox.Show(
                $"Enviar {novos.Count} item(ns) para cozinha/bar?\n\n{resumo}",
                "Cozinha",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (conf != DialogResult.Yes) return;

            var ids = novos.Select(it => it.Id).ToList();
            // Local flags are left untouched if the backend rejects the send, so the same items
            // can be retried.
            var (ok, msg) = await _api.EnviarParaCozinhaAsync(_comandaAtiva.Id, ids);
            if (!ok) { MessageBox.Show($"Erro: {msg}", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error); return; }

            // Both the stored items and the in-memory copies are marked, so the panel and the next
            // click agree without a reload.
            _db.MarcarItensEnviadosCozinha(_comandaAtiva.Id, ids);
            foreach (var item in novos)
            {
                item.EnviadoCozinha = true;
                item.Estado = "produzindo";
            }

            var ticket = new TicketCozinha
            {
                ComandaId = _comandaAtiva.Id,
                MesaNome = _comandaAtiva.MesaNome ?? "Avulsa",
                ComandaNumero = _comandaAtiva.Comanda_Numero ?? "",
                Itens = novos
            };

            // The ticket is saved before printing. Printing failures are caught inside
            // ImprimirTicketCozinha, so the printed mark is set whether or not the print
            // succeeded.
            var ticketId = _db.SalvarTicketCozinha(ticket);
            ImprimirTicketCozinha(ticket);
            _db.MarcarTicketImpresso(ticketId);

            AtualizarPainelComanda();
            SetStatus($"✓ {novos.Count} item(ns) enviado(s) para cozinha");
        }

        /// <summary>
        /// Prints one page to the default printer through PrintDocument. The page is drawn line by
        /// line, moving y down by a fixed step per line. Any exception is caught and shown only in
        /// the status bar.
        /// </summary>
        private void ImprimirTicketCozinha(TicketCozinha ticket)
        {
            try
            {
                var doc = new PrintDocument();
                doc.PrintPage += (s, e) =>
                {
                    // Without a Graphics surface nothing can be drawn.
                    if (e.Graphics == null) return;
                    var g = e.Graphics;
                    var fonte = new Font("Courier New", 10);
                    var fonteBold = new Font("Courier New", 12, FontStyle.Bold);
                    var y = 20f;
                    var x = 20f;

                    // Text that contains names or notes goes through Normalizar before drawing.
                    // The time and the dash rules are drawn as they are.
                    g.DrawString(Core.Infrastructure.Printing.TextoImpressaoProducao.Normalizar("=== COZINHA / BAR ==="), fonteBold, Brushes.Black, x, y);
                    y += 20;
                    g.DrawString(Core.Infrastructure.Printing.TextoImpressaoProducao.Normalizar("Mesa: " + ticket.MesaNome + "   Cmd: " + ticket.ComandaNumero), fonte, Brushes.Black, x, y);
                    y += 16;
                    g.DrawString($"Hora: {DateTime.Now:HH:mm}", fonte, Brushes.Black, x, y);
                    y += 16;
                    g.DrawString(new string('-', 32), fonte, Brushes.Black, x, y);
                    y += 14;

                    foreach (var item in ticket.Itens)
                    {
                        // Each item line uses the bold font. It is followed by an indented OBS
                        // line only when the item has a note.
                        g.DrawString(Core.Infrastructure.Printing.TextoImpressaoProducao.Normalizar($"{item.Quantidade:N0}x  {item.ProdutoNome}"), fonteBold, Brushes.Black, x, y);
                        y += 18;
                        if (!string.IsNullOrEmpty(item.Observacao))
                        {
                            g.DrawString(Core.Infrastructure.Printing.TextoImpressaoProducao.Normalizar("   OBS: " + item.Observacao), fonte, Brushes.Black, x, y);
                            y += 14;
                        }
                    }

                    g.DrawString(new string('-', 32), fonte, Brushes.Black, x, y);
                    y += 14;
                    g.DrawString(Core.Infrastructure.Printing.TextoImpressaoProducao.Normalizar("(Produção)"), fonte, Brushes.Black, x, y);
                };
                doc.Print();
            }
            catch (Exception ex)
            {
                SetStatus("⚠ Impressão cozinha falhou: " + ex.Message);
            }
        }

        private void BtnImprimirConta_Click(object? sender, EventArgs e)
        {
            if (_comandaAtiva == null) return;
            ImprimirContaCliente(_comandaAtiva);
        }

        /// <summary>
        /// Computes fee, total, amount paid and remainder before printing, then draws a fixed-width
        /// customer bill. Status shows success or the exception message.
        /// </summary>
        private void ImprimirContaCliente(Comanda comanda)
        {
            try
            {
                var subtotal = comanda.Subtotal;
                // The fee applies only when active. For example, a subtotal of 100 at 10% gives a
                // fee of 10, a total of 110, and with 40 already paid a remainder of 70.
                var taxa = _taxaAtiva ? subtotal * (_taxaPercentual / 100) : 0m;
                var total = subtotal + taxa;
                var totalPago = _db.TotalPagoParciaisComanda(comanda.Id);
                var restante = total - totalPago;
                var parciais = _db.BuscarPagamentosParciaisDaComanda(comanda.Id);

                var doc = new PrintDocument();
                doc.PrintPage += (s, e) =>
                {
                    if (e.Graphics == null) return;
                    var g = e.Graphics;
                    var font = new Font("Courier New", 9);
                    var fontBold = new Font("Courier New", 10, FontStyle.Bold);
                    float y = 20;
                    float x = 20;

                    g.DrawString("================================", font, Brushes.Black, x, y); y += 14;
                    g.DrawString("         CONTA DO CLIENTE", fontBold, Brushes.Black, x, y); y += 18;
                    g.DrawString($"Mesa: {comanda.MesaNome ?? "Avulsa"}   Comanda: {comanda.Comanda_Numero}", font, Brushes.Black, x, y); y += 14;
                    if (!string.IsNullOrEmpty(comanda.ClienteNome))
                    {
                        g.DrawString($"Cliente: {comanda.ClienteNome}", font, Brushes.Black, x, y); y += 14;
                    }
                    g.DrawString($"Data: {DateTime.Now:dd/MM/yyyy HH:mm}", font, Brushes.Black, x, y); y += 14;
                    g.DrawString("--------------------------------", font, Brushes.Black, x, y); y += 12;
                    g.DrawString($"Qtd  Descrição            Valor", font, Brushes.Black, x, y); y += 14;
                    g.DrawString("--------------------------------", font, Brushes.Black, x, y); y += 12;

                    foreach (var item in comanda.Itens)
                    {
                        // Quantity is right-aligned in 3 columns, the name is left-aligned and
                        // padded to 18 without truncation, and the subtotal takes 7 columns with
                        // two decimals. These formats use the current culture, not Br.
                        var linha = $"{item.Quantidade,3:N0}x {item.ProdutoNome,-18} {item.SubTotal,7:N2}";
                        g.DrawString(linha, font, Brushes.Black, x, y); y += 14;
                        if (!string.IsNullOrEmpty(item.Observacao))
                        {
                            g.DrawString($"      Obs: {item.Observacao}", font, Brushes.Gray, x, y); y += 12;
                        }
                    }

                    g.DrawString("--------------------------------", font, Brushes.Black, x, y); y += 12;
                    g.DrawString($"Subtotal:           R$ {subtotal,7:N2}", font, Brushes.Black, x, y); y += 14;
                    // The fee line is printed only when the fee is active and greater than zero.
                    if (_taxaAtiva && taxa > 0)
                    {
                        g.DrawString($"Taxa ({_taxaPercentual}%):         R$ {taxa,7:N2}", font, Brushes.Black, x, y); y += 14;
                    }
                    g.DrawString($"TOTAL:              R$ {total,7:N2}", fontBold, Brushes.Black, x, y); y += 18;

                    // Partial payments, the amount paid and the remainder appear only when at
                    // least one partial payment exists.
                    if (parciais.Any())
                    {
                        g.DrawString("--- Pagamentos parciais ---", font, Brushes.Black, x, y); y += 14;
                        foreach (var p in parciais)
                        {
                            g.DrawString($"{p.TipoPagamentoNome,-15} R$ {p.Valor,7:N2}", font, Brushes.Black, x, y); y += 12;
                        }
                        g.DrawString($"Pago:               R$ {totalPago,7:N2}", font, Brushes.Black, x, y); y += 14;
                        g.DrawString($"RESTANTE:           R$ {restante,7:N2}", fontBold, Brushes.Black, x, y); y += 18;
                    }

                    g.DrawString("================================", font, Brushes.Black, x, y); y += 14;
                    g.DrawString("   Obrigado pela preferência!", font, Brushes.Black, x, y);
                };
                doc.Print();
                SetStatus("✓ Conta impressa");
            }
            catch (Exception ex)
            {
                SetStatus("⚠ Impressão falhou: " + ex.Message);
            }
        }

        /// <summary>
        /// Closes the selected order. When a balance is left, payment is collected in
        /// FormFinalizarVenda and a fiscal or non-fiscal receipt may be issued. The order is then
        /// removed locally, its table is freed, and the backend close is queued and attempted.
        /// </summary>
        private async void BtnFecharConta_Click(object sender, EventArgs e)
        {
            if (_comandaAtiva == null) return;

            // Uses the same fee rule as the printed bill. For example, a subtotal of 100 at 10%
            // with 40 paid gives a total of 110 and a remainder of 70.
            var subtotal = _comandaAtiva.Subtotal;
            var taxa = _taxaAtiva ? subtotal * (_taxaPercentual / 100) : 0m;
            var total = subtotal + taxa;
            var pago = _db.TotalPagoParciaisComanda(_comandaAtiva.Id);
            var restante = total - pago;

            // An order with no items and no positive total has nothing to close.
            if (_comandaAtiva.Itens.Count == 0 && total <= 0m)
            {
                MessageBox.Show("Não há itens nesta comanda.", "Fechar conta", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var msg = $"Fechar conta — Comanda {_comandaAtiva.Comanda_Numero}\n\n" +
                      $"Subtotal:  R$ {subtotal.ToString("N2", Br)}\n" +
                      $"Taxa:      R$ {taxa.ToString("N2", Br)}\n" +
                      $"Total:     R$ {total.ToString("N2", Br)}\n";
            if (pago > 0m)
            {
                msg += $"Já pago:   R$ {pago.ToString("N2", Br)}\n" +
                       $"Restante:  R$ {restante.ToString("N2", Br)}\n";
            }
            msg += "\nContinuar?";

            var conf = MessageBox.Show(msg, "Fechar conta", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (conf != DialogResult.Yes) return;

            SetStatus("Sincronizando fila...");
            Logger.Info("FecharConta: tentando sincronização da fila (best effort)", "Mesas");
            // Sync failures do not stop the close; it continues on the local data either way.
            await TentarSincronizarFilaBestEffortMesasAsync();

            Logger.Info("FecharConta: seguindo fechamento no PDV", "Mesas");

            // With partials above 0.009 the remainder is charged (70 in the example), otherwise
            // the full total (110). The 0.009 threshold treats sub-cent amounts as zero.
            var valorReceber = pago > 0.009m ? restante : total;
            decimal desconto = 0m;
            decimal acrescimo = 0m;
            decimal valorFinal = 0m;
            decimal trocoDiferenca = 0m;
            string formaSelecionada = string.Empty;
            List<PagamentoItem> pagamentosMesa = new();
            var fecharApos = false;

            // Only this branch sets fecharApos, because only here was payment collected in
            // FormFinalizarVenda.
            if (restante > 0.009m)
            {
                SetStatus("Abrindo finalização de pagamento...");
                Logger.Info($"FecharConta: abrindo FormFinalizarVenda (restante={restante})", "Mesas");
                var senhaDesconto = _db.GetConfigGeral()?.SenhaManipulaValor;
                using var frm = new FormFinalizarVenda(valorReceber, senhaDesconto);
                if (frm.ShowDialog(this) != DialogResult.OK)
                {
                    Logger.Info("FecharConta: FormFinalizarVenda cancelado", "Mesas");
                    return;
                }
                Logger.Info("FecharConta: FormFinalizarVenda OK", "Mesas");
                desconto = frm.ValorDesconto;
                acrescimo = frm.ValorAcrescimo;
                valorFinal = frm.ValorFinal;
                trocoDiferenca = frm.Troco;
                formaSelecionada = frm.FormaPagamentoSelecionada;
                pagamentosMesa = frm.Pagamentos;
                fecharApos = true;
            }
            else if (total > 0.009m)
            {
                // Reached when partial payments already cover a positive total, so only a
                // confirmation is asked. If the total is 0.009 or less, neither dialog is shown.
                if (MessageBox.Show(
                        "O saldo desta conta já foi quitado com pagamentos parciais.\n\nEncerrar e liberar a mesa?",
                        "Fechar conta",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Question) != DialogResult.Yes)
                    return;
            }

            var pedidoId = _comandaAtiva.Id;
            var mesaId = _comandaAtiva.MesaId;
            // Fiscal emission is attempted only when payment was collected here and all four
            // services are available.
            var emitirFiscalAntesDaRetaguarda = fecharApos
                                                && _vendaService != null
                                                && _fiscalManager != null
                                                && _cupomNaoFiscalService != null
                                                && _caixaService != null;

            // Without those services and with no partial payments, the user is told no receipt
            // will be issued and the close happens only on the backend.
            if (fecharApos && pago < 0.01m && !emitirFiscalAntesDaRetaguarda)
            {
                MessageBox.Show(
                    "Abra Mesas pela Central Administrativa ou pelo PDV com serviços carregados para emitir NFC-e ou cupom não fiscal.\n\n" +
                    "A conta será encerrada apenas na retaguarda.",
                    "Fechar conta",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }

            var cupomEmitido = false;
            string? avisoFiscal = null;
            // An open cash register is required for emission. If it is not open, a warning is kept
            // and the close continues when payment was collected.
            if (emitirFiscalAntesDaRetaguarda)
            {
                if (!GarantirCaixaAbertoParaMesas())
                {
                    if (fecharApos)
                        avisoFiscal = "Pagamento recebido. Cupom fiscal não foi emitido — verifique o histórico de vendas.";
                    else
                        return;
                }
                else
                {
                    var itensVenda = MontarItensVendaDaComanda(_comandaAtiva);
                    // With no sale items to emit, the close goes on and only the warning is shown.
                    if (itensVenda.Count == 0)
                    {
                        avisoFiscal = "Pagamento recebido. Cupom fiscal não foi emitido — verifique o histórico de vendas.";
                    }
                    else
                    {
                        var subtotalVenda = itensVenda.Sum(i => i.Subtotal);
                        // The service fee and the surcharge from the payment form are added
                        // together, for example a fee of 10 and a surcharge of 5 give 15.
                        var acrescimoTotal = taxa + acrescimo;
                        Logger.Info("FecharConta: executando fluxo pós-finalização (CPF/tipo/finalizar)", "Mesas");

                        var res = await ExecutarFluxoPosFinalizarVendaMesasAsync(
                            itensVenda,
                            subtotalVenda,
                            taxa,
                            valorFinal,
                            trocoDiferenca,
                            desconto,
                            acrescimoTotal,
                            formaSelecionada,
                            pagamentosMesa);

                        // If the post-payment flow says the table should not be closed, the
                        // handler stops here and nothing local has been removed yet.
                        if (!res.FecharMesa)
                            return;

                        cupomEmitido = res.CupomEmitido;
                        avisoFiscal = res.Aviso;
                    }
                }
            }

            // Local-first: não depender do backend para concluir o pagamento na operação do usuário.
            var fechouNaRetaguarda = true;
            // Only positive ids exist on the backend, so only they get a queued close. The local
            // order, its partials and the table occupancy are cleared in every case.
            if (pedidoId > 0)
                _db.MesasFilaEnqueueFecharConta(pedidoId);
            _db.LimparPagamentosParciaisComanda(pedidoId);
            _db.RemoverComandaLocal(pedidoId);
            if (mesaId.HasValue)
                _db.AtualizarOcupacaoMesa(mesaId.Value, false);

            // The screen is reset from the store before the backend attempt, so a slow or failed
            // backend does not delay the user.
            _comandaAtiva = null;
            _comandas = _db.BuscarComandasAbertas();
            CarregarGrid();
            AtualizarPainelComanda();
            SetStatus("✓ Conta encerrada");

            // The final message combines the receipt outcome, whether the backend closed the
            // order, and any fiscal warning.
            fechouNaRetaguarda = await TentarEncerrarRetaguardaMesasAsync(pedidoId);
            Wpf.DialogHelper.ExibirMensagem(
                "Fechar conta",
                MesaApiErr.MensagemFecharContaLocal(cupomEmitido, fechouNaRetaguarda, avisoFiscal),
                false,
                false);
        }

        /// <summary>
        /// Best effort after local close. When backend is reachable, removes fecha-pedido pending from queue;
        /// otherwise leaves queue intact so the next sync can retry.
        /// </summary>
        private async Task<bool> TentarEncerrarRetaguardaMesasAsync(int pedidoId)
        {
            // Non-positive ids were never on the backend, so there is nothing to close there and
            // the result is success.
            if (pedidoId <= 0)
                return true;

            try
            {
                Logger.Info(
                    $"FecharConta: sincronizando fechamento na retaguarda (pedidoId={pedidoId})",
                    "Mesas");
                // Queue processing for this order may already send the queued close. If the order
                // no longer has a pending close afterwards, the work is done.
                await _api.ProcessarFilaMesasAsync(_db, apenasPedidoId: pedidoId);
                if (!_db.MesasFilaPedidosComFecharContaPendente().Contains(pedidoId))
                    return true;

                // If a close is still pending, a direct call is tried. On success the queued entry
                // is removed so it is not sent again.
                var (ok, msg) = await _api.FecharComandaAsync(pedidoId);
                if (ok)
                {
                    _db.MesasFilaRemoverFecharContaPedido(pedidoId);
                    return true;
                }

                // On failure the queued close stays for a later sync, and false tells the caller
                // the backend did not close the order.
                Logger.Info(
                    "FecharConta: retaguarda indisponível — fechamento na fila. " + msg,
                    "Mesas");
                return false;
            }
            catch (Exception ex)
            {
                // An exception is handled the same way as a failed call: the queue entry is kept
                // and false is returned.
                Logger.Info(
                    $"FecharConta: exceção ao encerrar na retaguarda — fechamento na fila. {ex.Message}",
                    "Mesas");
                return false;
            }
        }

    }
}
