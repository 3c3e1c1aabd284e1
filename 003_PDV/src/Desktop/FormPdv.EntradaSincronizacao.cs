/*
 * Handles the sale-entry text box of the point-of-sale form, reads weights from the checkout
 * scale, and syncs local data with the server. Pressing B weighs the typed code and turns it into
 * a "weight*code" entry. Enter either passes typed text to ProcessarEntrada or, on an empty box
 * with items, runs checkout through one of three paths: crediário, single-payment TEF, or the
 * general service path. Each checkout path that gets past its dialogs resets the shared sale
 * state: _vendaAtual, _ultimoItemAdicionado, _totalVendaAtual and dgvCupom. SincronizarDadosAsync
 * creates tables, fetches reference data in parallel, saves each non-null result through
 * _dbHelper, refreshes the UI on the form's thread, and then sends pending coupons.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using PDV.Core.Application.DTOs;
using PDV.Core.Application.Services.Interfaces;
using PDV.Core.Domain.Entities;
using PDV.Core.Domain.Enums;
using PDV.Core.Infrastructure.Data;
using PDV.Desktop;
using PDV.Desktop.Forms.Floating;
using PDV.Desktop.Forms.Vendas;

namespace PDV.Desktop;

public partial class FormPdv : FormLayoutPadrao
{
    /// <summary>
    /// Dispatches on the typed character. B starts a scale read, Enter either adds an item or
    /// finalizes the sale, and every other key falls through untouched so it is typed into the box
    /// normally.
    /// </summary>
    private async void txtEntrada_KeyPress(object sender, KeyPressEventArgs e)
    {
        // Tecla "b" ou "B" - Ler peso da balança
        if (e.KeyChar == 'b' || e.KeyChar == 'B')
        {
            // Marking the key handled keeps the letter out of the text box, so the Trim below sees
            // only the product code typed before B.
            e.Handled = true;
            string codigoDigitado = txtEntrada.Text.Trim();
            
            // Weighing needs a code to pair with the weight, so an empty box only shows a warning
            // and clears the field.
            if (string.IsNullOrEmpty(codigoDigitado))
            {
                MostrarMensagem("Digite o código do produto antes de pressionar B para pesar", TipoMensagem.Aviso);
                txtEntrada.Clear();
                return;
            }
            
            // Returns straight after the scale read, skipping the Clear/Focus at the end of the
            // Enter branch; LerPesoEBalancaCheckout decides what is left in the text box.
            await LerPesoEBalancaCheckout(codigoDigitado);
            return;
        }
        
        // '\r' is the Enter key. An empty box means "finalize the sale", while any text is treated
        // as an item entry.
        if (e.KeyChar == '\r')
        {
            e.Handled = true;
            string codigoDigitado = txtEntrada.Text.Trim();
            if (string.IsNullOrEmpty(codigoDigitado))
            {
                // Finalization only starts when the sale already has items; an empty sale falls to
                // the message in the else branch further down.
                if (_vendaAtual.Any())
                {
                    // Short-circuit order matters: VerificarEAbriCaixaSeNecessario runs only when
                    // _caixaAberto is false, and the sale is refused only if that call also
                    // returns false.
                    if (!_caixaAberto && !VerificarEAbriCaixaSeNecessario())
                    {
                        MostrarMensagem("⚠ Abra o caixa antes de finalizar a venda", TipoMensagem.Aviso);
                        txtEntrada.Clear();
                        txtEntrada.Focus();
                        return;
                    }

                    // The finalize dialog receives the undiscounted running total. The discount,
                    // surcharge, final value, change and payment lines are read from it only after
                    // it closes with OK; any other result leaves the sale untouched.
                    using var formFinalizar = new FormFinalizarVenda(_totalVendaAtual, GetSenhaManipulacao());
                    if (formFinalizar.ShowDialog() == DialogResult.OK)
                    {
                        // Stored on the form's properties rather than locals because every later
                        // service call and print dialog in all three paths reads
                        // ValorDescontoCupom and AcrescimoCupom from here.
                        ValorDescontoCupom = formFinalizar.ValorDesconto;
                        AcrescimoCupom = formFinalizar.ValorAcrescimo;
                        decimal totalComDesconto = formFinalizar.ValorFinal;
                        decimal trocoCliente = formFinalizar.Troco;
                        // A single "Crediário" line among the payments is enough to send the whole
                        // sale down the crediário path. That path's service call does not receive
                        // pagamentosMultiplos.
                        bool isCrediario = formFinalizar.Pagamentos.Any(p => p.FormaPagamento == "Crediário");
                        string formaPrincipal = formFinalizar.FormaPagamentoSelecionada;
                        var pagamentosMultiplos = formFinalizar.Pagamentos;

                        // Pergunta se o cliente quer informar CPF/CNPJ
                        string? cpfCnpjConsumidor = null;
                        // The CPF/CNPJ prompt is optional: closing it without OK leaves
                        // cpfCnpjConsumidor null and the sale continues without consumer
                        // identification.
                        using (var formCpf = new PDV.FormInformarCpf())
                        {
                            if (formCpf.ShowDialog() == DialogResult.OK)
                            {
                                cpfCnpjConsumidor = formCpf.CpfCnpj;
                            }
                        }

                        if (isCrediario)
                        {
                            // Built with _totalVendaAtual, the pre-discount total, plus the items
                            // and the logged-in user. If this dialog is not confirmed, nothing is
                            // saved or cleared, and control reaches the text-box Clear at the end
                            // of the Enter branch with the sale still open.
                            using var formCrediario = new PDV.FormFinalizacaoCrediario(_dbHelper, _totalVendaAtual, _vendaAtual, Sessao.UsuarioID);
                            if (formCrediario.ShowDialog() == DialogResult.OK)
                            {
                                // Perguntar se quer emitir NFCe ou cupom simples
                                bool escolhaUsuarioEmitirNfceCrediario;
                                using (var formEscolhaNfceCrediario = new FormEscolhaTipoVenda())
                                {
                                    // Cancelling the NFC-e/simple-coupon choice returns before
                                    // anything is saved, so the items stay in the sale for another
                                    // attempt.
                                    if (formEscolhaNfceCrediario.ShowDialog(this) != DialogResult.OK)
                                    {
                                        txtEntrada.Clear();
                                        txtEntrada.Focus();
                                        return;
                                    }
                                    escolhaUsuarioEmitirNfceCrediario = formEscolhaNfceCrediario.EmitirNFCe;
                                }
                                
                                // Wraps lblStatus so the service can report progress text while
                                // the await runs.
                                var statusUpdater = new LabelStatusUpdater(lblStatus);
                                string mensagemRetornoSefazCrediario = "";
                                try
                                {
                                    // The service gets the undiscounted total together with the
                                    // discount and surcharge as separate values. Its success flag
                                    // is read below as "NFC-e authorized", which decides between
                                    // fiscal and non-fiscal printing.
                                    var (sucesso, mensagemRetorno) = await _vendaService.SalvarCupomCrediarioEEmitirNFCeAsync(_vendaAtual, _totalVendaAtual, statusUpdater, escolhaUsuarioEmitirNfceCrediario, cpfCnpjConsumidor, ValorDescontoCupom, AcrescimoCupom);
                                    mensagemRetornoSefazCrediario = mensagemRetorno;
                                    string mensagemSefaz = sucesso ? "NFCe autorizada com sucesso!" : null;
                                    
                                    // The print confirmation shows the discounted total and passes
                                    // 0 as change in this path. mensagemSefaz stays null unless
                                    // the service reported success.
                                    using (var formConfirmarImpressao = new FormConfirmarImpressao(totalComDesconto, mensagemRetornoSefazCrediario, 0, mensagemSefaz, ValorDescontoCupom, AcrescimoCupom))
                                    {
                                        if (formConfirmarImpressao.ShowDialog(this) == DialogResult.OK && formConfirmarImpressao.Imprimir)
                                        {
                            // Authorized sales reprint the NFC-e already prepared by
                            // _fiscalManager. Otherwise a non-fiscal crediário receipt is built
                            // from the client name and installments chosen in formCrediario.
                            if (sucesso)
                            {
                                try
                                {
                                    _fiscalManager.ImprimirUltimaNfcePreparada();
                                }
                                catch (Exception exImp)
                                {
                                    // A printer failure only warns; the sale itself is already
                                    // saved and is still cleared below.
                                    System.Windows.Forms.MessageBox.Show("Erro ao imprimir cupom fiscal: " + exImp.Message, "Impressão", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                }
                            }
                                            else
                                            {
                                                TentarImprimirCupomNaoFiscalCrediario(_vendaAtual, totalComDesconto, formCrediario.ClienteNomeSelecionado, formCrediario.ParcelasParaCupom, mensagemRetornoSefazCrediario, true, ValorDescontoCupom, AcrescimoCupom);
                                            }
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Any exception from saving or printing is shown as a warning,
                                    // and execution then continues to the reset below. The sale is
                                    // therefore cleared even when the service call threw.
                                    System.Windows.Forms.MessageBox.Show($"Venda finalizada, mas erro: {ex.Message}", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                }
                                // Resets the sale in a fixed order: items, last-item marker, total
                                // and grid are cleared first so UpdateUI recomputes from an empty
                                // sale, then the active price list is dropped.
                                _vendaAtual.Clear();
                                _ultimoItemAdicionado = null;
                                _totalVendaAtual = 0;
                                dgvCupom.Rows.Clear();
                                UpdateUI();
                                LimparListaPrecoAtiva();
                                MostrarMensagem("Venda a crediário finalizada!", TipoMensagem.Sucesso);
                            }
                        }
                        else
                        {
                            var statusUpdater = new LabelStatusUpdater(lblStatus);
                            // TEF is used only when all three hold: exactly one payment line, a
                            // card or "TEF POS" method, and TefHabilitado. For example, card plus
                            // cash gives a count of 2, so that sale goes to the general path
                            // instead.
                            bool tefPagamentoUnico = pagamentosMultiplos.Count == 1;
                            bool formaPermiteTef = formaPrincipal == "TEF POS" || 
                                                   formaPrincipal == "Cartão de Crédito" || 
                                                   formaPrincipal == "Cartão de Débito";
                            bool vendaComTef = tefPagamentoUnico && formaPermiteTef && TefHabilitado;
                            
                            if (vendaComTef)
                            {
                                bool escolhaUsuarioEmitirNfce;
                                // The coupon number comes from _dbHelper here and is handed to the
                                // TEF finalizer.
                                string numeroCupom = Uteis.GerarNumeroCupom(_dbHelper);
                                // Perguntar se quer emitir NFCe ou cupom simples
                                using (var formEscolhaNfce = new FormEscolhaTipoVenda())
                                {
                                    if (formEscolhaNfce.ShowDialog(this) != DialogResult.OK)
                                    {
                                        txtEntrada.Clear();
                                        txtEntrada.Focus();
                                        return;
                                    }
                                    escolhaUsuarioEmitirNfce = formEscolhaNfce.EmitirNFCe;
                                }
                                
                                // FinalizarVendaComTefAsync takes the NFC-e choice as a delegate.
                                // This closure just returns the value the operator picked above.
                                Func<bool> emitirNfceSelecionado = () => escolhaUsuarioEmitirNfce;
                                
                                try
                                {
                                    // Shows the wait cursor while the TEF transaction runs; the
                                    // finally block restores it on every exit, including the early
                                    // returns.
                                    Cursor = Cursors.WaitCursor;
                                    var (sucessoTef, mensagemRetornoTef, respostaCompletaTef, sefazAutorizadoTef) = await _finalizadorTefPos.FinalizarVendaComTefAsync(
                                        _vendaAtual, 
                                        totalComDesconto, 
                                        formaPrincipal, 
                                        numeroCupom, 
                                        emitirNfceSelecionado, 
                                        statusUpdater, 
                                        cpfCnpjConsumidor,
                                        trocoCliente,
                                        ValorDescontoCupom,
                                        AcrescimoCupom);
                                    
                                    // A non-null full TEF response is treated as a declined
                                    // transaction. Returning here keeps the items in the sale and
                                    // also skips the text-box Clear at the end of the handler.
                                    if (respostaCompletaTef != null)
                                    {
                                        Cursor = Cursors.Default;
                                        MostrarMensagem($"Falha na transação TEF: {respostaCompletaTef}", TipoMensagem.Erro);
                                        System.Windows.Forms.MessageBox.Show(
                                            $"Transação TEF não autorizada.\n\n{respostaCompletaTef}", 
                                            "TEF - Transação Não Autorizada", 
                                            MessageBoxButtons.OK, 
                                            MessageBoxIcon.Warning);
                                        return;
                                    }
                                    
                                    // Only a successful TEF finalization reaches printing and the
                                    // reset. A failure shows an error and returns with the sale
                                    // intact.
                                    if (sucessoTef)
                                    {
                                        // The SEFAZ authorization flag, not sucessoTef, decides
                                        // whether the fiscal NFC-e or a non-fiscal receipt is
                                        // offered.
                                        string mensagemSefaz = sefazAutorizadoTef ? "NFCe autorizada com sucesso!" : null;
                                        using (var formConfirmarImpressao = new FormConfirmarImpressao(totalComDesconto, mensagemRetornoTef, 0, mensagemSefaz, ValorDescontoCupom, AcrescimoCupom))
                                        {
                                            if (formConfirmarImpressao.ShowDialog(this) == DialogResult.OK && formConfirmarImpressao.Imprimir)
                                            {
                                            if (sefazAutorizadoTef)
                                            {
                                                try
                                                {
                                                    _fiscalManager.ImprimirUltimaNfcePreparada();
                                                }
                                                catch (Exception exImp)
                                                {
                                                    System.Windows.Forms.MessageBox.Show("Erro ao imprimir cupom fiscal: " + exImp.Message, "Impressão", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                                }
                                            }
                                                else
                                                {
                                                    // The non-fiscal receipt lists the single payment
                                                    // method and 0 as change.
                                                    TentarImprimirCupomNaoFiscal(_vendaAtual, totalComDesconto, formaPrincipal, null, 0, mensagemRetornoTef, true, ValorDescontoCupom, AcrescimoCupom);
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        System.Windows.Forms.MessageBox.Show("Erro ao finalizar venda.", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                        return;
                                    }
                                    // Same reset sequence as the other paths, run after the print
                                    // dialog closes whether or not the operator chose to print.
                                    _vendaAtual.Clear();
                                    _ultimoItemAdicionado = null;
                                    _totalVendaAtual = 0;
                                    dgvCupom.Rows.Clear();
                                    UpdateUI();
                                    if (sucessoTef)
                                    {
                                        LimparListaPrecoAtiva();
                                    }
                                }
                                catch (PDV.Core.Application.Services.FinalizadorTefException servEx)
                                {
                                    Cursor = Cursors.Default;
                                    MostrarMensagem($"Erro ao processar TEF: {servEx.Message}", TipoMensagem.Erro);
                                    
                                    var result = System.Windows.Forms.MessageBox.Show(
                                        $"Erro ao processar transação TEF.\n\n{servEx.Message}\n\nDeseja continuar mesmo assim?",
                                        "Erro TEF",
                                        MessageBoxButtons.YesNo,
                                        MessageBoxIcon.Warning);
                                    
                                    // Answering No leaves the sale open and untouched. Yes asks
                                    // the NFC-e question again, because the earlier answer is
                                    // scoped to the TEF attempt.
                                    if (result == DialogResult.Yes)
                                    {
                                        // Perguntar se quer emitir NFCe ou cupom simples (para fallback sem TEF)
                                        bool escolhaUsuarioEmitirNfceSemTef;
                                        using (var formEscolhaNfceSemTef = new FormEscolhaTipoVenda())
                                        {
                                            if (formEscolhaNfceSemTef.ShowDialog(this) != DialogResult.OK)
                                            {
                                                txtEntrada.Clear();
                                                txtEntrada.Focus();
                                                return;
                                            }
                                            escolhaUsuarioEmitirNfceSemTef = formEscolhaNfceSemTef.EmitirNFCe;
                                        }
                                        
                                        // The non-TEF fallback receives the single payment method
                                        // and change but no coupon number or total. The discounted
                                        // total is used only for the print dialog below.
                                        var (sucesso, msgRetorno, sefazAutorizado) = await _finalizadorTefPos.FinalizarVendaSemTefAsync(
                                            _vendaAtual, 
                                            formaPrincipal, 
                                            escolhaUsuarioEmitirNfceSemTef, 
                                            statusUpdater, 
                                            cpfCnpjConsumidor,
                                            trocoCliente,
                                            ValorDescontoCupom,
                                            AcrescimoCupom);
                                        
                                        if (sucesso)
                                        {
                                            string mensagemSefaz = sefazAutorizado ? "NFCe autorizada com sucesso!" : null;
                                            using (var formConfirmarImpressao = new FormConfirmarImpressao(totalComDesconto, msgRetorno, 0, mensagemSefaz, ValorDescontoCupom, AcrescimoCupom))
                                            {
                                                if (formConfirmarImpressao.ShowDialog(this) == DialogResult.OK && formConfirmarImpressao.Imprimir)
                                                {
                                                    if (sefazAutorizado)
                                                    {
                                                        try
                                                        {
                                                            _fiscalManager.ImprimirUltimaNfcePreparada();
                                                        }
                                                        catch (Exception exImp)
                                                        {
                                                            System.Windows.Forms.MessageBox.Show("Erro ao imprimir cupom fiscal: " + exImp.Message, "Impressão", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        TentarImprimirCupomNaoFiscal(_vendaAtual, totalComDesconto, formaPrincipal, null, 0, msgRetorno, true, ValorDescontoCupom, AcrescimoCupom);
                                                    }
                                                }
                                            }
                                            // The sale is reset only when the fallback succeeds;
                                            // on failure the error box below leaves every item in
                                            // place.
                                            _vendaAtual.Clear();
                                            _ultimoItemAdicionado = null;
                                            _totalVendaAtual = 0;
                                            dgvCupom.Rows.Clear();
                                            UpdateUI();
                                            LimparListaPrecoAtiva();
                                        }
                                        else
                                        {
                                            System.Windows.Forms.MessageBox.Show("Erro ao finalizar venda.", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Restores the cursor before the message box so the operator
                                    // is not left with a wait cursor. The red status text marks
                                    // the failure, and the sale state is not reset.
                                    Cursor = Cursors.Default;
                                    System.Windows.Forms.MessageBox.Show($"Erro ao finalizar venda via TEF: {ex.Message}", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                    statusUpdater.AtualizarTexto("Erro ao finalizar venda!", "Red");
                                }
                                finally
                                {
                                    Cursor = Cursors.Default;
                                }
                            }
                            else
                            {
                                // General path, taken for several payment lines, non-card methods,
                                // or TEF turned off.
                                try
                                {
                                    // The wait cursor is set before the NFC-e choice dialog opens.
                                    // If that dialog is cancelled, the return passes through
                                    // finally, which restores the default cursor.
                                    Cursor = Cursors.WaitCursor;
                                    
                                    // Perguntar se quer emitir NFCe ou cupom simples
                                    bool escolhaUsuarioEmitirNfce;
                                    using (var formEscolhaNfce = new FormEscolhaTipoVenda())
                                    {
                                        if (formEscolhaNfce.ShowDialog(this) != DialogResult.OK)
                                        {
                                            txtEntrada.Clear();
                                            txtEntrada.Focus();
                                            return;
                                        }
                                        escolhaUsuarioEmitirNfce = formEscolhaNfce.EmitirNFCe;
                                    }
                                    
                                    // Unlike the TEF paths, this call receives the full
                                    // pagamentosMultiplos list, with null in the fifth argument
                                    // and the change amount.
                                    var (sucessoFinalizar, msgRetorno, sefazAutorizado) = await _vendaService.FinalizarVendaAsync(
                                        _vendaAtual, 
                                        formaPrincipal, 
                                        statusUpdater, 
                                        escolhaUsuarioEmitirNfce, 
                                        null, 
                                        pagamentosMultiplos, 
                                        cpfCnpjConsumidor,
                                        trocoCliente,
                                        ValorDescontoCupom,
                                        AcrescimoCupom);
                                    
                                    if (sucessoFinalizar)
                                    {
                                        string mensagemSefaz = sefazAutorizado ? "NFCe autorizada com sucesso!" : null;
                                        // This path passes the real change to the print dialog;
                                        // the TEF and crediário paths pass 0.
                                        using (var formConfirmarImpressao = new FormConfirmarImpressao(totalComDesconto, msgRetorno, trocoCliente, mensagemSefaz, ValorDescontoCupom, AcrescimoCupom))
                                        {
                                            if (formConfirmarImpressao.ShowDialog(this) == DialogResult.OK && formConfirmarImpressao.Imprimir)
                                            {
                                                if (sefazAutorizado)
                                                {
                                                    try
                                                    {
                                                        _fiscalManager.ImprimirUltimaNfcePreparada();
                                                    }
                                                    catch (Exception exImp)
                                                    {
                                                        System.Windows.Forms.MessageBox.Show("Erro ao imprimir cupom fiscal: " + exImp.Message, "Impressão", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                                    }
                                                }
                                                else
                                                {
                                                    // The non-fiscal receipt uses the multi-payment
                                                    // variant so each payment line can be listed
                                                    // alongside the change.
                                                    TentarImprimirCupomNaoFiscalMultiplo(_vendaAtual, totalComDesconto, pagamentosMultiplos, null, trocoCliente, msgRetorno, true, ValorDescontoCupom, AcrescimoCupom);
                                                }
                                            }
                                        }
                                        _vendaAtual.Clear();
                                        _ultimoItemAdicionado = null;
                                        _totalVendaAtual = 0;
                                        dgvCupom.Rows.Clear();
                                        UpdateUI();
                                        LimparListaPrecoAtiva();
                                    }
                                    else
                                    {
                                        // A failed finalization keeps the sale open and only
                                        // points the operator to the log.
                                        MostrarMensagem("Erro ao finalizar venda. Verifique o log.", TipoMensagem.Erro);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Cursor = Cursors.Default;
                                    System.Windows.Forms.MessageBox.Show($"Erro ao finalizar venda: {ex.Message}", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                    statusUpdater.AtualizarTexto("Erro ao finalizar venda!", "Red");
                                }
                                finally
                                {
                                    Cursor = Cursors.Default;
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Enter on an empty box with no items only informs; there is nothing to
                    // finalize.
                    System.Windows.Forms.MessageBox.Show("Adicione itens à venda antes de finalizar.", "Venda Vazia", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    MostrarMensagem("Venda vazia - Adicione produtos", TipoMensagem.Aviso);
                }
            }
            else
            {
                // Any typed text is handed to ProcessarEntrada, including text the user typed in
                // "weight*code" form.
                ProcessarEntrada(codigoDigitado);
            }
            // Clears and refocuses for the next scan after every Enter path that did not return
            // early.
            txtEntrada.Clear();
            txtEntrada.Focus();
        }
    }

    /// <summary>
    /// Reads a weight from the checkout scale with up to two attempts. The second attempt follows
    /// immediately when the first returns too little text or text that does not parse. On success
    /// it writes "weight*code" into the text box and submits it through ProcessarEntrada. On
    /// failure or an exception, it puts the bare code back so the operator can press B again.
    /// </summary>
    private async Task LerPesoEBalancaCheckout(string codigoDigitado)
    {
        try
        {
            // Without a configured serial port no read is tried, and the text box is cleared.
            if (string.IsNullOrEmpty(_balancaCheckout.PortaBalanca))
            {
                Console.WriteLine("[FormPdv] BALANCA CHECKOUT = PORTA SERIAL NAO HABILITADA");
                MostrarMensagem("Porta da balança não configurada", TipoMensagem.Aviso);
                txtEntrada.Clear();
                return;
            }
            
            Console.WriteLine("[FormPdv] BALANCA CHECKOUT");
            MostrarMensagem("Aguardando Peso Balança...", TipoMensagem.Info);
            
            // Awaited, so the UI thread stays free during the 200 ms pause before the scale is
            // queried.
            await System.Threading.Tasks.Task.Delay(200);
            
            Console.WriteLine("[FormPdv] BALANCA CHECKOUT PEDE");
            string? pesoStr = _balancaService.LerPesoBalanca();
            Console.WriteLine($"[FormPdv] BALANCA CHECKOUT RECEBE: {pesoStr}");
            
            // Readings shorter than five characters are ignored and fall through to the second
            // attempt.
            if (!string.IsNullOrEmpty(pesoStr) && pesoStr.Length >= 5)
            {
                // Dots are turned into commas and parsed with pt-BR, where the comma is the
                // decimal separator. For example, "1.250" becomes "1,250" and parses as 1.25.
                // Formatting with "0.000" and swapping commas back gives "1.250", so code 789
                // yields the entry "1.250*789".
                if (decimal.TryParse(pesoStr.Replace(".", ","), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.GetCultureInfo("pt-BR"), out decimal peso))
                {
                    string pesoFormatado = peso.ToString("0.000").Replace(",", ".");
                    txtEntrada.Text = $"{pesoFormatado}*{codigoDigitado}";
                    MostrarMensagem($"{pesoFormatado} X", TipoMensagem.Sucesso);
                    Console.WriteLine($"[FormPdv] Peso lido: {pesoFormatado} kg para código {codigoDigitado}");
                    
                    if (!string.IsNullOrEmpty(codigoDigitado))
                    {
                        // After a 300 ms pause, the combined text goes to ProcessarEntrada, the
                        // same method Enter uses for typed entries, and the box is cleared.
                        await System.Threading.Tasks.Task.Delay(300);
                        ProcessarEntrada(txtEntrada.Text.Trim());
                        txtEntrada.Clear();
                    }
                    return;
                }
            }
            
            // Tentar novamente
            Console.WriteLine("[FormPdv] BALANCA CHECKOUT PEDE (2ª tentativa)");
            // The second attempt queries the scale again with no extra delay and applies the same
            // length and parse rules.
            pesoStr = _balancaService.LerPesoBalanca();
            Console.WriteLine($"[FormPdv] BALANCA CHECKOUT RECEBE (2ª tentativa): {pesoStr}");
            
            if (!string.IsNullOrEmpty(pesoStr) && pesoStr.Length >= 5)
            {
                if (decimal.TryParse(pesoStr.Replace(".", ","), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.GetCultureInfo("pt-BR"), out decimal peso))
                {
                    string pesoFormatado = peso.ToString("0.000").Replace(",", ".");
                    txtEntrada.Text = $"{pesoFormatado}*{codigoDigitado}";
                    MostrarMensagem($"{pesoFormatado} X", TipoMensagem.Sucesso);
                    Console.WriteLine($"[FormPdv] Peso lido (2ª tentativa): {pesoFormatado} kg");
                    
                    if (!string.IsNullOrEmpty(codigoDigitado))
                    {
                        await System.Threading.Tasks.Task.Delay(300);
                        ProcessarEntrada(txtEntrada.Text.Trim());
                        txtEntrada.Clear();
                    }
                    return;
                }
            }
            
            // Both attempts failed: the bare code is restored so the operator can retry with B
            // without retyping it.
            MostrarMensagem("Não foi possível ler peso. Tente novamente.", TipoMensagem.Aviso);
            txtEntrada.Text = codigoDigitado;
            Console.WriteLine($"[FormPdv] Falha ao ler peso - retorno: '{pesoStr}' (length: {pesoStr?.Length ?? 0})");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[FormPdv] Erro ao ler peso da balança: {ex.Message}");
            MostrarMensagem($"Erro ao ler balança: {ex.Message}", TipoMensagem.Erro);
            // On any exception the typed code is also restored; the error text goes to both the
            // console and the status message.
            txtEntrada.Text = codigoDigitado;
        }
    }

    /// <summary>
    /// Creates the local tables, downloads the reference data and saves it, refreshes the form,
    /// updates the pending cash-register opening, then sends pending coupons. Only the
    /// table-creation step catches errors. A failing API request surfaces from the WhenAll await
    /// and ends the sync before anything is saved.
    /// </summary>
    private async System.Threading.Tasks.Task SincronizarDadosAsync()
    {
        // A fresh ApiClient is used for this sync, while the coupon upload further down uses the
        // form's _apiClient field.
        var apiClient = new ApiClient();

        MostrarMensagem("Verificando e criando tabelas...", TipoMensagem.Info);
        try
        {
            // Tables are created before any request. Any failure here stops the sync before the
            // network is touched; SQLite errors are logged with their own message.
            _dbHelper.CriarTabelas();
        }
        catch (Microsoft.Data.Sqlite.SqliteException sqlEx)
        {
            Logger.Error("Erro SQLite ao criar tabelas no FormPdv", sqlEx, "FormPdv.SincronizarDadosAsync");
            MostrarMensagem($"Erro ao criar tabelas: {sqlEx.Message}", TipoMensagem.Erro);
            return;
        }
        catch (Exception exTabelas)
        {
            Logger.Error("Erro ao criar tabelas no FormPdv", exTabelas, "FormPdv.SincronizarDadosAsync");
            MostrarMensagem($"Erro ao criar tabelas: {exTabelas.Message}", TipoMensagem.Erro);
            return;
        }

        MostrarMensagem("Buscando e salvando dados da API...", TipoMensagem.Info);
        // All six requests are started before any await, so they run concurrently; WhenAll then
        // waits for every one of them.
        var cidadesTask = apiClient.GetCidadesAsync();
        var produtosTask = apiClient.BuscarProdutosAsync();
        var clientesTask = apiClient.BuscarClientesAsync();
        var emitenteTask = apiClient.GetEmitenteAsync();
        var tiposPagamentoTask = apiClient.GetTiposPagamentoAsync();
        var configGeralTask = apiClient.GetConfigGeralAsync();

        await System.Threading.Tasks.Task.WhenAll(cidadesTask, produtosTask, clientesTask, emitenteTask, tiposPagamentoTask, configGeralTask);

        // The tasks are already complete, so these awaits only read results. A null result skips
        // saving that entity and leaves its local data as it was.
        var cidades = await cidadesTask;
        if (cidades != null) _dbHelper.SalvarCidades(cidades);

        var produtos = await produtosTask;
        if (produtos != null)
        {
            // Progress from the product save is posted with BeginInvoke, which does not block the
            // save. The IsHandleCreated check skips updates when the form has no window handle to
            // post to.
            await _dbHelper.SalvarProdutosAsync(produtos, (atual, total) =>
            {
                if (IsHandleCreated) BeginInvoke(new Action(() =>
                    MostrarMensagem($"Salvando produtos... {atual}/{total}", TipoMensagem.Info)));
            });
        }

        var clientes = await clientesTask;
        if (clientes != null) _dbHelper.SalvarClientes(clientes);

        var emitente = await emitenteTask;
        if (emitente != null)
        {
            _dbHelper.SalvarEmitente(emitente);

            // The logo is downloaded only when the emitente record names one; a null or empty byte
            // array writes nothing.
            if (!string.IsNullOrWhiteSpace(emitente.Logo))
            {
                try
                {
                    var logoBytes = await apiClient.DownloadLogoAsync(emitente.Logo);
                    if (logoBytes != null && logoBytes.Length > 0)
                    {
                        // The file extension is taken from the logo path, with ".jpeg" used when
                        // it has none. For example, "img/emp.png" is saved as logo.png in the data
                        // directory.
                        var ext = Path.GetExtension(emitente.Logo);
                        if (string.IsNullOrEmpty(ext)) ext = ".jpeg";
                        var pathLogo = Path.Combine(PDV.Core.Shared.Constants.ApplicationConstants.GetDataDirectory(), $"logo{ext}");
                        await File.WriteAllBytesAsync(pathLogo, logoBytes);
                        if (pictureBox1 is not null && IsHandleCreated)
                        {
                            // The picture box is updated through Invoke on the form's thread. The
                            // old image is disposed before the new one replaces it, and a load
                            // failure leaves the box as it is.
                            Invoke(new Action(() =>
                            {
                                try
                                {
                                    pictureBox1.Image?.Dispose();
                                    pictureBox1.Image = System.Drawing.Image.FromFile(pathLogo);
                                }
                                catch { }
                            }));
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Logo errors are only written to the console; the sync goes on with the
                    // remaining data.
                    Console.WriteLine($"[FormPdv] Erro ao baixar logo: {ex.Message}");
                }
            }
            // The emitente display reloads on the form's thread whenever an emitente was received,
            // whether or not the logo step succeeded.
            if (IsHandleCreated) Invoke(new Action(CarregarEmitente));
        }

        var tiposPagamento = await tiposPagamentoTask;
        if (tiposPagamento != null) _dbHelper.SalvarTiposPagamento(tiposPagamento);

        var configGeral = await configGeralTask;
        if (configGeral != null) _dbHelper.SalvarConfigGeral(configGeral);

        // Sincronizar listas de preço
        int empLista = _dbHelper.ObterEmpresaIdLocal();
        // Price lists are fetched only when the local company ID is positive; 0 or below skips
        // them.
        if (empLista > 0)
        {
            var listasPreco = await apiClient.BuscarListasPrecoAsync(empLista);
            if (listasPreco != null)
                _dbHelper.SalvarListasPreco(empLista, listasPreco);
        }

        // With a window handle, config and the main message reload on the form's thread. Without
        // one, _configGeral is set directly from the downloaded config, falling back to the local
        // copy when the download returned null.
        if (IsHandleCreated)
            Invoke(new Action(() => { CarregarConfigGeral(); RestaurarMensagemPrincipal(); }));
        else
            _configGeral = configGeral ?? _dbHelper.GetConfigGeral();

        // Atualiza abertura pendente com dados do servidor
        _caixaService.SincronizarAberturaPendente(Sessao.UsuarioID);

        // Enviar vendas pendentes ao servidor logo após sincronizar
        await EnviarCuponsPendentesAsync();
    }

    /// <summary>
    /// Sends the locally stored sales to the server through the shared Sincronizacao routine and
    /// shows its progress in the status area. The finally block waits three seconds and then shows
    /// "Sistema pronto", so that message appears after both success and failure.
    /// </summary>
    private async System.Threading.Tasks.Task EnviarCuponsPendentesAsync()
    {
        try
        {
            MostrarMensagem("Verificando cupons pendentes...", TipoMensagem.Info);
            // The callback picks the message type from the text: "✓" at the start is success, "⚠"
            // is a warning, and any text containing "Falha" is an error. For example, "Falha ao
            // enviar" shows as an error, while "✓ 3 enviados" shows as success.
            await PDV.Desktop.Wpf.Sincronizacao.EnviarCuponsPendentesAsync(
                _apiClient,
                _dbHelper,
                msg => MostrarMensagem(msg, msg.StartsWith("✓") ? TipoMensagem.Sucesso :
                                            msg.StartsWith("⚠") ? TipoMensagem.Aviso :
                                            msg.Contains("Falha") ? TipoMensagem.Erro : TipoMensagem.Info),
                _caixaService);
        }
        catch (Exception ex)
        {
            MostrarMensagem($"Erro ao enviar cupons pendentes: {ex.Message}", TipoMensagem.Erro);
        }
        finally
        {
            // The three-second pause keeps the last result on screen before it is replaced by the
            // ready message.
            await System.Threading.Tasks.Task.Delay(3000);
            MostrarMensagem("Sistema pronto", TipoMensagem.Info);
        }
    }

    /// <summary>
    /// Envia cupons pendentes silenciosamente em background.
    /// Não exibe mensagens — apenas tenta enviar.
    /// </summary>
    private async System.Threading.Tasks.Task EnviarCuponsPendentesEmBackgroundAsync()
    {
        try
        {
            // Passes null where the foreground version passes its message callback, with the same
            // _apiClient, _dbHelper and _caixaService. Any exception ends the attempt here and
            // never reaches the caller.
            await PDV.Desktop.Wpf.Sincronizacao.EnviarCuponsPendentesAsync(_apiClient, _dbHelper, null, _caixaService);
        }
        catch { /* silencia erros em background */ }
    }
}
