/*
 * Runs the form's product search dropdown, keyboard shortcuts, visual theme and the per-row
 * quantity buttons of the item grid. Typing in txtBuscaProduto filters products into a ListBox
 * hosted in a ToolStripDropDown, which is built once and then reused. Picking an entry stores it
 * in _produtoSelecionado and puts its name in the field, with _ignorarTextChangedBusca set so that
 * write does not start a new search. The theme method adds −, + and trash button columns to
 * dgvItens, and clicks on them change or remove items of _comandaAtiva. Each change recomputes the
 * total, saves through _db, updates the local cache, enqueues a pending operation for the item and
 * reloads the grid.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using PDV.Core.Domain.Entities;

namespace PDV.Desktop.Forms.Mesas
{
    public partial class FormMesas : FormLayoutPadrao
    {
        /// <summary>Busca no campo: filtra os produtos e mostra o dropdown de sugestões.</summary>
        void TxtBuscaProduto_TextChanged(object? sender, EventArgs e)
        {
            // Set only while AplicarSelecaoSugestao writes the chosen name into the field, so that
            // programmatic write does not filter again and reopen the list.
            if (_ignorarTextChangedBusca)
                return;

            // The term is lowercased for the name match, but CodigoBarras is compared as stored,
            // so only the name side of the match ignores case.
            var termo = txtBuscaProduto.Text.Trim().ToLower();
            // With fewer than two characters (for example "c") the list closes and any earlier
            // choice is forgotten, so a shortened or cleared field never keeps a stale product.
            if (termo.Length < 2)
            {
                FecharListaProdutosDrop();
                _produtoSelecionado = null;
                return;
            }

            // The full product list is read again on every qualifying keystroke and filtered in
            // memory; only the first 15 matches in list order are kept.
            var todos = _db.BuscarTodosProdutos();
            var filtrados = todos
                .Where(p => (p.Nome?.ToLower().Contains(termo) == true)
                         || (p.CodigoBarras?.Contains(termo) == true))
                .Take(15)
                .ToList();
            // An empty result closes the dropdown inside AtualizarDropdownSugestoes, so "no match"
            // needs no separate handling here.
            AtualizarDropdownSugestoes(filtrados);
        }

        void TxtBuscaProduto_KeyDown(object? sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape)
            {
                FecharListaProdutosDrop();
                e.Handled = true;
                return;
            }

            // Down arrow moves keyboard focus from the text box into the open list and selects its
            // first row, so Enter in LbSugestoesProduto_KeyDown can then confirm it.
            if (e.KeyCode == Keys.Down && _dropSugestoesProduto?.Visible == true
                                       && _lbSugestoesProduto?.Items.Count > 0)
            {
                _lbSugestoesProduto.Focus();
                _lbSugestoesProduto.SelectedIndex = 0;
                e.Handled = true;
            }
        }

        void TxtBuscaProduto_Enter(object? sender, EventArgs e)
        {
            if (_dropSugestoesProduto?.Visible == true
                && _lbSugestoesProduto?.Items.Count > 0)
            {
                // When the field regains focus while the list is still open, the dropdown is moved
                // to follow the field's current screen position.
                ReposicionarDropdownSugestoes();
            }
        }

        void FormMesas_FormClosing(object? sender, FormClosingEventArgs e)
        {
            FecharListaProdutosDrop();
            // The dropdown is disposed and the fields are nulled, so EnsureSugestoesDrop would
            // build a new list, host and fonts if it ran again.
            _dropSugestoesProduto?.Dispose();
            _dropSugestoesProduto = null;
            _lbSugestoesProduto = null;
            _hostSugestoesProduto = null;
            // The two fonts are created by EnsureSugestoesDrop and are owned by this form, so they
            // are disposed here together with the dropdown.
            _fontSugestaoLinha1?.Dispose();
            _fontSugestaoLinha2?.Dispose();
            _fontSugestaoLinha1 = null;
            _fontSugestaoLinha2 = null;
        }

        /// <summary>Cria lista + dropdown uma única vez (reuso em todo uso).</summary>
        void EnsureSugestoesDrop()
        {
            // A non-null dropdown means list, host and fonts all exist already, because
            // FormMesas_FormClosing nulls them together.
            if (_dropSugestoesProduto != null)
                return;

            _fontSugestaoLinha1 ??= new System.Drawing.Font("Segoe UI", 10f, System.Drawing.FontStyle.Bold);
            _fontSugestaoLinha2 ??= new System.Drawing.Font("Segoe UI", 8.25f);

            // OwnerDrawFixed with a 46-pixel ItemHeight leaves the painting of each row to
            // LbSugestoesProduto_DrawItem, and AtualizarDropdownSugestoes uses the same height to
            // size the list.
            _lbSugestoesProduto = new ListBox
            {
                BorderStyle = BorderStyle.None,
                IntegralHeight = false,
                Font = _fontSugestaoLinha1,
                BackColor = System.Drawing.Color.White,
                ForeColor = System.Drawing.Color.FromArgb(30, 41, 59),
                ItemHeight = 46,
                DrawMode = DrawMode.OwnerDrawFixed,
            };
            _lbSugestoesProduto.DrawItem += LbSugestoesProduto_DrawItem;
            _lbSugestoesProduto.MouseClick += LbSugestoesProduto_MouseClick;
            _lbSugestoesProduto.DoubleClick += LbSugestoesProduto_DoubleClick;
            _lbSugestoesProduto.KeyDown += LbSugestoesProduto_KeyDown;

            // A ToolStripDropDown can only hold ToolStrip items, so the ListBox is wrapped in a
            // ToolStripControlHost. AutoSize is off because the host's size is copied from the
            // list by hand.
            _hostSugestoesProduto = new ToolStripControlHost(_lbSugestoesProduto)
            {
                AutoSize = false,
                Padding = Padding.Empty,
                Margin = Padding.Empty,
            };

            _dropSugestoesProduto = new ToolStripDropDown
            {
                Padding = Padding.Empty,
                Margin = Padding.Empty
            };
            _dropSugestoesProduto.Items.Add(_hostSugestoesProduto);
        }

        void FecharListaProdutosDrop()
        {
            // Close is called only on a visible dropdown, so this is safe to call at any time,
            // including before the dropdown exists.
            if (_dropSugestoesProduto?.Visible == true)
                _dropSugestoesProduto.Close();
        }

        System.Drawing.Point CalcularOrigemDropdownNaTela()
        {
            // The panel is used as the anchor once its handle exists, otherwise the text box. Its
            // bottom-left corner converted to screen coordinates is the default origin.
            var anchor = pnlBuscaCampo.IsHandleCreated ? pnlBuscaCampo : (Control)txtBuscaProduto;

            // Canto inferior esquerdo do bloco da busca
            var origem = anchor.PointToScreen(new System.Drawing.Point(0, anchor.Height));

            // The list's current size is used, with 120×280 as a fallback before the list exists.
            var altura = _lbSugestoesProduto?.Height ?? 120;

            // Se faltar espaço na tela, mostra acima do campo.
            var wa = Screen.FromControl(anchor).WorkingArea;
            // Example: work area bottom 1040, origin Y 900 and a list 146 high give 1046 > 1036,
            // so the list flips above the field. With the field top at 870 the new Y is 870 − 146
            // − 2 = 722. If that would go above the work area, it stays below.
            if (origem.Y + altura > wa.Bottom - 4)
            {
                var topAcimaCampo = anchor.PointToScreen(System.Drawing.Point.Empty).Y - altura - 2;
                if (topAcimaCampo >= wa.Top)
                    origem = new System.Drawing.Point(origem.X, topAcimaCampo);
            }

            // Mantém dentro da área de trabalho horizontal.
            var largura = _lbSugestoesProduto?.Width ?? 280;
            // The list is shifted left so its right edge fits the screen, then clamped to the left
            // edge. On a screen narrower than the list, the left edge takes priority.
            if (origem.X + largura > wa.Right)
                origem = new System.Drawing.Point(wa.Right - largura, origem.Y);
            if (origem.X < wa.Left)
                origem = new System.Drawing.Point(wa.Left, origem.Y);

            return origem;
        }

        /// <summary>Atualiza a posição do dropdown quando o campo de busca se move.</summary>
        void ReposicionarDropdownSugestoes()
        {
            // Does nothing unless the dropdown is open and the list exists, so it can be called
            // from focus or move handlers without checks.
            if (_dropSugestoesProduto == null || !_dropSugestoesProduto.Visible || _lbSugestoesProduto == null)
                return;
            var posScreen = CalcularOrigemDropdownNaTela();
            _dropSugestoesProduto.Location = posScreen;
        }

        void AtualizarDropdownSugestoes(List<Produto> filtrados)
        {
            if (filtrados.Count == 0)
            {
                FecharListaProdutosDrop();
                return;
            }

            // The list is created lazily on the first non-empty result and then refilled in place.
            // The Produto objects themselves are added as items, so the selection handlers can
            // cast them back.
            EnsureSugestoesDrop();
            _lbSugestoesProduto!.Items.Clear();
            foreach (var p in filtrados)
                _lbSugestoesProduto.Items.Add(p);

            // Width is at least 260. Because the theme shrinks pnlBuscaCampo to 0×0, the width is
            // 260 after the theme has run.
            var largura = Math.Max(260, pnlBuscaCampo.Width);
            var visiveis = Math.Min(filtrados.Count, 10);
            var linhaAltura = _lbSugestoesProduto.ItemHeight;
            // At most 10 rows are visible, plus 8 pixels. For example 3 matches give max(44, 3 ×
            // 46 + 8) = 146 pixels, and 15 matches give 10 × 46 + 8 = 468 with the rest reached by
            // scrolling.
            var altura = Math.Max(44, visiveis * linhaAltura + 8);

            _lbSugestoesProduto.Size = new System.Drawing.Size(largura, altura);
            // The host does not size itself (AutoSize is false), so its size must follow the list
            // or the dropdown would show the wrong area.
            _hostSugestoesProduto!.Size = _lbSugestoesProduto.Size;

            var posScreen = CalcularOrigemDropdownNaTela();

            // An already open dropdown is only moved and repainted, not shown again, so the list
            // stays visible while the user types.
            if (!_dropSugestoesProduto!.Visible)
                _dropSugestoesProduto.Show(posScreen.X, posScreen.Y);
            else
            {
                _dropSugestoesProduto.Location = posScreen;   // move sem piscar
                _dropSugestoesProduto.Refresh();
            }
        }

        void AplicarSelecaoSugestao(Produto p)
        {
            // The flag is reset in finally even if focusing throws, otherwise every later search
            // would be silently ignored.
            _ignorarTextChangedBusca = true;
            try
            {
                _produtoSelecionado = p;
                txtBuscaProduto.Text = p.Nome ?? "";
                FecharListaProdutosDrop();
                // After a choice, focus moves to the quantity field with its text selected, so
                // typing replaces the value.
                txtQuantidade.Focus();
                txtQuantidade.SelectAll();
            }
            finally
            {
                _ignorarTextChangedBusca = false;
            }
        }

        void LbSugestoesProduto_MouseClick(object? sender, MouseEventArgs e)
        {
            if (_lbSugestoesProduto == null)
                return;
            // IndexFromPoint returns a negative value for a click below the last row, which is
            // ignored.
            var idx = _lbSugestoesProduto.IndexFromPoint(e.Location);
            if (idx < 0)
                return;
            if (_lbSugestoesProduto.Items[idx] is Produto prod)
                AplicarSelecaoSugestao(prod);
        }

        void LbSugestoesProduto_DoubleClick(object? sender, EventArgs e)
        {
            if (_lbSugestoesProduto?.SelectedItem is Produto prod)
                AplicarSelecaoSugestao(prod);
        }

        void LbSugestoesProduto_KeyDown(object? sender, KeyEventArgs e)
        {
            // Enter is marked handled only when a product row is selected. Escape closes the list
            // and returns focus to the search field.
            if (e.KeyCode == Keys.Enter)
            {
                if (_lbSugestoesProduto?.SelectedItem is Produto prod)
                {
                    AplicarSelecaoSugestao(prod);
                    e.Handled = true;
                }
                return;
            }

            if (e.KeyCode == Keys.Escape)
            {
                FecharListaProdutosDrop();
                txtBuscaProduto.Focus();
                e.Handled = true;
            }
        }

        void FormMesas_KeyDown(object? sender, KeyEventArgs e)
        {
            switch (e.KeyCode)
            {
                case Keys.F5:
                    e.Handled = true;
                    // F5 reloads the grid after SincronizarAsync finishes, whether it succeeded or
                    // failed. The continuation may run on a pool thread, so CarregarGrid is
                    // marshalled to the UI thread through Invoke.
                    _ = SincronizarAsync().ContinueWith(_ => Invoke(new Action(CarregarGrid)));
                    break;
                case Keys.F8:
                    e.Handled = true;
                    BtnGerarMesas_Click(sender, e);
                    break;
                case Keys.F9:
                    e.Handled = true;
                    BtnCozinha_Click(sender, e);
                    break;
                case Keys.F10:
                    e.Handled = true;
                    BtnImprimirConta_Click(sender, e);
                    break;
                case Keys.Escape:
                    // Escape is not marked handled, so other handlers still see the key; the form
                    // just closes.
                    Close();
                    break;
            }
        }

        // ──────────────────────────────────────────────
        //  HELPERS
        // ──────────────────────────────────────────────

        void SetStatus(string msg)
        {
            // Safe to call from background work: off the UI thread the label write is marshalled
            // through Invoke, which blocks until the write is done.
            if (InvokeRequired)
                Invoke(() => lblStatus.Text = msg);
            else
                lblStatus.Text = msg;
        }

        /// <summary>
        /// Case-insensitive substring test against Portuguese and English socket and network
        /// messages. Null or blank text gives false. Any text containing "timeout" or "timed out"
        /// counts as a connection error.
        /// </summary>
        static bool ErroPareceConexao(string erro)
        {
            if (string.IsNullOrWhiteSpace(erro))
                return false;
            var e = erro.ToLowerInvariant();
            return e.Contains("nenhuma conexão")
                || e.Contains("actively refused")
                || e.Contains("conexão recusou")
                || e.Contains("connection refused")
                || e.Contains("host desconhecido")
                || e.Contains("name or service not known")
                || e.Contains("timeout") || e.Contains("timed out")
                || e.Contains("forcibly closed")
                || e.Contains("no such host")
                || e.Contains("network is unreachable");
        }

        // ──────────────────────────────────────────────
        //  TEMA IFOOD
        // ──────────────────────────────────────────────

        void AplicarTemaIfood()
        {
            // Paleta base
            Color iBg      = System.Drawing.Color.FromArgb(245, 245, 247);
            // These colors replace the ones the designer assigned. The method only restyles and
            // repositions existing controls, except for the grid columns that
            // ConfigurarColunasSpinGrid adds.
            Color iRed     = System.Drawing.Color.FromArgb(234, 29, 44);
            Color iText    = System.Drawing.Color.FromArgb(62, 62, 62);
            Color iTextSoft = System.Drawing.Color.FromArgb(113, 113, 113);
            Color iWhite   = System.Drawing.Color.White;
            Color iSurface = System.Drawing.Color.FromArgb(250, 250, 252);

            BackColor = iBg;
            pnlToolbar.BackColor = iWhite;
            pnlToolbar.Height = 48;
            btnGerarMesas.BackColor = iRed;
            btnGerarMesas.Size = new System.Drawing.Size(148, 32);
            btnGerarMesas.Location = new System.Drawing.Point(12, 8);
            btnGerarMesas.FlatAppearance.BorderSize = 0;
            btnSync.BackColor = System.Drawing.Color.FromArgb(59, 130, 246);
            btnSync.Size = new System.Drawing.Size(130, 32);
            btnSync.Location = new System.Drawing.Point(168, 8);
            btnSync.FlatAppearance.BorderSize = 0;
            lblShortcuts.ForeColor = iTextSoft;
            splitMain.Panel1.BackColor = iBg;
            splitMain.BackColor = System.Drawing.Color.FromArgb(225, 225, 230);

            pnlDashHeader.BackColor = iBg;
            pnlDashHeader.Height = 64;
            lblTabMesa.ForeColor = iText;
            lblTabMesa.Font = new System.Drawing.Font("Segoe UI", 11f, System.Drawing.FontStyle.Bold);
            lblTabComanda.ForeColor = iTextSoft;
            lblTabComanda.Font = new System.Drawing.Font("Segoe UI", 11f);
            flpLegend.Location = new System.Drawing.Point(8, 36);

            pnlMesaScrollHost.BackColor = System.Drawing.Color.FromArgb(238, 238, 240);
            flpMesas.Padding = new Padding(4, 6, 4, 12);

            pnlComandasSemMesa.BackColor = iWhite;
            pnlComandasSemMesa.Height = 140;
            lblTituloSemMesa.BackColor = System.Drawing.Color.FromArgb(248, 248, 250);
            lblTituloSemMesa.ForeColor = iTextSoft;
            flpAvulsas.BackColor = iWhite;

            splitMain.Panel2.BackColor = iBg;
            splitMain.Panel2.Padding = new Padding(0);

            pnlComandaHeader.BackColor = iWhite;
            lblComandaInfo.BackColor = iWhite;
            lblComandaInfo.ForeColor = iText;
            lblComandaInfo.Height = 30;

            pnlTaxa.BackColor = iWhite;
            pnlTaxa.Height = 32;

            pnlGridHost.BackColor = iBg;
            dgvItens.BackgroundColor = iWhite;
            dgvItens.ColumnHeadersDefaultCellStyle.BackColor = System.Drawing.Color.FromArgb(250, 250, 252);
            lblSemItens.BackColor = iWhite;

            pnlFooterStack.BackColor = iBg;
            pnlBotoes.Height   = 88;
            pnlAddItem.Height  = 56;

            pnlTotais.BackColor = iWhite;
            pnlTotais.Height    = 54;
            lblSubtotal.Location = new System.Drawing.Point(12, 6);
            lblSubtotal.ForeColor = iTextSoft;
            lblTaxa.Location = new System.Drawing.Point(12, 22);
            lblTaxa.ForeColor = iRed;
            lblTotal.Location = new System.Drawing.Point(12, 36);
            lblTotal.ForeColor = System.Drawing.Color.FromArgb(80, 167, 115);

            pnlAddItem.BackColor = iWhite;
            pnlAddItem.Height    = 56;
            // Oculta o campo de busca antigo e seus rótulos.
            pnlBuscaCampo.Visible = false;
            // The search panel is hidden and shrunk to 0×0. Its width is still read by
            // AtualizarDropdownSugestoes, which then falls back to its 260 minimum.
            pnlBuscaCampo.Size = new System.Drawing.Size(0, 0);
            lblBuscaHint.Visible = false;
            lblBuscaHint.Size = new System.Drawing.Size(0, 0);
            lblAddItemTitulo.Visible = false;

            // Desliga o layout dinâmico do pnlAddItem
            pnlAddItem.Layout -= PnlAddItem_Layout;
            // With PnlAddItem_Layout unhooked, the panel keeps this fixed height and PerformLayout
            // lays out the children once without that handler.
            pnlAddItem.Height = 56;
            pnlAddItem.PerformLayout();

            // Botão principal do rodapé: fixo à esquerda.
            btnAdicionarItem.Text = "➕ Adicionar produto";
            btnAdicionarItem.Size = new System.Drawing.Size(220, 34);
            btnAdicionarItem.Location = new System.Drawing.Point(8, 10);
            btnAdicionarItem.BackColor = iRed;
            btnAdicionarItem.ForeColor = iWhite;
            btnAdicionarItem.FlatStyle = FlatStyle.Flat;
            btnAdicionarItem.FlatAppearance.BorderSize = 0;
            btnAdicionarItem.Font = new System.Drawing.Font("Segoe UI", 9.5f, System.Drawing.FontStyle.Bold);
            // Anchored only to the left, so the button keeps its fixed position and size when the
            // footer resizes.
            btnAdicionarItem.Anchor = AnchorStyles.Left;

            // Campos legados: ocultos no fluxo iFood (não disputam espaço com o botão).
            txtQuantidade.Visible = false;
            txtObservacao.Visible = false;

            btnRemoverItem.Visible = false;

            // Adds the −, + and trash columns. The method returns early if they already exist, so
            // running the theme twice does not duplicate them.
            ConfigurarColunasSpinGrid();

            pnlBotoes.BackColor = iSurface;
            btnFecharConta.BackColor = System.Drawing.Color.FromArgb(80, 167, 115);
            btnFecharConta.FlatAppearance.BorderSize = 0;
            btnImprimirConta.BackColor = iRed;
            btnImprimirConta.FlatAppearance.BorderSize = 0;
            btnPagamentoParcial.BackColor = System.Drawing.Color.FromArgb(124, 58, 237);
            btnPagamentoParcial.FlatAppearance.BorderSize = 0;
            btnTransferir.BackColor = System.Drawing.Color.FromArgb(59, 130, 246);
            btnTransferir.FlatAppearance.BorderSize = 0;
            btnJuntar.BackColor = System.Drawing.Color.FromArgb(59, 130, 246);
            btnJuntar.FlatAppearance.BorderSize = 0;
            btnCozinha.BackColor = System.Drawing.Color.FromArgb(80, 167, 115);
            btnCozinha.FlatAppearance.BorderSize = 0;
            btnCancelarComanda.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(254, 202, 202);

            statusStrip.BackColor = System.Drawing.Color.FromArgb(248, 248, 250);

            // Dá mais espaço para produtos na tabela principal
            tableComanda.RowStyles[2].Height = 220f;
        }

        void ConfigurarColunasSpinGrid()
        {
            // The presence of colMenos marks the columns as already added, which also prevents a
            // second CellContentClick subscription.
            if (dgvItens.Columns.Contains("colMenos")) return;

            // Coluna − (antes de Qtd)
            int idxQtd = dgvItens.Columns["colQtd"]!.Index;
            var colMenos = new DataGridViewButtonColumn
            {
                Name = "colMenos", HeaderText = "", Text = "−",
                Width = 30, UseColumnTextForButtonValue = true,
                FlatStyle = FlatStyle.Flat,
                DefaultCellStyle = new DataGridViewCellStyle
                {
                    BackColor = System.Drawing.Color.FromArgb(240, 240, 244),
                    ForeColor = System.Drawing.Color.FromArgb(30, 30, 30),
                    SelectionBackColor = System.Drawing.Color.FromArgb(240, 240, 244),
                    Alignment = DataGridViewContentAlignment.MiddleCenter
                }
            };

            // Coluna + (depois de Qtd)
            var colMais = new DataGridViewButtonColumn
            {
                Name = "colMais", HeaderText = "", Text = "+",
                Width = 30, UseColumnTextForButtonValue = true,
                FlatStyle = FlatStyle.Flat,
                DefaultCellStyle = new DataGridViewCellStyle
                {
                    BackColor = System.Drawing.Color.FromArgb(234, 29, 44),
                    ForeColor = System.Drawing.Color.White,
                    SelectionBackColor = System.Drawing.Color.FromArgb(234, 29, 44),
                    Alignment = DataGridViewContentAlignment.MiddleCenter
                }
            };

            // Coluna lixeira no fim
            var colLixeira = new DataGridViewButtonColumn
            {
                Name = "colLixeira", HeaderText = "", Text = "🗑",
                Width = 34, UseColumnTextForButtonValue = true,
                FlatStyle = FlatStyle.Flat,
                DefaultCellStyle = new DataGridViewCellStyle
                {
                    BackColor = System.Drawing.Color.White,
                    ForeColor = System.Drawing.Color.FromArgb(185, 28, 28),
                    SelectionBackColor = System.Drawing.Color.White,
                    Alignment = DataGridViewContentAlignment.MiddleCenter
                }
            };

            dgvItens.Columns.Insert(idxQtd, colMenos);        // − antes do Qtd
            // Example: with colQtd at index 3, inserting − at 3 pushes Qtd to 4, so + is placed at
            // 5, right after Qtd.
            dgvItens.Columns.Insert(idxQtd + 2, colMais);     // + depois do Qtd  (Qtd+2 porque −+ empurram)
            dgvItens.Columns.Add(colLixeira);                  // lixeira no fim
            // The grid must be editable for button cells to take clicks, so every other column is
            // set read-only right after.
            dgvItens.ReadOnly = false;                          // necessário para botões funcionarem

            // Deixar todas as colunas não-botão ReadOnly
            foreach (DataGridViewColumn col in dgvItens.Columns)
                if (col is not DataGridViewButtonColumn)
                    col.ReadOnly = true;

            dgvItens.CellContentClick += DgvItens_CellContentClick;
        }

        void DgvItens_CellContentClick(object? sender, DataGridViewCellEventArgs e)
        {
            // Header clicks (RowIndex −1) and clicks with no active order are ignored, as are
            // clicks outside button columns.
            if (_comandaAtiva == null || e.RowIndex < 0) return;
            var col = dgvItens.Columns[e.ColumnIndex] as DataGridViewButtonColumn;
            if (col == null) return;

            // The item id comes from the hidden colId cell of the clicked row. It is negative for
            // items that exist only locally, which changes how the handlers below queue the
            // change.
            int itemId = Convert.ToInt32(dgvItens.Rows[e.RowIndex].Cells["colId"].Value);

            switch (col.Name)
            {
                case "colMais":
                    AlterarQuantidadeItem(itemId, +1);
                    break;
                case "colMenos":
                    AlterarQuantidadeItem(itemId, -1);
                    break;
                case "colLixeira":
                    RemoverItemDaComanda(itemId);
                    break;
            }
        }

        void AlterarQuantidadeItem(int itemId, int delta)
        {
            if (_comandaAtiva == null) return;
            var item = _comandaAtiva.Itens.FirstOrDefault(x => x.Id == itemId);
            if (item == null) return;

            // Example: quantity 2 with −1 gives 1 and is saved. Quantity 1 with −1 gives 0, which
            // goes to RemoverItemDaComanda and its confirmation; if the user declines, nothing
            // changes.
            decimal novaQtd = item.Quantidade + delta;
            if (novaQtd <= 0) { RemoverItemDaComanda(itemId); return; }

            decimal valorUnit = item.ValorUnitario;
            item.Quantidade = novaQtd;
            // The subtotal is recomputed from the stored unit price, and the order total is the
            // sum of all subtotals, so both stay consistent after each step.
            item.SubTotal   = valorUnit * novaQtd;
            _comandaAtiva.Total = _comandaAtiva.Itens.Sum(i => i.SubTotal);

            _db.SalvarComanda(_comandaAtiva);
            SincronizarComandaNoCacheLocal(_comandaAtiva);

            // A negative id is a temporary item whose ADD_ITEM is still queued. That entry is
            // removed and queued again with the new quantity and subtotal, rather than queueing an
            // UPDATE_ITEM for an id the other side has not yet seen.
            if (itemId < 0)
            {
                _db.MesasFilaRemoverPorTempItem(itemId);
                _db.MesasFilaEnqueue(_comandaAtiva.Id, "ADD_ITEM", itemId,
                    Newtonsoft.Json.JsonConvert.SerializeObject(new
                    {
                        tempItemId = itemId, produtoId = item.ProdutoId,
                        quantidade = novaQtd, subtotal = item.SubTotal,
                        observacao = item.Observacao
                    }));
            }
            else
            {
                _db.MesasFilaEnqueue(_comandaAtiva.Id, "UPDATE_ITEM", itemId,
                    Newtonsoft.Json.JsonConvert.SerializeObject(new
                    {
                        itemId, quantidade = novaQtd, subtotal = item.SubTotal
                    }));
            }

            // The grid is rebuilt from _comandaAtiva, so the displayed rows always reflect the
            // saved quantities.
            CarregarGrid();
        }

        void RemoverItemDaComanda(int itemId)
        {
            if (_comandaAtiva == null) return;
            var item = _comandaAtiva.Itens.FirstOrDefault(x => x.Id == itemId);
            if (item == null) return;

            // Nothing is removed or queued unless the user answers Yes.
            if (MessageBox.Show($"Remover \"{item.ProdutoNome}\" da comanda?",
                "Confirmação", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            // For a temporary item, dropping its queued ADD_ITEM is enough and no REMOVE_ITEM is
            // sent. A saved item is removed locally and a REMOVE_ITEM carrying its id is queued.
            if (itemId < 0)
            {
                _db.MesasFilaRemoverPorTempItem(itemId);
                _comandaAtiva.Itens.Remove(item);
            }
            else
            {
                _comandaAtiva.Itens.Remove(item);
                _db.MesasFilaEnqueue(_comandaAtiva.Id, "REMOVE_ITEM", null,
                    Newtonsoft.Json.JsonConvert.SerializeObject(new { itemId }));
            }

            // Recomputed after removal. An order with no items left gets a total of 0.
            _comandaAtiva.Total = _comandaAtiva.Itens.Sum(i => i.SubTotal);
            _db.SalvarComanda(_comandaAtiva);
            SincronizarComandaNoCacheLocal(_comandaAtiva);
            CarregarGrid();
        }
    }
}
