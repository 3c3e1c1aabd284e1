/*
 * Shows a borderless product picker with a category column on the left, product cards on the right
 * and a footer for quantity, note and the add button. On Load the products come grouped by
 * category from the database helper, and one label is created per group plus an "All" entry at
 * index 0. Clicking a category rebuilds the cards, and clicking a card stores the selected product
 * and enables the footer. Confirming passes product, quantity and note to the callback given to
 * the constructor. It then resets the footer but keeps the window open, so several items can be
 * added before closing with Esc or the close mark.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using PDV.Core.Domain.Entities;
using PDV.Core.Infrastructure.Data;

namespace PDV.Desktop.Forms.Mesas
{
    /// <summary>
    /// Busca de produto em layout 2 colunas:
    /// esquerda = categorias verticais | direita = grid de produtos
    /// </summary>
    public sealed class FormBuscaProdutoModal : Form
    {
        private readonly DatabaseHelper _db;
        /// <summary>
        /// Invoked once per confirmed item with the product, a quantity above zero and a trimmed
        /// note or null.
        /// </summary>
        private readonly Action<Produto, decimal, string> _onConfirm;

        // Colunas principais
        private readonly Panel _pnlCategorias;
        private readonly Panel _pnlDireita;
        private readonly FlowLayoutPanel _flpProdutos;

        // Painel direito interno
        private readonly Label _lblCategoriaTitulo;

        // Rodapé de confirmação
        private readonly Panel _pnlFooter;
        /// <summary>
        /// Footer fields are reset both after each confirmation and whenever the category changes.
        /// </summary>
        private readonly TextBox _txtQtd;
        private readonly TextBox _txtObs;
        private readonly Label _lblPreco;
        private readonly Button _btnConfirmar;

        // Estado
        private Produto? _selecionado;
        /// <summary>
        /// Filled on Load; position i here corresponds to category label index i + 1, because index
        /// 0 is the "All" entry.
        /// </summary>
        private List<(string Categoria, List<Produto> Produtos)> _grupos = new();

        public FormBuscaProdutoModal(DatabaseHelper db, Action<Produto, decimal, string> onConfirm)
        {
            _db = db;
            _onConfirm = onConfirm;

            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(800, 560);
            FormBorderStyle = FormBorderStyle.None;
            BackColor = Color.White;
            Padding = new Padding(0);
            ShowInTaskbar = false;
            // KeyPreview lets the form see Esc even while a text box has focus, so Esc always
            // closes the window.
            KeyPreview = true;
            KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); };

            // ───── TOP BAR ─────
            var pnlTop = new Panel
            {
                Dock = DockStyle.Top,
                Height = 48,
                BackColor = Color.FromArgb(234, 29, 44),
                Padding = new Padding(16, 0, 16, 0)
            };
            var lblTitulo = new Label
            {
                Text = "Selecionar produto",
                Font = new Font("Segoe UI", 13F, FontStyle.Bold),
                ForeColor = Color.White,
                BackColor = Color.Transparent,
                AutoSize = true,
                Location = new Point(16, 10)
            };
            var btnFechar = new Label
            {
                Text = "✕",
                Font = new Font("Segoe UI", 14F, FontStyle.Bold),
                ForeColor = Color.White,
                BackColor = Color.Transparent,
                AutoSize = true,
                Cursor = Cursors.Hand,
                TextAlign = ContentAlignment.MiddleCenter,
                Location = new Point(ClientSize.Width - 40, 8),
                Size = new Size(32, 32)
            };
            btnFechar.Click += (_, _) => Close();
            pnlTop.Controls.Add(lblTitulo);
            pnlTop.Controls.Add(btnFechar);

            // ───── COLUNA ESQUERDA: Categorias ─────
            _pnlCategorias = new Panel
            {
                Dock = DockStyle.Left,
                Width = 180,
                BackColor = Color.FromArgb(248, 248, 250),
                AutoScroll = true,
                Padding = new Padding(0, 8, 0, 8)
            };

            // ───── COLUNA DIREITA ─────
            _pnlDireita = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White,
                Padding = new Padding(16, 10, 16, 0)
            };

            _lblCategoriaTitulo = new Label
            {
                Text = "Todas as categorias",
                Font = new Font("Segoe UI", 11F, FontStyle.Bold),
                ForeColor = Color.FromArgb(30, 30, 30),
                BackColor = Color.Transparent,
                AutoSize = true,
                Location = new Point(0, 0)
            };

            _flpProdutos = new FlowLayoutPanel
            {
                Location = new Point(0, 32),
                Size = new Size(580, 340),
                AutoScroll = true,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                BackColor = Color.Transparent
            };

            _pnlDireita.Controls.Add(_lblCategoriaTitulo);
            _pnlDireita.Controls.Add(_flpProdutos);

            // ───── RODAPÉ DE CONFIRMAÇÃO ─────
            _pnlFooter = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 72,
                BackColor = Color.FromArgb(248, 248, 250),
                Padding = new Padding(16, 12, 16, 12)
            };

            var lblQtdLabel = new Label
            {
                Text = "Qtd",
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                ForeColor = Color.FromArgb(100, 100, 108),
                BackColor = Color.Transparent,
                AutoSize = true,
                Location = new Point(0, 2)
            };
            _txtQtd = new TextBox
            {
                Text = "1",
                Font = new Font("Segoe UI", 11F),
                TextAlign = HorizontalAlignment.Center,
                BorderStyle = BorderStyle.FixedSingle,
                Size = new Size(56, 28),
                Location = new Point(0, 22),
                BackColor = Color.White
            };
            // Only digits, comma, period and backspace get through when typed, so quantities such
            // as "2" or "1,5" can be entered.
            _txtQtd.KeyPress += (_, e) =>
            {
                if (!char.IsDigit(e.KeyChar) && e.KeyChar != ',' && e.KeyChar != '.' && e.KeyChar != (char)Keys.Back)
                    e.Handled = true;
            };

            var lblObsLabel = new Label
            {
                Text = "Observação",
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                ForeColor = Color.FromArgb(100, 100, 108),
                BackColor = Color.Transparent,
                AutoSize = true,
                Location = new Point(72, 2)
            };
            _txtObs = new TextBox
            {
                Font = new Font("Segoe UI", 11F),
                BorderStyle = BorderStyle.FixedSingle,
                Size = new Size(200, 28),
                Location = new Point(72, 22),
                BackColor = Color.White,
                PlaceholderText = "Ex: sem cebola..."
            };

            _lblPreco = new Label
            {
                Text = "",
                Font = new Font("Segoe UI", 13F, FontStyle.Bold),
                ForeColor = Color.FromArgb(234, 29, 44),
                BackColor = Color.Transparent,
                AutoSize = true,
                TextAlign = ContentAlignment.MiddleRight,
                Location = new Point(290, 14)
            };

            _btnConfirmar = new Button
            {
                Text = "Adicionar",
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                ForeColor = Color.White,
                BackColor = Color.FromArgb(234, 29, 44),
                FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderSize = 0 },
                Size = new Size(140, 44),
                Cursor = Cursors.Hand,
                Location = new Point(440, 12),
                Enabled = false
            };
            _btnConfirmar.Click += (_, _) =>
            {
                try
                {
                    if (_selecionado == null) return;

                    decimal qtd = 1;
                    // A comma is turned into a period so "1,5" parses as 1.5 under the invariant
                    // culture. A failed parse writes 0 into qtd, and the next line turns that, or
                    // any non-positive value, into 1.
                    decimal.TryParse(_txtQtd.Text.Replace(",", "."),
                        System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture, out qtd);
                    if (qtd <= 0) qtd = 1;

                    string? obs = string.IsNullOrWhiteSpace(_txtObs.Text) ? null : _txtObs.Text.Trim();

                    // The footer and card highlight are reset only after the callback returns. If
                    // it throws, the catch shows the message and the selection stays as it was.
                    _onConfirm(_selecionado, qtd, obs);

                    _txtQtd.Text = "1";
                    _txtObs.Clear();
                    _selecionado = null;
                    _btnConfirmar.Enabled = false;
                    _lblPreco.Text = "";

                    // Only the highlight is cleared here; the cards themselves stay so the next
                    // product can be picked in the same category.
                    foreach (Control c in _flpProdutos.Controls)
                        if (c is Panel card) card.BackColor = Color.FromArgb(249, 249, 251);

                    _txtQtd.Focus();
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Erro: {ex.Message}", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            };

            _pnlFooter.Controls.Add(lblQtdLabel);
            _pnlFooter.Controls.Add(_txtQtd);
            _pnlFooter.Controls.Add(lblObsLabel);
            _pnlFooter.Controls.Add(_txtObs);
            _pnlFooter.Controls.Add(_lblPreco);
            _pnlFooter.Controls.Add(_btnConfirmar);

            // Docking is laid out starting from the last added control, so the top bar and the
            // footer span the full width, and the category column and the fill panel share the
            // space between them.
            Controls.Add(_pnlDireita);
            Controls.Add(_pnlCategorias);
            Controls.Add(_pnlFooter);
            Controls.Add(pnlTop);

            Load += (_, _) =>
            {
                try { CarregarCategorias(); }
                catch (Exception ex) { MessageBox.Show($"Erro ao carregar categorias: {ex.Message}"); Close(); }
            };

            Paint += (_, e) =>
            {
                using var pen = new Pen(Color.FromArgb(220, 220, 225), 1);
                // Vertical divider at x = 180, the category column's width, running from under the
                // 48 px top bar to the top of the 72 px footer.
                e.Graphics.DrawLine(pen, 180, 48, 180, ClientSize.Height - 72);
                // Horizontal divider along the top edge of the footer.
                e.Graphics.DrawLine(pen, 0, ClientSize.Height - 72, ClientSize.Width, ClientSize.Height - 72);
            };
        }

        private void CarregarCategorias()
        {
            // The false argument is passed straight through; the returned groups replace any
            // earlier ones.
            _grupos = _db.BuscarProdutosAgrupadosPorCategoria(false);

            _pnlCategorias.Controls.Clear();

            // "All" always takes index 0; real categories follow at 1..n in the order the helper
            // returned them.
            AddCategoriaBtn("Todas", 0);
            for (int i = 0; i < _grupos.Count; i++)
                AddCategoriaBtn(_grupos[i].Categoria, i + 1);

            // Starts on "All", which also places and styles every category label through
            // MarcarSelecionado.
            SelecionarCategoria(0);
            MarcarSelecionado(0);
        }

        private void AddCategoriaBtn(string nome, int index)
        {
            var btn = new Label
            {
                Text = $"  {nome}",
                Font = new Font("Segoe UI", 9.5F),
                ForeColor = Color.FromArgb(80, 80, 80),
                BackColor = Color.Transparent,
                AutoSize = false,
                Size = new Size(164, 38),
                TextAlign = ContentAlignment.MiddleLeft,
                Cursor = Cursors.Hand,
                Tag = index,
                Margin = new Padding(8, 0, 8, 0)
            };
            btn.Click += (_, _) =>
            {
                // The index comes from the label's Tag, which AddCategoriaBtn set to its position
                // in the list.
                SelecionarCategoria((int)((Label)btn).Tag!);
                MarcarSelecionado((int)((Label)btn).Tag!);
            };
            _pnlCategorias.Controls.Add(btn);
        }

        private void MarcarSelecionado(int index)
        {
            // The category panel does not lay out its children, so each label is placed here by
            // its position. With a 38 px height and 40 px step, the third label (i = 2) lands at y
            // = 84.
            for (int i = 0; i < _pnlCategorias.Controls.Count; i++)
            {
                var ctrl = _pnlCategorias.Controls[i];
                ctrl.Location = new Point(8, i * 40 + 4);
                // Exactly the label whose Tag equals index is highlighted. Each call assigns a new
                // Font to every label.
                bool sel = (int)ctrl.Tag! == index;
                ctrl.BackColor = sel ? Color.FromArgb(230, 230, 235) : Color.Transparent;
                ctrl.ForeColor = sel ? Color.FromArgb(30, 30, 30) : Color.FromArgb(80, 80, 80);
                ctrl.Font = sel ? new Font("Segoe UI", 9.5F, FontStyle.Bold) : new Font("Segoe UI", 9.5F);
            }
        }

        private void SelecionarCategoria(int index)
        {
            // The old cards are copied to a list before Clear so they can still be disposed after
            // leaving the panel.
            var cardsAntigos = _flpProdutos.Controls.Cast<Control>().ToList();
            _flpProdutos.Controls.Clear();
            foreach (var cardAntigo in cardsAntigos)
            {
                // The fonts of a card's labels are collected before the card is disposed and then
                // released. Each card label gets its own Font in CriarCardProduto.
                var fontes = cardAntigo.Controls.Cast<Control>().Select(f => f.Font).ToList();
                cardAntigo.Dispose();
                foreach (var fonte in fontes) fonte.Dispose();
            }
            // Scrolls back to the top so a new category does not open at the previous scroll
            // offset.
            _flpProdutos.AutoScrollPosition = new Point(0, 0);
            // Changing category drops any selection and resets the footer to quantity 1 with no
            // note.
            _selecionado = null;
            _btnConfirmar.Enabled = false;
            _lblPreco.Text = "";
            _txtQtd.Text = "1";
            _txtObs.Clear();

            // Index 0 merges all groups sorted by name; any other index maps to group index - 1,
            // and an index past the end yields no products.
            var produtos = index == 0
                ? _grupos.SelectMany(g => g.Produtos).OrderBy(p => p.Nome).ToList()
                : (index - 1 < _grupos.Count ? _grupos[index - 1].Produtos : new List<Produto>());

            // The count in the title is the number of cards about to be built, for example "Todas
            // as categorias (12)".
            _lblCategoriaTitulo.Text = index == 0
                ? $"Todas as categorias ({produtos.Count})"
                : $"{_grupos[index - 1].Categoria} ({produtos.Count})";

            foreach (var p in produtos)
                _flpProdutos.Controls.Add(CriarCardProduto(p));
        }

        private Panel CriarCardProduto(Produto p)
        {
            // The product is kept in Tag, but selection uses the product captured by the click
            // handler.
            var card = new Panel
            {
                Size = new Size(270, 78),
                Margin = new Padding(6, 4, 6, 4),
                Cursor = Cursors.Hand,
                BackColor = Color.FromArgb(249, 249, 251),
                Tag = p
            };

            var lblNome = new Label
            {
                Text = p.Nome ?? "",
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                ForeColor = Color.FromArgb(30, 30, 30),
                BackColor = Color.Transparent,
                AutoSize = false,
                Size = new Size(250, 32),
                Location = new Point(10, 8)
            };

            // ValorUnitario is a string parsed with the invariant culture, so "12.50" gives 12.50.
            // A failed parse leaves 0, and the card shows a zero price.
            decimal vu = 0;
            decimal.TryParse(p.ValorUnitario,
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out vu);

            // C2 formats with the current culture's currency symbol and two decimals.
            var lblPreco = new Label
            {
                Text = vu.ToString("C2"),
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                ForeColor = Color.FromArgb(234, 29, 44),
                BackColor = Color.Transparent,
                AutoSize = true,
                Location = new Point(10, 52)
            };

            var lblUnidade = new Label
            {
                Text = string.IsNullOrWhiteSpace(p.Unidade) ? "" : p.Unidade.ToUpper(),
                Font = new Font("Segoe UI", 8F),
                ForeColor = Color.FromArgb(160, 160, 168),
                BackColor = Color.Transparent,
                AutoSize = true,
                Location = new Point(18 + TextRenderer.MeasureText(vu.ToString("C2"), new Font("Segoe UI", 10F, FontStyle.Bold)).Width, 54)
            };

            card.Controls.Add(lblNome);
            card.Controls.Add(lblPreco);
            card.Controls.Add(lblUnidade);

            EventHandler selecionar = (_, _) =>
            {
                try
                {
                    // Also puts the price in the footer, enables the add button and selects the
                    // quantity text so typing replaces it.
                    _selecionado = p;
                    _lblPreco.Text = vu.ToString("C2");
                    _btnConfirmar.Enabled = true;
                    _txtQtd.Focus();
                    _txtQtd.SelectAll();

                    // Every other card gets the default background back so that only one card
                    // appears highlighted.
                    foreach (Control c in _flpProdutos.Controls)
                        if (c is Panel card2)
                            card2.BackColor = card2 == card
                                ? Color.FromArgb(255, 240, 240)
                                : Color.FromArgb(249, 249, 251);
                }
                catch (Exception) { /* silenciar */ }
            };

            card.Click += selecionar;
            // The same handler is attached to the child labels because clicks on a label do not
            // reach the card.
            foreach (Control c in card.Controls) c.Click += selecionar;

            card.Paint += (_, e) =>
            {
                using var path = new System.Drawing.Drawing2D.GraphicsPath();
                // Radius 8 gives a 16 px arc square per corner. The -1 keeps the right and bottom
                // arcs inside the card bounds so the border is not clipped.
                int r = 8;
                path.AddArc(0, 0, r * 2, r * 2, 180, 90);
                path.AddArc(card.Width - r * 2 - 1, 0, r * 2, r * 2, 270, 90);
                path.AddArc(card.Width - r * 2 - 1, card.Height - r * 2 - 1, r * 2, r * 2, 0, 90);
                path.AddArc(0, card.Height - r * 2 - 1, r * 2, r * 2, 90, 90);
                path.CloseFigure();
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                using var pen = new Pen(Color.FromArgb(225, 225, 230), 1);
                e.Graphics.DrawPath(pen, path);
            };

            return card;
        }
    }
}
