/*
 * Lays out and drives the right-hand order panel of the tables screen: it opens walk-in orders
 * (queuing them locally when the back office is unreachable), loads a clicked table's or order's
 * details, adds items, and keeps the service-fee settings in step with the active order. The
 * shared fields _comandaAtiva, _comandas, _taxaPercentual and _taxaAtiva link these methods. The
 * usual sequence is to change the data first and then call AtualizarLabelTaxa,
 * AtualizarPainelComanda and CarregarGrid to redraw. Local changes go to the local database and
 * are added to a queue, which ProcessarFilaMesasAsync sends to the server. The layout and paint
 * handlers size and draw the product search strip and its suggestion list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;
using PDV.Core.Domain.Entities;
using PDV.Core.Infrastructure.Data;
using PDV.Core.Application.Services;
using System.Drawing.Drawing2D;
using System.Globalization;
using Newtonsoft.Json;

namespace PDV.Desktop.Forms.Mesas
{
    public partial class FormMesas : FormLayoutPadrao
    {
        // ------------------------------------------------------------
        // Lógica
        // ------------------------------------------------------------
        private async Task<bool> AbrirNovaComandaAvulsaAsync()
        {
            // The dialog gets the current open orders, and its number and customer fields feed
            // both the API call and the offline fallback; cancelling creates nothing and returns
            // false.
            using var dlg = new FormAbrirComanda(_comandas, null);
            if (dlg.ShowDialog() != DialogResult.OK) return false;

            SetStatus("Abrindo comanda...");
            var (sucesso, novaComanda, erro) = await _api.AbrirComandaAsync(
                dlg.NumeroComanda, null, null, dlg.ClienteNome, dlg.ClienteFone, false);

            if (!sucesso)
            {
                // Only an unreachable back office triggers the offline path; any other API error
                // is shown and aborts.
                if (MesaApiErros.RetaguardaIndisponivel(erro))
                {
                    // The order gets a temporary local id, and the same id keys the queued
                    // ABRIR_COMANDA entry, which carries the dialog data as JSON and is replayed
                    // when the queue is processed.
                    var tempId = _db.ProximoTempComandaId();
                    novaComanda = new Comanda
                    {
                        Id = tempId,
                        Comanda_Numero = dlg.NumeroComanda,
                        MesaId = null,
                        MesaNome = null,
                        ClienteNome = dlg.ClienteNome,
                        ClienteFone = dlg.ClienteFone,
                        Total = 0,
                        EmAtendimento = 1,
                        Status = 1
                    };
                    var payload = JsonConvert.SerializeObject(new
                    {
                        dlg.NumeroComanda,
                        MesaId = (int?)null,
                        MesaNome = (string?)null,
                        dlg.ClienteNome,
                        dlg.ClienteFone
                    });
                    _db.MesasFilaEnqueue(tempId, "ABRIR_COMANDA", null, payload);
                    SetStatus("⚠ Comanda avulsa aberta no modo offline — será sincronizada no F5");
                }
                else
                {
                    MessageBox.Show("Erro ao abrir comanda: " + erro, "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }
            }

            // Aplicar taxa do sistema à nova comanda
            novaComanda.PercentualTaxa = _taxaPercentual;
            // Both the online and offline results get the current fee settings and a fee of zero,
            // because a new order has no items yet. AbertoEm is stored as a UTC round-trip ("o")
            // timestamp.
            novaComanda.TaxaAtiva = _taxaAtiva;
            novaComanda.Taxa = 0;
            novaComanda.AbertoEm = DateTime.UtcNow.ToString("o");
            // Saving locally in both paths lets the reloaded open-orders list below include the
            // new order.
            _db.SalvarComanda(novaComanda);

            // Atualizar lista de comandas ativas
            _comandas = _db.BuscarComandasAbertas();

            // Selecionar a nova comanda
            _comandaAtiva = novaComanda;
            SetStatus("✓ Comanda avulsa aberta");
            return true;
        }

        /// <summary>
        /// This runs synchronously and returns an already completed task. The database copy is
        /// preferred over the cached object passed in, which is only a fallback when the id is not
        /// found.
        /// </summary>
        private Task AplicarDetalheComandaNaTelaAsync(Comanda baseLocal)
        {
            var detalhe = _db.BuscarComandaPorId(baseLocal.Id) ?? baseLocal;
            AplicarTaxaVisualNaComanda(detalhe);
            _comandaAtiva = detalhe;
            _comandas = _db.BuscarComandasAbertas();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Recomputes the fee from the screen's current settings, not the order's saved ones, and
        /// only for display. For example, subtotal 80 at 10% with the fee on gives a fee of 8.
        /// TotalPago is filled from the partial payments recorded for this order id.
        /// </summary>
        private void AplicarTaxaVisualNaComanda(Comanda c)
        {
            c.PercentualTaxa = _taxaPercentual;
            // A zero percentage turns the fee off even if the fee is switched on.
            c.TaxaAtiva = _taxaAtiva && _taxaPercentual > 0;
            c.Taxa = c.TaxaAtiva ? c.Subtotal * (_taxaPercentual / 100m) : 0;
            c.TotalPago = _db.TotalPagoParciaisComanda(c.Id);
        }

        /// <summary>
        /// Returns true only when the API call reports that the local queue was processed.
        /// Otherwise it warns the user, naming the operation and the server error, and returns
        /// false so the caller can stop.
        /// </summary>
        private async Task<bool> GarantirFilaMesasVaziaAsync(string operacao)
        {
            var (ok, erro) = await _api.ProcessarFilaMesasAsync(_db);
            if (ok) return true;

            MessageBox.Show(
                operacao + ": há alterações locais que ainda não foram aceitas pelo servidor.\n\n"
                + erro + "\n\nUse F5 Sincronizar e tente novamente.",
                "Sincronização", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        // ------------------------------------------------------------
        // Eventos
        // ------------------------------------------------------------

        private async void BtnMesa_Click(object? sender, EventArgs e)
        {
            // The button's Tag picks the case: an existing walk-in order, the fixed "new walk-in"
            // button, or a table.
            if (sender is not Button btn) return;

            // Clique em comanda avulsa ADICIONADA (tag = Comanda)
            if (btn.Tag is Comanda comanda)
            {
                // Atender imediatamente com o que estiver em cache.
                SetStatus("Carregando comanda...");
                await AplicarDetalheComandaNaTelaAsync(comanda);
                SetStatus("Pronto");

                // An order that is still empty goes straight to the item picker.
                if (ComandaAtivaSemItens())
                    AbrirLancamentoItens();
                AtualizarLabelTaxa();
                AtualizarPainelComanda();
                CarregarGrid();
                return;
            }

            // Botão fixo "Nova comanda avulsa" (tag = "nova_avulsa")
            if (Equals(btn.Tag, TagBotaoNovaAvulsa))
            {
                if (await AbrirNovaComandaAvulsaAsync())
                {
                    // After a successful open, the left panel switches from tables to the orders
                    // tab so the new order can be seen.
                    _abaEsquerdaMesas = false;
                    AplicarAbaPainelEsquerdo(false);
                    AbrirLancamentoItens();
                }
                AtualizarLabelTaxa();
                AtualizarPainelComanda();
                CarregarGrid();
                AjustarLayoutFluxoMesas();
                return;
            }

            // Clique em botão de mesa (tag = Mesa)
            if (btn.Tag is Mesa mesa)
            {
                // Encontrar comanda aberta nesta mesa
                var comandaMesa = _comandas.Where(c => c.MesaId == mesa.Id && c.EmAtendimento == 1).ToList();

                // If several open orders share the table, the first one in _comandas is shown;
                // with none, a new order is opened on the free table.
                if (comandaMesa.Count > 0)
                {
                    // Atender imediatamente com o que estiver em cache.
                    SetStatus("Carregando comanda...");
                    await AplicarDetalheComandaNaTelaAsync(comandaMesa[0]);
                    SetStatus("Pronto");

                    if (ComandaAtivaSemItens())
                        AbrirLancamentoItens();
                }
                else
                {
                    await AbrirComandaEmMesaLivreAsync(mesa);
                }

                AtualizarLabelTaxa();
                AtualizarPainelComanda();
                CarregarGrid();
            }
        }

        // ===============================================================
        // SEÇÃO DE ADICIONAR ITEM — layout responsivo
        // Linhas: título | dica | busca [qtd] [obs] [Adicionar] [Remover]
        // (compacto: busca em linha própria, depois [qtd] [obs] [Adicionar] [Remover])
        // ===============================================================

        private void PnlAddItem_Layout(object? sender, LayoutEventArgs e)
        {
            // Skips the layout until the handle exists and the panel is at least 100 px wide, so
            // controls are never placed at unusable sizes.
            if (pnlAddItem is null || !pnlAddItem.IsHandleCreated) return;

            var pad = pnlAddItem.Padding;
            int l = pad.Left + 4;
            int r = pad.Right + 4;
            int bottom = Math.Max(4, pad.Bottom);   // margem inferior mínima
            int cw = pnlAddItem.ClientSize.Width;
            if (cw < 100) return;

            int innerW = Math.Max(60, cw - l - r);
            // If the title label has not been placed yet (Bottom of 4 or less), a fixed top of 26
            // px is used.
            int y = lblAddItemTitulo.Bottom > 4 ? lblAddItemTitulo.Bottom + 2 : 26;

            int hintH;
            var gdi = lblBuscaHint.Font;
            {
                // The hint is measured with word wrap across the inner width, so a long hint takes
                // up to 48 px and pushes the rows below it down.
                var g = TextRenderer.MeasureText(
                    lblBuscaHint.Text ?? "",
                    gdi,
                    new Size(innerW, 800),
                    TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl | TextFormatFlags.NoPadding);
                // hintH: mínimo 16, máximo 48
                hintH = Math.Clamp(g.Height + 2, 16, 48);
            }
            lblBuscaHint.SetBounds(l, y, innerW, hintH);

            const int bh = 28;
            int qtyH = Math.Max(txtQuantidade.PreferredHeight, 23);
            int wBtnRem = btnAdicionarItem.Width;
            int wBtnDel = btnRemoverItem.Width;

            // Largura mínima na linha única: busca 96 + qtd 48 + obs 52 + botões
            int compactMinW = l + r + 96 + 6 + 48 + 6 + 52 + 6 + wBtnRem + 6 + wBtnDel;
            bool compact = cw < compactMinW;

            int pnlH;
            if (!compact)
            {
                // The search row is 38 px high. The 28 px buttons are offset by (38-28)/2 = 5 px,
                // and the text boxes are centred the same way.
                int picker = y + hintH + 3;            // linha: busca | qtd | obs | botões

                // Controls are placed from the right edge leftwards, so the search field gets
                // whatever width is left, but never less than 96 px.
                int xr = cw - r;
                xr -= wBtnDel; btnRemoverItem.SetBounds(xr, picker + (38 - bh) / 2, wBtnDel, bh);
                xr -= 6; xr -= wBtnRem; btnAdicionarItem.SetBounds(xr, picker + (38 - bh) / 2, wBtnRem, bh);
                xr -= 6;

                // The notes box is 22% of the width, kept between 52 and 200 px. For example, 600
                // px gives 132, and 1000 px gives 220, capped to 200.
                int wObs = Math.Clamp((int)(cw * 0.22), 52, 200);
                xr -= wObs;
                txtObservacao.SetBounds(xr, picker + (38 - qtyH) / 2, wObs, qtyH);
                xr -= 6;

                int wQ = 48;
                xr -= wQ;
                txtQuantidade.SetBounds(xr, picker + (38 - qtyH) / 2, wQ, qtyH);
                xr -= 6;

                int pickW = Math.Max(96, xr - l);
                pnlBuscaCampo.SetBounds(l, picker, pickW, 38);

                pnlH = picker + 38 + bottom;
            }
            else
            {
                int picker = y + hintH + 3;
                pnlBuscaCampo.SetBounds(l, picker, innerW, 38);

                // In compact mode, search takes the full inner width and a second row holds the
                // quantity, notes and buttons. Notes stretches between the quantity box and the
                // buttons.
                int actRow = picker + 38 + 6;
                int actRowH = Math.Max(qtyH, bh);
                int btnY = actRow + (actRowH - bh) / 2;
                int inputY = actRow + (actRowH - qtyH) / 2;

                int xr = cw - r;
                xr -= wBtnDel; btnRemoverItem.SetBounds(xr, btnY, wBtnDel, bh);
                xr -= 6; xr -= wBtnRem; btnAdicionarItem.SetBounds(xr, btnY, wBtnRem, bh);
                xr -= 6;

                int qtyLeft = l;
                int qtyW = 48;
                int obsX = qtyLeft + qtyW + 6;
                int obsW = Math.Max(52, xr - obsX);
                txtQuantidade.SetBounds(qtyLeft, inputY, qtyW, qtyH);
                txtObservacao.SetBounds(obsX, inputY, obsW, qtyH);

                pnlH = actRow + actRowH + bottom;
            }

            // The panel height follows the content. It is assigned only when it differs, which
            // avoids a needless resize on every layout pass.
            if (pnlAddItem.Height != pnlH)
                pnlAddItem.Height = pnlH;

            pnlBuscaCampo.PerformLayout();
            pnlBuscaCampo.Invalidate();
            // An open suggestion dropdown is moved so it stays aligned with the relocated search
            // field.
            if (_dropSugestoesProduto?.Visible == true) ReposicionarDropdownSugestoes();
        }

        /// <summary>Ícone + campo nunca se cobrem; campo centralizado na faixa restante.</summary>
        private void PnlBuscaCampo_Layout(object? sender, LayoutEventArgs e)
        {
            if (pnlBuscaCampo is null || !pnlBuscaCampo.IsHandleCreated) return;
            int hu = pnlBuscaCampo.ClientSize.Height;
            int totalW = pnlBuscaCampo.ClientSize.Width;
            // The icon takes a sixth of the width, kept between 24 and 40 px; for 300 px that is
            // 50, capped to 40. Below icon width plus 20 px, nothing is moved.
            int iw = Math.Clamp(totalW / 6, 24, 40);
            if (totalW < iw + 20) return;

            lblBuscaIcon.SetBounds(0, 0, iw, hu);
            int fh = TextRenderer.MeasureText("Mg", txtBuscaProduto.Font).Height;
            // The text box is centred vertically using the height of the font's "Mg" sample, with
            // at least 4 px above. For example, a 38 px strip and a 17 px font give ty = 10 and
            // height max(17, 18) = 18.
            int ty = Math.Max(4, (hu - fh) / 2);
            txtBuscaProduto.SetBounds(iw + 2, ty, totalW - iw - 10, Math.Max(fh, hu - ty * 2));
        }

        private void PnlBuscaCampo_Paint(object? sender, PaintEventArgs e)
        {
            if (pnlBuscaCampo is null) return;
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The width and height are reduced by one so the right and bottom edges of the border
            // fall inside the panel.
            var rc = new Rectangle(0, 0, pnlBuscaCampo.Width - 1, pnlBuscaCampo.Height - 1);
            // The border is thicker and blue while the search box has focus. The Leave and focus
            // handlers below invalidate the panel so this state is redrawn.
            bool ativo = txtBuscaProduto.Focused || txtBuscaProduto.ContainsFocus;
            Color border = ativo ? Color.FromArgb(0x3B, 0x82, 0xF6) : Color.FromArgb(0xCB, 0xD5, 0xE1);
            float lw = ativo ? 2f : 1f;
            using var path = CriarCaminhoRetanguloArredondado(rc, 8);
            using var pen = new Pen(border, lw);
            g.DrawPath(pen, path);
        }

        private static GraphicsPath CriarCaminhoRetanguloArredondado(Rectangle b, int raio)
        {
            // The radius is capped at half the shorter side, so the corners never overlap, and is
            // at least 2. Arcs run clockwise from the top-left, and CloseFigure adds the straight
            // edges between them.
            int r = Math.Max(2, Math.Min(raio, Math.Min(b.Width, b.Height) / 2));
            var path = new GraphicsPath();
            path.AddArc(b.X, b.Y, r * 2, r * 2, 180, 90);
            path.AddArc(b.Right - r * 2, b.Y, r * 2, r * 2, 270, 90);
            path.AddArc(b.Right - r * 2, b.Bottom - r * 2, r * 2, r * 2, 0, 90);
            path.AddArc(b.X, b.Bottom - r * 2, r * 2, r * 2, 90, 90);
            path.CloseFigure();
            return path;
        }

        private void LblBuscaIcon_Click(object? sender, EventArgs e)
        {
            txtBuscaProduto.Focus();
            txtBuscaProduto.SelectAll();
        }

        private void PnlBuscaCampo_Click(object? sender, EventArgs e)
        {
            if (_comandaAtiva == null) return;
            // Unlike AbrirLancamentoItens, this modal's callback only fills the search, quantity
            // and notes fields and stores the selected product. It adds nothing to the order.
            using var buscaModal = new FormBuscaProdutoModal(_db, (produto, qtd, obs) =>
            {
                _produtoSelecionado = produto;
                txtBuscaProduto.Text = produto.Nome ?? "";
                // The quantity is written with the invariant culture, so a dot is the decimal
                // separator.
                txtQuantidade.Text = qtd.ToString(System.Globalization.CultureInfo.InvariantCulture);
                txtObservacao.Text = obs ?? "";
            });
            buscaModal.ShowDialog(this);
        }

        private void TxtBuscaProduto_Leave(object? sender, EventArgs e) => pnlBuscaCampo?.Invalidate();

        private void TxtBuscaProduto_FocusVisual(object? sender, EventArgs e) => pnlBuscaCampo?.Invalidate();

        /// <summary>
        /// Joins the available barcode, reference and parsed price with " · "; for example, a
        /// product with both codes but no price gives "EAN … · Ref. …". With nothing to show it
        /// returns a single space rather than an empty string.
        /// </summary>
        private static string MontarSubtextoProdutoBusca(Produto p)
        {
            var partes = new List<string>();
            if (!string.IsNullOrWhiteSpace(p.CodigoBarras))
                partes.Add("EAN " + p.CodigoBarras);
            if (!string.IsNullOrWhiteSpace(p.Referencia))
                partes.Add("Ref. " + p.Referencia);
            if (TryParsePrecoProduto(p.ValorUnitario, out decimal v))
                partes.Add("R$ " + v.ToString("N2", Br));
            return partes.Count > 0 ? string.Join(" · ", partes) : " ";
        }

        private static bool TryParsePrecoProduto(string? s, out decimal valor)
        {
            valor = 0;
            if (string.IsNullOrWhiteSpace(s)) return false;
            var t = s.Trim();
            // The invariant parse runs first, so "12.5" reads as 12.5. Float does not allow
            // thousands separators, so a comma string such as "12,50" fails here and falls through
            // to the Br parse with NumberStyles.Any.
            if (decimal.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out valor))
                return true;
            return decimal.TryParse(t, NumberStyles.Any, Br, out valor);
        }

        private void LbSugestoesProduto_DrawItem(object? sender, DrawItemEventArgs e)
        {
            // Drawing needs the suggestion list and both row fonts; without them nothing is
            // painted.
            if (_lbSugestoesProduto == null || _fontSugestaoLinha1 == null || _fontSugestaoLinha2 == null)
                return;
            e.DrawBackground();
            if (e.Index < 0) return;
            var p = _lbSugestoesProduto.Items[e.Index] as Produto;
            if (p == null) return;
            bool selected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
            // Selected rows get a light blue fill, and unselected rows alternate between white and
            // a pale grey by index.
            using (var backBrush = new SolidBrush(selected
                ? Color.FromArgb(0xEF, 0xF6, 0xFF)
                : (e.Index % 2 == 1 ? Color.FromArgb(0xF8, 0xFA, 0xFC) : Color.White)))
                e.Graphics.FillRectangle(backBrush, e.Bounds);

            string linha1 = p.Nome ?? "(sem nome)";
            string linha2 = MontarSubtextoProdutoBusca(p);

            var textR = new Rectangle(e.Bounds.X + 10, e.Bounds.Y + 4, e.Bounds.Width - 20, e.Bounds.Height - 8);
            if (textR.Height < 8) textR = e.Bounds;

            // The name line takes 52% of the text area, at least 14 px. For a 40 px item the text
            // area is 32, so h1 = 16 and the detail line gets max(12, 32-16-3) = 13.
            int h1 = Math.Max(14, textR.Height * 52 / 100);
            var rTop = new Rectangle(textR.X, textR.Y + 2, textR.Width, h1);
            var rBottom = new Rectangle(textR.X, textR.Y + h1 + 1, textR.Width, Math.Max(12, textR.Height - h1 - 3));

            TextRenderer.DrawText(e.Graphics, linha1, _fontSugestaoLinha1, rTop,
                Color.FromArgb(0x0F, 0x17, 0x2A),
                TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);

            TextRenderer.DrawText(e.Graphics, linha2, _fontSugestaoLinha2, rBottom,
                Color.FromArgb(0x64, 0x74, 0x8B),
                TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);

            if (selected)
            {
                using var pen = new Pen(Color.FromArgb(0x25, 0x63, 0xEB), 1);
                e.Graphics.DrawRectangle(pen,
                    new Rectangle(e.Bounds.X, e.Bounds.Y, e.Bounds.Width - 1, e.Bounds.Height - 1));
            }

            e.DrawFocusRectangle();
        }

        private void AtualizarPainelComanda()
        {
            // The grid is cleared first so each call rebuilds it from the active order, which
            // avoids duplicate rows.
            dgvItens.Rows.Clear();

            if (_comandaAtiva == null)
            {
                lblComandaInfo.Text = "Selecione uma mesa ou comanda à esquerda";
                lblSemItens.Visible = false;
                lblSubtotal.Text = "Subtotal: R$ 0,00";
                lblTaxa.Text = "";
                lblTotal.Text = "Total: R$ 0,00";
                return;
            }

            lblComandaInfo.Text = $"Comanda: {_comandaAtiva.Comanda_Numero}  |  {_comandaAtiva.MesaNome ?? "Avulsa"}  |  {_comandaAtiva.ClienteNome ?? ""}";
            lblSemItens.Visible = _comandaAtiva.Itens.Count == 0;

            foreach (var item in _comandaAtiva.Itens)
            {
                // Any state other than "produzindo" or "pronto", including null, is shown as new.
                string estado = item.Estado switch
                {
                    "produzindo" => "🔥 Prod.",
                    "pronto"     => "✅ Pronto",
                    _            => "🆕 Novo"
                };

                int idx = dgvItens.Rows.Add();
                dgvItens.Rows[idx].Cells["colId"].Value     = item.Id;
                dgvItens.Rows[idx].Cells["colNome"].Value   = item.ProdutoNome;
                dgvItens.Rows[idx].Cells["colQtd"].Value    = item.Quantidade.ToString("N2", Br);
                dgvItens.Rows[idx].Cells["colUnit"].Value   = item.ValorUnitario.ToString("C", Br);
                dgvItens.Rows[idx].Cells["colSub"].Value    = item.SubTotal.ToString("C", Br);
                dgvItens.Rows[idx].Cells["colObs"].Value    = item.Observacao ?? "";
                dgvItens.Rows[idx].Cells["colEstado"].Value = estado;
                dgvItens.Rows[idx].Cells["colCozinha"].Value = item.EnviadoCozinha ? "✓" : "";
            }

            Logger.Info($"AtualizarPainelComanda: {_comandaAtiva.Itens.Count} itens, dgvItens.Rows={dgvItens.Rows.Count}", "Mesas");
            dgvItens.ClearSelection();
            if (dgvItens.Rows.Count > 0)
            {
                dgvItens.FirstDisplayedScrollingRowIndex = 0;
            }

            decimal sub = _comandaAtiva.Subtotal;
            // The totals use the screen's fee settings. For example, a subtotal of 100 at 10%
            // gives a fee of 10 and a total of 110; with 30 paid, the restante is 80. The Pago and
            // Restante parts appear only once something has been paid.
            decimal taxaVal = _taxaAtiva ? sub * (_taxaPercentual / 100m) : 0;
            decimal pago = _comandaAtiva.TotalPago;
            decimal restante = (sub + taxaVal) - pago;

            lblSubtotal.Text = "Subtotal: " + sub.ToString("C", Br);
            lblTaxa.Text = _taxaAtiva ? $"Taxa ({_taxaPercentual}%): {taxaVal.ToString("C", Br)}" : "Taxa: Removida";
            lblTotal.Text = pago > 0
                ? $"Total: {(sub + taxaVal).ToString("C", Br)}  |  Pago: {pago.ToString("C", Br)}  |  Restante: {restante.ToString("C", Br)}"
                : "Total: " + (sub + taxaVal).ToString("C", Br);
        }

        private void AtualizarLabelTaxa()
        {
            // The spinner always shows the configured percentage, even with the fee off. The
            // checkbox is set first, because setting the spinner fires NudTaxa_ValueChanged, which
            // reads the checkbox and saves the configuration again.
            chkTaxaAtiva.Checked = _taxaAtiva;
            nudTaxa.Value = _taxaPercentual;
        }

        /// <summary>
        /// A percentage of 0 forces the fee off whatever the checkbox says. The configuration and
        /// the active order are saved, and the local cache is updated, before the panel and grid
        /// are redrawn.
        /// </summary>
        private void NudTaxa_ValueChanged(object? sender, EventArgs e)
        {
            _taxaPercentual = nudTaxa.Value;
            _taxaAtiva = _taxaPercentual > 0 && chkTaxaAtiva.Checked;
            _db.SalvarConfigTaxa(_taxaPercentual, _taxaAtiva);
            if (_comandaAtiva != null)
            {
                _comandaAtiva.PercentualTaxa = _taxaPercentual;
                _comandaAtiva.TaxaAtiva = _taxaAtiva;
                _comandaAtiva.Taxa = _taxaAtiva ? _comandaAtiva.Subtotal * (_taxaPercentual / 100m) : 0;
                _db.SalvarComanda(_comandaAtiva);
                SincronizarComandaNoCacheLocal(_comandaAtiva);
            }
            AtualizarPainelComanda();
            CarregarGrid();
        }

        /// <summary>
        /// The checkbox alone cannot turn the fee on while the percentage is 0. Only the flag and
        /// fee amount are updated here, because the order's percentage is unchanged.
        /// </summary>
        private void ChkTaxaAtiva_CheckedChanged(object? sender, EventArgs e)
        {
            _taxaAtiva = chkTaxaAtiva.Checked && _taxaPercentual > 0;
            _db.SalvarConfigTaxa(_taxaPercentual, _taxaAtiva);
            if (_comandaAtiva != null)
            {
                _comandaAtiva.TaxaAtiva = _taxaAtiva;
                _comandaAtiva.Taxa = _taxaAtiva ? _comandaAtiva.Subtotal * (_taxaPercentual / 100m) : 0;
                _db.SalvarComanda(_comandaAtiva);
                SincronizarComandaNoCacheLocal(_comandaAtiva);
            }
            AtualizarPainelComanda();
            CarregarGrid();
        }

        /// <summary>
        /// Botão "Adicionar Item": abre sempre o lançamento de produtos com a comanda já selecionada.
        /// </summary>
        private void BtnAdicionarItem_Click(object? sender, EventArgs e)
        {
            AbrirLancamentoItens();
        }

        /// <summary>Comanda ativa sem itens e sem total (recém-aberta).</summary>
        private bool ComandaAtivaSemItens()
        {
            // Reads the saved copy when one exists, so items added through the queue count even if
            // the in-memory object is stale.
            if (_comandaAtiva == null) return false;
            var atual = _db.BuscarComandaPorId(_comandaAtiva.Id) ?? _comandaAtiva;
            if (atual.Itens != null && atual.Itens.Count > 0) return false;
            // Totals below one cent are treated as zero.
            if (atual.Total > 0.009m) return false;
            return true;
        }

        private void AbrirLancamentoItens()
        {
            if (_comandaAtiva == null) return;
            // The modal calls AdicionarItemLocal for each product confirmed, so several items can
            // be added before it closes; the grid and panel are refreshed once afterwards.
            using var buscaModal = new FormBuscaProdutoModal(_db, AdicionarItemLocal);
            buscaModal.ShowDialog(this);
            Logger.Info($"Modal fechado. _comandaAtiva.Itens.Count={_comandaAtiva?.Itens?.Count}", "Mesas");
            CarregarGrid();
            AtualizarPainelComanda();
        }

        private void AdicionarItemLocal(Produto produto, decimal qtd, string obs)
        {
            // Items are only added to an active order and for a product with a positive id;
            // otherwise the call does nothing.
            if (_comandaAtiva == null || produto == null || produto.Id <= 0) return;

            try
            {
                // ValorUnitario is parsed with the invariant culture only, unlike
                // TryParsePrecoProduto, so a comma-decimal string such as "12,50" throws and is
                // reported by the catch below. The value is the line total (unit price times qty),
                // for example 12.50 × 3 = 37.50, and the same figure is sent as SubTotal in
                // the queued payload.
                decimal valorUnit = decimal.Parse(produto.ValorUnitario ?? "0", NumberStyles.Float, CultureInfo.InvariantCulture) * qtd;

                // The item gets a temporary local id, which is also sent in the queued payload so
                // the queued entry can be linked to this item.
                var novoItemId = _db.ProximoTempItemId();
                var item = new ComandaItem
                {
                    Id = novoItemId,
                    ComandaId = _comandaAtiva.Id,
                    ProdutoId = produto.Id,
                    ProdutoNome = produto.Nome ?? "",
                    Unidade = produto.Unidade ?? "UN",
                    Quantidade = qtd,
                    ValorUnitario = qtd > 0 ? valorUnit / qtd : 0,
                    SubTotal = valorUnit,
                    Observacao = obs,
                    Estado = "novo"
                };

                _comandaAtiva.Itens.Add(item);
                // The order total is the sum of item subtotals and does not include the service
                // fee, which is computed separately for display.
                _comandaAtiva.Total = _comandaAtiva.Itens.Sum(i => i.SubTotal);
                _db.SalvarComanda(_comandaAtiva);
                // The order is re-read after saving only to log the saved item count next to the
                // in-memory count.
                var salvo = _db.BuscarComandaPorId(_comandaAtiva.Id);
                Logger.Info($"SalvarComanda OK: memoria={_comandaAtiva.Itens.Count} db={salvo?.Itens?.Count ?? -1} id={_comandaAtiva.Id}", "Mesas");
                SincronizarComandaNoCacheLocal(_comandaAtiva);

                var payload = JsonConvert.SerializeObject(new {
                    ItemTempId = novoItemId,
                    ProdutoId = produto.Id,
                    Quantidade = qtd,
                    SubTotal = valorUnit,
                    Observacao = obs
                });
                // The ADD_ITEM entry is keyed by the order's id, which may itself be a temporary
                // id from an offline open.
                _db.MesasFilaEnqueue(_comandaAtiva.Id, "ADD_ITEM", novoItemId, payload);

                Logger.Info($"Item adicionado: {produto.Nome} (qtd={qtd}). Itens={_comandaAtiva.Itens.Count}", "Mesas");
                SetStatus("Item adicionado: " + produto.Nome);
                CarregarGrid();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erro ao adicionar item: " + ex.Message, "Erro",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
