/*
 * Event handlers for the tables window: sizing the split on first show, re-laying out the table
 * cards when the window, host panel or splitter changes, and joining several table tabs into one
 * through the API. They share the form's state: the active tab `_comandaAtiva`, the cached list
 * `_comandas`, the local store `_db` and the remote client `_api`. Load reads the fee settings,
 * wires the resize and splitter events, then syncs, fills the grid, picks the left tab and lays
 * out, in that order. Joining runs dialog, queue check, API call, local cache update, resync and
 * summary, in that sequence.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Globalization;
using PDV.Core.Domain.Entities;
using PDV.Core.Infrastructure.Data;
using PDV.Desktop.Forms.Produtos;
using SNGPC.Lib;
using System.Linq;

namespace PDV.Desktop.Forms.Mesas
{
    public partial class FormMesas : FormLayoutPadrao
    {
        /// <summary>
        /// Fixed Brazilian culture so money always prints like 1.234,50 whatever the machine's
        /// locale.
        /// </summary>
        private static readonly CultureInfo Br = new CultureInfo("pt-BR");

        // Cores das abas
        private static readonly Color CorTabAtiva = Color.FromArgb(30, 41, 59);
        private static readonly Color CorTabInativa = Color.FromArgb(120, 120, 120);

        private void FormMesas_Shown(object sender, EventArgs e)
        {
            // Two 300-pixel panel minimums plus 4 pixels of splitter; below this width the
            // minimums are not applied, so they cannot exceed the container's width.
            int minWidthDesejado = 300 + 300 + 4; // 604

            if (splitMain.Width >= minWidthDesejado)
            {
                // Ajuste fino e suave do mínimo do painel direito
                splitMain.Panel1MinSize = 300;
                splitMain.Panel2MinSize = 300;

                try
                {
                    // Ajuste do alvo: 45% quando maximizado, 570px quando em janela normal!
                    int alvoDireito = (this.WindowState == FormWindowState.Maximized) ? (splitMain.Width * 45) / 100 : 570;
                    AplicarLarguraInicialPainelDireito(alvoDireito);
                }
                catch { /* ignora erros no split antes da pintura definitiva */ }
            }
        }

        private void FormMesas_Resize(object sender, EventArgs e)
        {
            // O próprio SplitContainer cuida de esticar os Panels automaticamente quando o form é redimensionado.
            // O flow agora se alinha à coluna correspondente e faz a quebra de linha perfeitamente.
            AjustarLayoutFluxoMesas();
        }

        private void SplitMain_SplitterMoved(object sender, SplitterEventArgs e)
        {
            // Quando o usuário arraste o splitter, redimensiona o flow para recalcular os rótulos.
            AjustarLayoutFluxoMesas();
        }

        private void PnlAddItem_SizeChanged(object sender, EventArgs e)
        {
            // Resize events can arrive while the form is closing, so layout is skipped once the
            // panel is disposed.
            if (!pnlAddItem.IsDisposed)
            {
                pnlAddItem.PerformLayout();
            }
        }

        /// <summary>
        /// True for every id except the active tab's; it reads `_comandaAtiva.Id`, so an active tab
        /// must be set.
        /// </summary>
        private bool NotComandaAtiva(int id)
        {
            return id != _comandaAtiva.Id;
        }

        /// <summary>
        /// Adapts the form to the status-reporting interface so services can write progress into
        /// this window's status bar.
        /// </summary>
        private sealed class MesasFormStatusUpdater : PDV.Core.Application.Services.Interfaces.IStatusUpdater
        {
            private readonly FormMesas _form;

            public MesasFormStatusUpdater(FormMesas form)
            {
                _form = form;
            }

            public void AtualizarTexto(string texto) => _form.SetStatus(texto);
            /// <summary>
            /// The colour argument is not used; both overloads set only the text.
            /// </summary>
            public void AtualizarTexto(string texto, string cor) => _form.SetStatus(texto);
            /// <summary>
            /// Pumps pending window messages so status text repaints while long work runs on the UI
            /// thread.
            /// </summary>
            public void ProcessarEventosUI() => Application.DoEvents();
        }

        private async void BtnJuntarMesas_Click(object sender, EventArgs e)
        {
            if (_comandaAtiva == null)
            {
                MessageBox.Show("Selecione a mesa principal primeiro.", "Aviso",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            using (var frm = new FormJuntarMesas(_comandaAtiva, _comandas))
            {
                // Cancelling the dialog returns before any queue check, API call or local change.
                if (frm.ShowDialog() != DialogResult.OK) return;

                // Stops without joining when the table queue check returns false.
                if (!await GarantirFilaMesasVaziaAsync("Juntar mesas"))
                    return;

                SetStatus("Juntando mesas...");

                try
                {
                    var (ok, conjunta, msg) = await _api.JuntarComandasAsync(
                        frm.ComandaIdsSelecionadas, frm.PercentualTaxa);

                    if (!ok)
                    {
                        MessageBox.Show($"Erro ao juntar: {msg}", "Erro",
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }

                    // The joined tab is stored locally before the individual tabs it replaces are
                    // removed.
                    _db.SalvarComandaConjunta(conjunta);

                    // Remove comandas individuais do cache local
                    foreach (int id in frm.ComandaIdsSelecionadas.Where(id => id != _comandaAtiva.Id))
                    {
                        // The tab may be missing from the cache; then the table's occupancy is not
                        // touched, but the local tab is still removed.
                        var cmd = _comandas.FirstOrDefault(x => x.Id == id);
                        if (cmd?.MesaId != null)
                            _db.AtualizarOcupacaoMesa(cmd.MesaId.Value, false);
                        _db.RemoverComandaLocal(id);
                    }

                    // Resync before reloading so the grid reflects the server's state after the
                    // join.
                    await SincronizarAsync();
                    CarregarGrid();

                    string resumo = $"Comanda conjunta #{conjunta.Numero} criada!\n\n";
                    foreach (var sub in conjunta.SubtotaisMesas)
                        resumo += $"  {sub.MesaNome}: R$ {sub.Total.ToString("N2", Br)}\n";
                    resumo += $"\nTotal geral: R$ {conjunta.TotalGeral.ToString("N2", Br)}";

                    // The fee line is added only when the joined tab carries a positive fee.
                    if (conjunta.Taxa > 0)
                        resumo += $"\nCom taxa ({frm.PercentualTaxa}%): R$ {conjunta.TotalComTaxa.ToString("N2", Br)}";

                    MessageBox.Show(resumo, "Mesas Juntadas",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);

                    SetStatus("✓ Mesas juntadas");
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Erro: {ex.Message}", "Erro",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        private async void FormMesas_Load(object sender, EventArgs e)
        {
            AplicarTemaIfood();

            // Ajuste do mínimo do painel direito via Shown (após pintura real)
            Shown += (_, __) => FormMesas_Shown(this, EventArgs.Empty);

            // Carrega taxa configurada
            var (taxa, ativa) = _db.GetConfigTaxa();
            // Fee percentage and enabled flag are stored before the label that shows them is
            // refreshed.
            _taxaPercentual = taxa;
            _taxaAtiva = ativa;
            AtualizarLabelTaxa();

            // Monta legenda de cores
            MontarLegendaCores();

            // Resize: atualiza fluxo de cards
            pnlMesaScrollHost.Resize += (_, __) =>
                AjustarLayoutFluxoMesas();

            splitMain.SplitterMoved += (_, __) =>
                AjustarLayoutFluxoMesas();

            // Mirrors `PnlAddItem_SizeChanged`, relaying the add-item panel whenever the right
            // panel resizes.
            splitMain.Panel2.Resize += (_, __) =>
            {
                if (!pnlAddItem.IsDisposed)
                {
                    pnlAddItem.PerformLayout();
                }
            };

            // The grid and tabs are filled only after the sync completes, so they start from
            // synced data.
            await SincronizarAsync();
            CarregarGrid();
            AplicarAbaPainelEsquerdo(_abaEsquerdaMesas);
            AjustarLayoutFluxoMesas();
            pnlAddItem.PerformLayout();
        }
    }
}
