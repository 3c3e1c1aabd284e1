/*
 * Keeps the sales screen's cash-register state, back-office connection indicator, issuer and
 * operator header, and scale-label barcode entry working together. Loaders such as
 * CarregarEmitente, CarregarConfigGeral and VerificarCaixaAberto fill shared fields and header
 * labels. AtualizarStatusCaixa stores _ultimoStatusCaixa and repaints the title and the F2 button
 * from it and from _caixaAberto. VerificarEAbriCaixaSeNecessario is the gate that product search,
 * label entry and the standby loop pass through before selling. Three timers started by
 * IniciarMonitoramentoConexao run until OnFormClosed. Each label parser slices the barcode, finds
 * the product by PLU, applies the active price list, and adds the item with a fixed price and
 * quantity.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using System.Net.Http;
using Microsoft.Extensions.Configuration;
using PDV.Core.Domain.Entities;
using PDV.Core.Domain.Enums;
using PDV.Core.Application.Services.Interfaces;
using PDV.Core.Infrastructure.Data;
using PDV.Core.Infrastructure.Printing;
using PDV.Desktop.Forms.Floating;
using PDV.Desktop.Forms.Balanca;
using PDV.Desktop.Wpf;

namespace PDV.Desktop
{
    public partial class FormPdv : FormLayoutPadrao
    {
        #region Lista de preços PDV (CRUD + RENTABILIDADE)

        /// <summary>
        /// Clears the in-memory selection before the database write. If the write throws, the
        /// screen has still stopped using the list. The failure is only logged, and the main
        /// message is restored either way.
        /// </summary>
        private void LimparListaPrecoAtiva()
        {
            _listaPrecoAtivaId = null;
            _listaPrecoAtivaNome = null;

            try
            {
                // Passing null for both id and name records the cleared selection through the
                // database helper.
                _dbHelper.DefinirPdvListaPrecoAtiva(null, null);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[FormPdv] LimparListaPrecoAtiva (DB): " + ex.Message);
            }

            RestaurarMensagemPrincipal();
        }

        #endregion

        /// <summary>
        /// Returns null for a null product. Otherwise it asks the helper for the sale unit value
        /// for the active list, which may be null, and the product id, passing the product's own
        /// value ("" when null) as the base. An unchanged value returns the same instance. A
        /// different value returns a copy carrying the new price, so the product object the caller
        /// looked up is not modified.
        /// </summary>
        private static Produto ClonarProdutoComPrecoDeVenda(
            DatabaseHelper db,
            int? listaAtivaId,
            Produto origem)
        {
            if (origem == null)
                return null;

            string vuOriginal = origem.ValorUnitario ?? "";
            string vuVenda = db.ResolverValorUnitarioVenda(listaAtivaId, origem.Id, vuOriginal);
            // The comparison is ordinal text, so "10,00" against "10.00" counts as a change and
            // produces a copy even though the amounts are equal.
            if (string.Equals(vuVenda, origem.ValorUnitario, StringComparison.Ordinal))
                return origem;

            // A JSON round trip gives a detached copy of the serializable state. If it yields
            // null, the original is returned with its original price.
            var c = JsonConvert.DeserializeObject<Produto>(JsonConvert.SerializeObject(origem));
            if (c == null)
                return origem;

            c.ValorUnitario = vuVenda;
            return c;
        }

        /// <summary>
        /// Returns null when CarregarConfigGeral has not run or failed, because that path leaves
        /// _configGeral null.
        /// </summary>
        private string GetSenhaManipulacao()
        {
            return _configGeral?.SenhaManipulaValor;
        }

        /// <summary>
        /// Marshals to the UI thread first. It then stores the status and repaints the title before
        /// the F2 button.
        /// </summary>
        private void AtualizarStatusCaixa(string status, bool aberto)
        {
            if (InvokeRequired)
            {
                Invoke(new Action(() => AtualizarStatusCaixa(status, aberto)));
                return;
            }

            // A null status is stored as "ABERTO", which the title shows as "CAIXA LIVRE".
            _ultimoStatusCaixa = status ?? "ABERTO";
            AtualizarTituloPrincipal();
            AtualizarBotaoCaixa();
        }

        private void AtualizarBotaoCaixa()
        {
            if (InvokeRequired)
            {
                Invoke(new Action(AtualizarBotaoCaixa));
                return;
            }

            if (btnF2 == null)
                return;

            // The caption follows _caixaAberto, not the status string. After a local opening that
            // failed to sync, the status is "OFFLINE" but _caixaAberto is true, so F2 reads
            // "Fechar Caixa".
            btnF2.Text = _caixaAberto ? "F2 Fechar Caixa" : "F2 Abrir Caixa";

            // F3 is hidden again on every repaint of the cash button.
            if (btnF3 != null)
                btnF3.Visible = false;
        }

        private void AtualizarTituloPrincipal()
        {
            if (InvokeRequired)
            {
                Invoke(new Action(AtualizarTituloPrincipal));
                return;
            }

            // An item in the current sale overrides every cash status. This branch returns early,
            // so the main message is not restored here.
            if (_vendaAtual != null && _vendaAtual.Count > 0)
            {
                lblTitulo.Text = "VENDA EM ANDAMENTO";
                return;
            }

            // Known statuses get fixed titles; any other value is shown as is. For example, "ERRO"
            // set by VerificarCaixaAberto becomes "CAIXA — ERRO".
            switch (_ultimoStatusCaixa)
            {
                case "ABERTO":
                    lblTitulo.Text = "CAIXA LIVRE";
                    break;

                case "FECHADO":
                    lblTitulo.Text = "CAIXA FECHADO";
                    break;

                case "OFFLINE":
                    lblTitulo.Text = "CAIXA LIVRE (OFFLINE)";
                    break;

                case "INDEFINIDO":
                    lblTitulo.Text = "CAIXA INDEFINIDO";
                    break;

                default:
                    lblTitulo.Text = "CAIXA — " + _ultimoStatusCaixa;
                    break;
            }

            RestaurarMensagemPrincipal();
        }

        /// <summary>
        /// Starts three WinForms timers that tick on the UI thread. The connection check runs every
        /// 30 000 ms, a silent product sync every 300 000 ms (5 × 60 × 1000), and pending-coupon
        /// sending every 60 000 ms. The timers are kept in fields so OnFormClosed can stop them.
        /// </summary>
        private void IniciarMonitoramentoConexao()
        {
            _timerConexao = new System.Windows.Forms.Timer();
            _timerConexao.Interval = 30000;
            _timerConexao.Tick += async (s, e) => await VerificarConexaoAsync();
            _timerConexao.Start();
            // Runs one check immediately so the indicator does not wait 30 seconds for the first
            // tick. The returned task is not awaited here.
            VerificarConexaoAsync();

            _timerProdutos = new System.Windows.Forms.Timer();
            _timerProdutos.Interval = 5 * 60 * 1000;
            _timerProdutos.Tick += async (s, e) => await SincronizarProdutosAsync(silencioso: true);
            _timerProdutos.Start();

            _timerEnvioVendas = new System.Windows.Forms.Timer();
            _timerEnvioVendas.Interval = 60 * 1000;
            _timerEnvioVendas.Tick += (s, e) => EnviarCuponsPendentesEmBackgroundAsync();
            _timerEnvioVendas.Start();
        }

        private async System.Threading.Tasks.Task VerificarConexaoAsync()
        {
            bool online = await _apiClient.VerificarConexaoAsync();

            // Checks InvokeRequired so the indicator is always painted on the UI thread, whatever
            // thread resumes after the await.
            if (this.InvokeRequired)
                this.Invoke(new Action(() => AtualizarIndicadorConexao(online)));
            else
                AtualizarIndicadorConexao(online);
        }

        /// <summary>
        /// The button colour and text are repainted on every check. _estaOffline works as an edge
        /// detector, so the operator sees a message only when the state flips. Repeated online or
        /// offline results stay silent, and while _estaOffline is false an online result shows no
        /// message.
        /// </summary>
        private void AtualizarIndicadorConexao(bool online)
        {
            if (online)
            {
                btnStatusConexao.Text = "● ONLINE";
                btnStatusConexao.BackColor = System.Drawing.Color.FromArgb(25, 118, 210);

                if (_estaOffline)
                {
                    // Voltou a ficar online — avisa o operador
                    _estaOffline = false;
                    MostrarMensagem("✓ Conexão com a retaguarda restabelecida",
                        PDV.Core.Domain.Enums.TipoMensagem.Sucesso);
                }
            }
            else
            {
                btnStatusConexao.Text = "● OFFLINE";
                btnStatusConexao.BackColor = System.Drawing.Color.FromArgb(183, 28, 28);

                if (!_estaOffline)
                {
                    // Primeira vez que detecta offline — avisa o operador
                    _estaOffline = true;
                    MostrarMensagem("⚠ Sem conexão com a retaguarda — modo offline ativo",
                        PDV.Core.Domain.Enums.TipoMensagem.Aviso);
                }
            }
        }

        /// <summary>
        /// Stops and disposes all three timers before the base close runs, so no tick fires against
        /// a closed form. The null-conditional calls cover a form that never started monitoring.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            _timerConexao?.Stop();
            _timerConexao?.Dispose();

            _timerProdutos?.Stop();
            _timerProdutos?.Dispose();

            _timerEnvioVendas?.Stop();
            _timerEnvioVendas?.Dispose();

            base.OnFormClosed(e);
        }

        /// <summary>
        /// Standby is skipped only when the setting is explicitly false. If _configuration is null,
        /// the comparison yields null, which is not false, so standby still runs with its defaults.
        /// </summary>
        private void ExibirStandby()
        {
            if (_configuration?.GetSection("Sistema").GetValue<bool>("StandbyAtivo", true) == false)
                return;

            // Uses ??, so an empty but non-null NomeFantasia is shown as the title.
            // CarregarEmitente uses IsNullOrEmpty instead and would fall through to Nome.
            string titulo = ConfigGlobais?.NomeFantasia
                            ?? ConfigGlobais?.Nome
                            ?? PDV.Core.Infrastructure.Oem.OemBranding.NomeStandbyPadrao;
            string subTitulo = _configuration?.GetSection("Sistema")
                               .GetValue<string>("StandbySubTitulo") ?? "O SISTEMA DO FUTURO";

            // Each pass shows a fresh modal standby and disposes it on close, then requires a cash
            // opening. If the operator cancels the opening, _caixaAberto stays false and the
            // standby appears again. The loop ends only when the cash is open or _saindo is set.
            while (!_caixaAberto && !_saindo)
            {
                _standbyAtivo = new FormStandby(titulo, subTitulo);
                _standbyAtivo.ShowDialog(this);

                _standbyAtivo.Dispose();
                _standbyAtivo = null;

                // Checked right after the dialog closes, so an exit request ends the loop without
                // prompting for a cash opening.
                if (_saindo) break;

                if (!_caixaAberto)
                    VerificarEAbriCaixaSeNecessario();
            }
        }

        /// <summary>
        /// Loads the issuer synchronously on the calling thread and updates the header label and
        /// main message. When nothing is found, it hands off to a background retry. An exception
        /// shows a message box and leaves ConfigGlobais null, because it was cleared at the start.
        /// </summary>
        private void CarregarEmitente()
        {
            try
            {
                // Limpar cache antes de carregar novamente
                ConfigGlobais = null;

                // Tentar carregar com retry (máximo 3 tentativas)
                int tentativas = 0;
                // Trace with no issuer: read 1 fails, tentativas becomes 1, sleep, log "Tentativa
                // 2". Read 2 fails, tentativas becomes 2, sleep, log "Tentativa 3". Read 3 fails,
                // tentativas becomes 3, no sleep, and the loop exits. That is three reads and two
                // 500 ms sleeps that block the caller.
                while (ConfigGlobais == null && tentativas < 3)
                {
                    ConfigGlobais = _dbHelper.GetEmitente();
                    if (ConfigGlobais == null)
                    {
                        tentativas++;
                        if (tentativas < 3)
                        {
                            System.Threading.Thread.Sleep(500); // Aguardar 500ms antes de tentar novamente
                            Console.WriteLine($"[FormPdv] Tentativa {tentativas + 1} de carregar emitente...");
                        }
                    }
                }

                if (ConfigGlobais != null)
                {
                    // Empty values fall through: NomeFantasia, then Nome, then "—".
                    string nomeExibir = !string.IsNullOrEmpty(ConfigGlobais.NomeFantasia)
                        ? ConfigGlobais.NomeFantasia
                        : (!string.IsNullOrEmpty(ConfigGlobais.Nome) ? ConfigGlobais.Nome : "—");

                    lblTopEmpresa.Text = nomeExibir;
                    Console.WriteLine($"[FormPdv] Emitente carregado: ID={ConfigGlobais.Id}, Nome={nomeExibir}");
                    MostrarMensagem("Emitente carregado: " + nomeExibir, TipoMensagem.Info);
                }
                else
                {
                    lblTopEmpresa.Text = "Não configurado";
                    Console.WriteLine("[FormPdv] ERRO: Nenhum emitente encontrado no banco de dados");
                    // The warning is shown on every failed load, including each one triggered by
                    // the background retry.
                    MostrarMensagem("Aviso: Nenhum emitente encontrado no banco de dados.", TipoMensagem.Aviso);

                    // Tentar novamente em 2 segundos (pode ser que a tabela ainda não tenha sido populada)
                    AgendarNovaTentativaEmitente();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[FormPdv] Erro ao carregar emitente: " + ex.Message);
                MessageBox.Show("Erro ao carregar emitente: " + ex.Message, "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
                MostrarMensagem("Erro ao carregar emitente!", TipoMensagem.Erro);
                lblTopEmpresa.Text = "Erro ao carregar";
            }
        } // fecha CarregarEmitente

        /// <summary>
        /// After 2 seconds on a pool thread, it reads the issuer off the UI thread. If none exists,
        /// it schedules itself again, so polling repeats every 2 seconds while the form handle
        /// exists. Once an issuer is found, CarregarEmitente runs on the UI thread and reads it
        /// again. An exception from GetEmitente inside the continuation ends the chain.
        /// </summary>
        private void AgendarNovaTentativaEmitente()
        {
            Task.Delay(2000).ContinueWith(_ =>
            {
                // Stops the retry chain once the form's window handle no longer exists.
                if (!this.IsHandleCreated)
                    return;

                // Checks off the UI thread; the screen reloads only once an issuer exists.
                if (_dbHelper.GetEmitente() == null)
                {
                    AgendarNovaTentativaEmitente();
                    return;
                }

                this.Invoke(new Action(() =>
                {
                    Console.WriteLine("[FormPdv] Tentando carregar emitente novamente...");
                    CarregarEmitente();
                }));
            });
        }

        private void ConfigurarBalança()
        {
            try
            {
                using (var form = new FormConfigBalanca())
                {
                    // The scale configuration is reloaded only on OK. Cancelling leaves the
                    // settings already in use unchanged.
                    if (form.ShowDialog() == DialogResult.OK)
                    {
                        CarregarConfiguracaoBalanca();
                        MostrarMensagem("Configurações da balança salvas com sucesso!", TipoMensagem.Sucesso);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erro ao configurar balança: " + ex.Message, "Erro",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void CarregarUsuario()
        {
            try
            {
                // Both a positive user id and a non-empty name are required; otherwise the header
                // shows "Não identificado".
                if (Sessao.UsuarioID > 0 && !string.IsNullOrEmpty(Sessao.UsuarioNome))
                {
                    lblTopOperador.Text = $"{Sessao.UsuarioNome}";
                }
                else
                {
                    lblTopOperador.Text = "Não identificado";
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Erro ao carregar usuário: " + ex.Message);
                lblTopOperador.Text = "Erro ao carregar";
            }
        }

        private void CarregarConfigGeral()
        {
            try
            {
                // Any failure leaves _configGeral null, so GetSenhaManipulacao returns null
                // afterwards.
                _configGeral = _dbHelper.GetConfigGeral();

                // Log para debug
                if (_configGeral != null)
                {
                    // Logs only whether a handling password is set, never its value.
                    Console.WriteLine($"[FormPdv] ConfigGeral carregada: SenhaManipula={((string.IsNullOrWhiteSpace(_configGeral.SenhaManipulaValor) ? "NÃO" : "SIM"))}");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[FormPdv] Erro ao carregar ConfigGeral: {ex.Message}");
                _configGeral = null;
            }
        }

        /// <summary>
        /// Refreshes _caixaAberto from the cash service for the session user. With no user, or on
        /// an exception, _caixaAberto is not assigned and keeps its previous value, while the
        /// status becomes "INDEFINIDO" or "ERRO".
        /// </summary>
        private void VerificarCaixaAberto()
        {
            try
            {
                if (Sessao.UsuarioID > 0)
                {
                    _caixaAberto = _caixaService.VerificarCaixaAberto(Sessao.UsuarioID);

                    if (_caixaAberto)
                    {
                        var caixa = _caixaService.BuscarCaixaAberto(Sessao.UsuarioID);

                        // The cash number label is updated only when an open cash record is found;
                        // otherwise it keeps its previous text.
                        if (caixa != null)
                            lblTopCaixa.Text = caixa.Id.ToString();

                        AtualizarStatusCaixa("ABERTO", true);
                        MostrarMensagem("✓ Caixa está aberto", TipoMensagem.Sucesso);
                        Console.WriteLine("Caixa verificado: ABERTO");
                    }
                    else
                    {
                        AtualizarStatusCaixa("FECHADO", false);
                        MostrarMensagem("⚠ Caixa está FECHADO - Abra o caixa para iniciar vendas", TipoMensagem.Aviso);
                        Console.WriteLine("Caixa verificado: FECHADO");
                    }
                }
                else
                {
                    AtualizarStatusCaixa("INDEFINIDO", false);
                    MostrarMensagem("⚠ Não foi possível verificar o caixa - Usuário não identificado", TipoMensagem.Aviso);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Erro ao verificar caixa: " + ex.Message);
                AtualizarStatusCaixa("ERRO", false);
                MostrarMensagem("Erro ao verificar status do caixa", TipoMensagem.Erro);
            }
        }

        /// <summary>
        /// Verifica se o caixa está aberto e, se não estiver, exige abertura obrigatória
        /// </summary>
        /// <returns>True se o caixa está aberto, False se foi cancelado</returns>
        private bool VerificarEAbriCaixaSeNecessario()
        {
            // Always re-reads the cash state first, so a cash opened elsewhere is accepted without
            // prompting.
            VerificarCaixaAberto();

            if (_caixaAberto)
            {
                return true;
            }

            // No cash can be opened without a session user, so the method fails before any dialog.
            if (Sessao.UsuarioID <= 0)
            {
                MostrarMensagem("⚠ Não é possível abrir o caixa - Usuário não identificado", TipoMensagem.Aviso);
                return false;
            }

            MostrarMensagem("⚠ Caixa está FECHADO - Abra o caixa para continuar", TipoMensagem.Aviso);

            // This box offers only OK. The operator's chance to cancel comes in the opening dialog
            // that follows.
            var resultado = MessageBox.Show(
                "O caixa está FECHADO.\n\nPara lançar produtos ou finalizar vendas é necessário abrir o caixa primeiro.\n\nClique OK para abrir o caixa agora.",
                "⚠ Caixa Fechado",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);

            var formAbrir = new AbrirCaixaDialog();
            // The dialog's ShowDialog result is a nullable bool. Comparing it with true treats
            // both null and false as a cancelled opening.
            bool dialogResult = formAbrir.ShowDialog() == true;

            if (dialogResult)
            {
                decimal valorAbertura = formAbrir.ValorAbertura;
                string observacao = formAbrir.Observacao;

                // When the service refuses the opening, _caixaAberto stays false and the method
                // returns false with an error message.
                if (_caixaService.AbrirCaixa(Sessao.UsuarioID, valorAbertura, observacao))
                {
                    // Set as soon as the local opening succeeds, whatever the sync result. Sales
                    // can therefore proceed even when the back office was unreachable.
                    _caixaAberto = true;

                    var caixa = _caixaService.BuscarCaixaAberto(Sessao.UsuarioID);

                    if (caixa != null)
                        lblTopCaixa.Text = caixa.Id.ToString();

                    // The sync result only chooses between the "ABERTO" and "OFFLINE" status. In
                    // both branches the cash is treated as open.
                    bool sincronizado = _caixaService.SincronizarAberturaPendente(Sessao.UsuarioID);

                    if (sincronizado)
                    {
                        AtualizarStatusCaixa("ABERTO", true);
                        // The amount is formatted as pt-BR currency, so 150 shows as R$ 150,00.
                        MostrarMensagem(
                            "✓ Caixa aberto e sincronizado com " +
                            valorAbertura.ToString("C", new System.Globalization.CultureInfo("pt-BR")),
                            TipoMensagem.Sucesso);
                    }
                    else
                    {
                        AtualizarStatusCaixa("OFFLINE", false);
                        MostrarMensagem(
                            "⚠ Caixa aberto localmente mas não sincronizado com a retaguarda - verifique a conexão",
                            TipoMensagem.Aviso);

                        MessageBox.Show(
                            "O caixa foi aberto localmente, mas não foi possível sincronizar com a retaguarda.\n\n" +
                            "As vendas serão salvas localmente e sincronizadas quando a conexão for restabelecida.\n\n" +
                            "A sincronização automática tentará enviar os dados quando a conexão voltar.",
                            "Caixa não sincronizado",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);
                    }

                    Console.WriteLine(
                        $"Caixa aberto: usuário {Sessao.UsuarioID}, valor {valorAbertura}, API={sincronizado}");

                    // Receipt printing is attempted after either sync outcome, before reporting
                    // success.
                    TentarImprimirAberturaCaixa(valorAbertura, observacao);

                    return true;
                }

                MostrarMensagem("✗ Erro ao abrir caixa - Venda não pode ser processada", TipoMensagem.Erro);
                return false;
            }

            MostrarMensagem("⚠ Abertura do caixa cancelada - Venda não pode ser processada", TipoMensagem.Aviso);
            return false;
        }

        /// <summary>
        /// Handled and SuppressKeyPress stop each matched key from reaching the focused control's
        /// own handling. Plain P, Ctrl+O and Delete are tested first and return early.
        /// </summary>
        private void FormPdv_KeyDown(object sender, KeyEventArgs e)
        {

            // ========== ATALHO P - Pesquisa de produtos ==========
            if (e.KeyCode == Keys.P && !e.Control && !e.Alt && !e.Shift)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                AbrirFormBuscaProduto();
                return;
            }

            if (e.KeyCode == Keys.O && e.Control && !e.Alt && !e.Shift)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                BtnOrcamentos_Click(null, EventArgs.Empty);
                return;
            }

            // Delete removes the selected sale item only when the entry box is blank. While the
            // operator is typing, Delete keeps its normal editing behaviour.
            if (e.KeyCode == Keys.Delete && !e.Control && !e.Alt && !e.Shift && string.IsNullOrWhiteSpace(txtEntrada.Text))
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                RemoverItemSelecionado();
                return;
            }

            // Outros atalhos existentes (F1, F4, F6, etc.)
            if (!e.Control && !e.Alt && !e.Shift)
            {
                // Function keys fire only without modifiers. F3 and F5 have no case here, so they
                // are not intercepted.
                switch (e.KeyCode)
                {
                    case Keys.F1: e.Handled = true; e.SuppressKeyPress = true; BtnF1_Click(null, e); break;
                    case Keys.F2: e.Handled = true; e.SuppressKeyPress = true; BtnF2_Click(null, e); break;
                    case Keys.F4: e.Handled = true; e.SuppressKeyPress = true; BtnF4_Click(null, e); break;
                    case Keys.F6: e.Handled = true; e.SuppressKeyPress = true; BtnF6_Click(null, e); break;
                    case Keys.F7: e.Handled = true; e.SuppressKeyPress = true; BtnF7_Click(null, e); break;
                    case Keys.F8: e.Handled = true; e.SuppressKeyPress = true; BtnF8_Click(null, e); break;
                    case Keys.F9: e.Handled = true; e.SuppressKeyPress = true; BtnF9_Click(null, e); break;
                    case Keys.F10: e.Handled = true; e.SuppressKeyPress = true; BtnF10_Click(null, e); break;
                    case Keys.F11: e.Handled = true; e.SuppressKeyPress = true; BtnF11_Click(null, e); break;
                    case Keys.F12: e.Handled = true; e.SuppressKeyPress = true; BtnF12_Click(null, e); break;
                }
            }
        }

        /// <summary>
        /// Goes through the cash gate before searching. If the cash stays closed, it adds its own
        /// warning after the gate's messages.
        /// </summary>
        private void AbrirFormBuscaProduto()
        {
            // Verifica se o caixa está aberto
            if (!VerificarEAbriCaixaSeNecessario())
            {
                MostrarMensagem("⚠ Abra o caixa antes de lançar produtos", TipoMensagem.Aviso);
                return;
            }

            // Abre o formulário de busca com quantidade 1 (padrão)
            AbrirFormBuscaProdutoComFiltro(String.Empty, 1m);
        }

        /// <summary>
        /// Processa código de barras no formato Plu5 – 5 Dígitos PLU + Preço Total (2 casas decimais).
        /// A quantidade é calculada dividindo o Preço Total pelo preço unitário do produto.
        /// Ex: "2000120080012" → PLU=12, Preço Total=R$8,00
        /// </summary>
        private bool ProcessarEtiqueta_Plu5Preco(string codigo, bool mostrarErroSeNaoAchar)
        {
            // Layout is [0] prefix, [1..5] PLU, [6..10] total price in cents, so the code needs at
            // least 11 characters or Substring throws. For "2000120080012", "00012" gives PLU 12
            // and "00800" gives 800, which is 8,00. A zero PLU or zero price rejects the code.
            string pluStr = codigo.Substring(1, 5);
            string pesoStr = codigo.Substring(6, 5);

            if (!int.TryParse(pluStr, out int plu) || plu == 0) return false;
            if (!decimal.TryParse(pesoStr, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out decimal rawPreco) || rawPreco <= 0) return false;

            decimal precoTotal = rawPreco / 100m;

            var produto = BuscarProdutoPorPlu(plu);
            if (produto == null)
            {
                if (mostrarErroSeNaoAchar)
                    MostrarMensagem(
                        $"✗ PLU '{pluStr}' não encontrado. Verifique 'Referência Balança' no cadastro.",
                        TipoMensagem.Erro);
                // When the PLU is unknown, this returns true if the error was shown and false when
                // silent.
                return mostrarErroSeNaoAchar;
            }

            // The active price list is applied before the unit price is read, so the quantity is
            // derived from the list price.
            produto = ClonarProdutoComPrecoDeVenda(_dbHelper, _listaPrecoAtivaId, produto);

            // unitPreco é o preço oficial do produto no cadastro
            decimal.TryParse(
                produto.ValorUnitario?.Replace(',', '.'),
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture,
                out decimal unitPreco);

            // unitPreco stays 0 when ValorUnitario is null or not numeric, because the TryParse
            // result is ignored; the comma swap lets "20,00" parse under invariant culture. At
            // 20,00 per unit, an 8,00 label gives 8 / 20 = 0.400. At zero unit price, the quantity
            // is 1 and the label total becomes the price.
            decimal quantidade = unitPreco > 0
                ? Math.Round(precoTotal / unitPreco, 3)
                : 1m;

            // Lança com a quantidade calculada e o preço unitário do cadastro (ou o preço da etiqueta, se não houver).
            AdicionarProdutoNaVendaComPrecoFixo(produto, quantidade, unitPreco > 0 ? unitPreco : precoTotal);

            // The log always says kg, even though this quantity is derived from price.
            Console.WriteLine(
                $"[EtiquetaBalanca] PLU5+PREÇO | PLU={plu} | {produto.Nome} | {quantidade:0.000} kg | R${precoTotal:F2}");
            return true;
        }

        /// <summary>
        /// Processa código de barras no formato Plu6 – 6 Dígitos PLU + Peso.
        /// Ex: "2000123012457" → PLU=123, Peso=1.245kg
        /// O preço de cobrança vem do valor unitário do produto no cadastro.
        /// </summary>
        private bool ProcessarEtiqueta_Plu6Peso(string codigo, bool mostrarErroSeNaoAchar)
        {
            // Posições: [0]=prefixo '2', [1..6]=PLU(6), [7..11]=peso(5 dígitos)
            string pluStr = codigo.Substring(1, 6);
            // For "2000123012457", "000123" gives PLU 123 and "01245" gives 1245 grams, so the
            // largest weight this format can carry is 99.999 kg.
            string pesoStr = codigo.Substring(7, 5);

            if (!int.TryParse(pluStr, out int plu) || plu == 0) return false;
            if (!decimal.TryParse(pesoStr, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out decimal rawPeso) || rawPeso <= 0) return false;

            // An integer divided by 1000 already has at most three decimals, so the rounding keeps
            // 1245 as 1.245.
            decimal peso = Math.Round(rawPeso / 1000m, 3);

            var produto = BuscarProdutoPorPlu(plu);
            if (produto == null)
            {
                if (mostrarErroSeNaoAchar)
                    MostrarMensagem(
                        $"✗ PLU '{pluStr}' não encontrado. Verifique 'Referência Balança' no cadastro.",
                        TipoMensagem.Erro);
                // Unlike the other three parsers, an unknown PLU here returns false even after the
                // error is shown.
                return false;
            }

            produto = ClonarProdutoComPrecoDeVenda(_dbHelper, _listaPrecoAtivaId, produto);

            decimal.TryParse(
                produto.ValorUnitario?.Replace(',', '.'),
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture,
                out decimal unitPreco);

            // The weight is the quantity, and the list or catalogue price is the unit price; an
            // unparsable price goes in as 0. For example, 1.245 kg at 29.90 is 37.2255, which the
            // log shows as 37.23.
            AdicionarProdutoNaVendaComPrecoFixo(produto, peso, unitPreco);

            Console.WriteLine(
                $"[EtiquetaBalanca] PLU6+PESO | PLU={plu} | {produto.Nome} | {peso:0.000} kg × R${unitPreco:F2}/kg = R${Math.Round(peso * unitPreco, 2):F2}");
            return true;
        }

        /// <summary>
        /// Processa código de barras no formato Plu4 – PLU(4) + Preço Total(6, 2 casas decimais).
        /// A quantidade é calculada dividindo o Preço Total pelo preço unitário do produto.
        /// Ex: "2001200080017" → PLU=12, Preço Total=R$8,00
        /// </summary>
        private bool ProcessarEtiqueta_Plu4Preco(string codigo, bool mostrarErroSeNaoAchar)
        {
            // Layout is [0] prefix, [1..4] PLU, [5..10] price in cents. For "2001200080017",
            // "0012" gives PLU 12 and "000800" gives 8,00. The six-digit price allows up to
            // 9999,99.
            string pluStr = codigo.Substring(1, 4);
            string pesoStr = codigo.Substring(5, 6);

            if (!int.TryParse(pluStr, out int plu) || plu == 0) return false;
            if (!decimal.TryParse(pesoStr, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out decimal rawPreco) || rawPreco <= 0) return false;

            // The price is in cents, so 800 becomes 8,00; the quantity below is derived exactly as
            // in the five-digit PLU format.
            decimal precoTotal = rawPreco / 100m;

            var produto = BuscarProdutoPorPlu(plu);
            if (produto == null)
            {
                if (mostrarErroSeNaoAchar)
                    MostrarMensagem(
                        $"✗ PLU '{pluStr}' não encontrado. Verifique 'Referência Balança' no cadastro.",
                        TipoMensagem.Erro);
                return mostrarErroSeNaoAchar;
            }

            produto = ClonarProdutoComPrecoDeVenda(_dbHelper, _listaPrecoAtivaId, produto);

            decimal.TryParse(
                produto.ValorUnitario?.Replace(',', '.'),
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture,
                out decimal unitPreco);

            decimal quantidade = unitPreco > 0
                ? Math.Round(precoTotal / unitPreco, 3)
                : 1m;

            // Lança com a quantidade calculada e o preço unitário do cadastro (ou o preço da etiqueta, se não houver).
            AdicionarProdutoNaVendaComPrecoFixo(produto, quantidade, unitPreco > 0 ? unitPreco : precoTotal);

            Console.WriteLine(
                $"[EtiquetaBalanca] PLU4+PREÇO | PLU={plu} | {produto.Nome} | {quantidade:0.000} kg | R${precoTotal:F2}");
            return true;
        }

        /// <summary>
        /// Processa código de barras no formato Plu4 – PLU(4) + Peso(6).
        /// Ex: "2210000124508" → PLU=2100, Peso=1.245kg
        /// O preço de cobrança vem do valor unitário do produto no cadastro.
        /// </summary>
        private bool ProcessarEtiqueta_Plu4Peso(string codigo, bool mostrarErroSeNaoAchar)
        {
            // Posições: [0]=prefixo '2', [1..4]=PLU(4), [5..10]=peso(6 dígitos)
            string pluStr = codigo.Substring(1, 4);
            // For "2210000124508", "2100" gives PLU 2100 and "001245" gives 1.245 kg. The
            // six-digit weight allows up to 999.999 kg.
            string pesoStr = codigo.Substring(5, 6);

            if (!int.TryParse(pluStr, out int plu) || plu == 0) return false;
            if (!decimal.TryParse(pesoStr, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out decimal rawPeso) || rawPeso <= 0) return false;

            decimal peso = Math.Round(rawPeso / 1000m, 3);

            var produto = BuscarProdutoPorPlu(plu);
            if (produto == null)
            {
                if (mostrarErroSeNaoAchar)
                    MostrarMensagem(
                        $"✗ PLU '{pluStr}' não encontrado. Verifique 'Referência Balança' no cadastro.",
                        TipoMensagem.Erro);
                return mostrarErroSeNaoAchar;
            }

            produto = ClonarProdutoComPrecoDeVenda(_dbHelper, _listaPrecoAtivaId, produto);

            decimal.TryParse(
                produto.ValorUnitario?.Replace(',', '.'),
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture,
                out decimal unitPreco);

            // The weight is the quantity, and the parsed unit price is charged; a null or
            // unparsable ValorUnitario gives 0.
            AdicionarProdutoNaVendaComPrecoFixo(produto, peso, unitPreco);

            Console.WriteLine(
                $"[EtiquetaBalanca] PLU4+PESO | PLU={plu} | {produto.Nome} | {peso:0.000} kg × R${unitPreco:F2}/kg = R${Math.Round(peso * unitPreco, 2):F2}");
            return true;
        }

        /// <summary>
        /// Busca produto pelo campo ReferenciaBalanca (PLU).
        /// Primeiro procura pelo ReferenciaBalanca; se não achar, tenta pelo ID direto.
        /// </summary>
        private Produto BuscarProdutoPorPlu(int plu)
        {
            // Loads the full product list on every label read. A ReferenciaBalanca match wins over
            // an Id match, and duplicates resolve to the first in list order. For example, with
            // PLU 12, a product whose ReferenciaBalanca is 12 is chosen over the product whose Id
            // is 12.
            var todos = _dbHelper.BuscarTodosProdutos();

            // 1ª tentativa: pela referência da balança (campo configurado no cadastro)
            var porRef = todos.FirstOrDefault(p => p.ReferenciaBalanca.HasValue && p.ReferenciaBalanca.Value == plu);
            if (porRef != null) return porRef;

            // 2ª tentativa: pelo ID direto (ex: plu=2100 → produto.Id=2100)
            return todos.FirstOrDefault(p => p.Id == plu);
        }

        /// <summary>
        /// Adiciona produto com quantidade e preço já definidos (leitura de etiqueta).
        /// O preço informado é gravado no campo ValorUnitario do item.
        /// </summary>
        private void AdicionarProdutoNaVendaComPrecoFixo(Produto produto, decimal quantidade, decimal precoTotal)
        {
            // The cash gate prompts only when _caixaAberto is false, so an open cash adds the item
            // with no database check.
            if (!_caixaAberto && !VerificarEAbriCaixaSeNecessario())
            {
                MostrarMensagem("⚠ Abra o caixa antes de lançar produtos", TipoMensagem.Aviso);
                return;
            }

            // Builds a new product holding only the listed fields, so the item never shares the
            // catalogue object. The price is stored as invariant text with two decimals, so 29.9
            // becomes "29.90" and any third decimal is rounded away.
            var produtoComPreco = new Produto
            {
                Id = produto.Id,
                Nome = produto.Nome,
                CodigoBarras = produto.CodigoBarras,
                Unidade = produto.Unidade,
                BalancaPdv = produto.BalancaPdv,
                ReferenciaBalanca = produto.ReferenciaBalanca,
                GerenciarEstoque = produto.GerenciarEstoque,
                Estoque = produto.Estoque,
                NumeroSequencial = produto.NumeroSequencial,
                ValorUnitario = precoTotal.ToString("F2", System.Globalization.CultureInfo.InvariantCulture),
            };

            // Also remembered as the last added item. The running total grows by the item's
            // Subtotal, which ItemVenda derives from the stored price and quantity.
            _ultimoItemAdicionado = new ItemVenda(produtoComPreco, quantidade);
            _vendaAtual.Add(_ultimoItemAdicionado);
            _totalVendaAtual += _ultimoItemAdicionado.Subtotal;

            // The quantity is formatted with invariant culture, while the price in the message
            // uses the current culture, so the two can use different decimal separators.
            string qtdStr = quantidade.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture);
            MostrarMensagem(
                $"✓ {produto.Nome} — {qtdStr} kg — R$ {precoTotal:F2}",
                TipoMensagem.Sucesso);

            // The screen refreshes before the image is shown. The image comes from the original
            // product, because the new item copy does not carry ImgApp.
            UpdateUI();
            ExibirImagemProduto(produto.ImgApp);
        }
    }    
}
