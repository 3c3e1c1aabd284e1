/*
 * Adds in-place quantity editing for sale rows and the extra-options menu to the point-of-sale
 * form. MostrarPainelEditarQtd builds a floating panel over a grid row, and its minus, plus and OK
 * controls edit a text value. OK hands the parsed number to AplicarNovaQuantidade, which swaps the
 * ItemVenda in _vendaAtual, adjusts _totalVendaAtual and redraws the grid. The panel lives in the
 * shared field _painelEditarQtd, which is null whenever no editor is open, and
 * FecharPainelEditarQtd tears it down and detaches the click-outside handlers that opening
 * attaches. BtnMaisOpcoes_Click builds a fresh context menu on every click using the
 * AdicionarCabecalho and AdicionarItem helpers.
 */
using PDV.Core.Infrastructure.Data;
using PDV.Core.Domain.Entities;
using PDV.Core.Domain.Enums;
using PDV.Core.Application.Services.Interfaces;
using PDV.Core.Application.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using PDV.Desktop.Wpf;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using System.Linq;
using System.IO.Ports;
using PDV.Core.Infrastructure.External.Fiscal;
using Evvinor.Business.DFe.Xml.NFe;

namespace PDV.Desktop
{
    public partial class FormPdv : FormLayoutPadrao
    {
        /// <summary>
        /// The row index is used directly as an index into _vendaAtual, so grid rows and list items
        /// must stay in the same order.
        /// </summary>
        private void MostrarPainelEditarQtd(int rowIndex)
        {
            // Out-of-range rows, including -1 from a header click, open nothing.
            if (rowIndex < 0 || rowIndex >= _vendaAtual.Count) return;

            // Closing any existing editor first keeps at most one panel and one pair of MouseDown
            // subscriptions alive.
            FecharPainelEditarQtd();

            var item = _vendaAtual[rowIndex];
            var unidade = item.Produto.Unidade?.ToUpper() ?? "UN";
            // Weight, length and volume units get three decimals and 0.001 steps. Any other unit,
            // including a missing one treated as UN, gets whole numbers and steps of 1.
            bool ehDecimal = new[] { "KG", "G", "MT", "M", "LT", "L" }.Contains(unidade);
            decimal incremento = ehDecimal ? 0.001m : 1m;
            string formatoQtd = ehDecimal ? "0.000" : "0";
            decimal qtdOriginal = item.Quantidade;

            _painelEditarQtd = new Panel
            {
                Size = new Size(320, 100),
                BackColor = Color.FromArgb(30, 30, 50),
                BorderStyle = BorderStyle.FixedSingle,
                Padding = new Padding(8)
            };

            // Posiciona centralizado sobre a linha selecionada
            var rowRect = dgvCupom.GetRowDisplayRectangle(rowIndex, true);
            // The row rectangle is relative to the grid. It is converted to screen and then to
            // form coordinates because the panel is added to the form, not to the grid.
            var screenPos = dgvCupom.PointToScreen(rowRect.Location);
            var formPos = this.PointToClient(screenPos);

            // Centres the 320-wide panel horizontally over the grid and vertically on the row's
            // top edge. For example, a 600-wide grid gives an X offset of (600 - 320) / 2 = 140,
            // and Y is the row top minus 50.
            _painelEditarQtd.Location = new Point(
                formPos.X + (dgvCupom.Width - _painelEditarQtd.Width) / 2,
                formPos.Y - _painelEditarQtd.Height / 2
            );

            // Garante que não saia da tela
            _painelEditarQtd.Location = new Point(
                Math.Max(0, Math.Min(_painelEditarQtd.Location.X, this.ClientSize.Width - _painelEditarQtd.Width)),
                Math.Max(0, Math.Min(_painelEditarQtd.Location.Y, this.ClientSize.Height - _painelEditarQtd.Height))
            );

            // Rótulo de identificação
            var lblProd = new Label
            {
                Text = item.Produto.Nome.Length > 35 ? item.Produto.Nome.Substring(0, 32) + "..." : item.Produto.Nome,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 8f, FontStyle.Italic),
                AutoSize = false,
                Size = new Size(304, 18),
                Location = new Point(8, 6),
                TextAlign = ContentAlignment.MiddleLeft
            };

            // Botão MENOS
            var btnMenos = new Button
            {
                Text = "−",
                Size = new Size(44, 44),
                Location = new Point(8, 30),
                Font = new Font("Segoe UI", 18f, FontStyle.Bold),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(183, 28, 28),
                ForeColor = Color.White,
                Cursor = Cursors.Hand,
                TabStop = false
            };
            btnMenos.FlatAppearance.BorderSize = 0;

            // TextBox de quantidade
            var txtQtd = new TextBox
            {
                Text = qtdOriginal.ToString(formatoQtd, new CultureInfo("pt-BR")),
                Size = new Size(100, 44),
                Location = new Point(58, 30),
                Font = new Font("Segoe UI", 18f, FontStyle.Bold),
                TextAlign = HorizontalAlignment.Center,
                BorderStyle = BorderStyle.None,
                BackColor = Color.FromArgb(50, 50, 70),
                ForeColor = Color.White
            };

            // Botão MAIS
            var btnMais = new Button
            {
                Text = "+",
                Size = new Size(44, 44),
                Location = new Point(164, 30),
                Font = new Font("Segoe UI", 18f, FontStyle.Bold),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(21, 101, 192),
                ForeColor = Color.White,
                Cursor = Cursors.Hand,
                TabStop = false
            };
            btnMais.FlatAppearance.BorderSize = 0;

            // Botão OK
            var btnOk = new Button
            {
                Text = "✔ OK",
                Size = new Size(76, 44),
                Location = new Point(214, 30),
                Font = new Font("Segoe UI", 11f, FontStyle.Bold),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(27, 94, 32),
                ForeColor = Color.White,
                Cursor = Cursors.Hand,
                TabStop = false
            };
            btnOk.FlatAppearance.BorderSize = 0;

            // Both step buttons parse the text the same way: commas become dots and the invariant
            // culture reads the result. The pt-BR text "1,500" therefore parses as 1.5, and minus
            // writes back "1,499" for a KG item.
            btnMenos.Click += (s, e) =>
            {
                // Unparseable text leaves the box unchanged, and the stepped-down value is clamped
                // so it never goes below zero.
                if (decimal.TryParse(txtQtd.Text.Replace(',', '.'),
                    NumberStyles.Any, CultureInfo.InvariantCulture, out decimal val))
                    txtQtd.Text = Math.Max(0m, val - incremento).ToString(formatoQtd, new CultureInfo("pt-BR"));
            };

            // Plus has no upper bound, and the new value uses the same pt-BR pattern as the
            // initial text.
            btnMais.Click += (s, e) =>
            {
                if (decimal.TryParse(txtQtd.Text.Replace(',', '.'),
                    NumberStyles.Any, CultureInfo.InvariantCulture, out decimal val))
                    txtQtd.Text = (val + incremento).ToString(formatoQtd, new CultureInfo("pt-BR"));
            };

            // Negative or unparseable values show an error instead of being applied. Either way
            // the panel closes afterwards, so the user must reopen it to try again.
            btnOk.Click += (s, e) =>
            {
                if (decimal.TryParse(txtQtd.Text.Trim().Replace(',', '.'),
                    NumberStyles.Any, CultureInfo.InvariantCulture, out decimal novaQtd) && novaQtd >= 0)
                {
                    // Runs before the panel is disposed. For zero, this may first show a modal
                    // removal confirmation.
                    AplicarNovaQuantidade(rowIndex, novaQtd);
                }
                else
                {
                    MostrarMensagem("Quantidade inválida. Informe um número válido.", TipoMensagem.Erro);
                }
                FecharPainelEditarQtd();
            };

            // Enter goes through btnOk, so keyboard and mouse confirmation share one path.
            txtQtd.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Enter) btnOk.PerformClick();
                if (e.KeyCode == Keys.Escape) FecharPainelEditarQtd();
            };

            _painelEditarQtd.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Escape) FecharPainelEditarQtd();
            };

            _painelEditarQtd.Controls.AddRange(new Control[]
            {
                lblProd, btnMenos, txtQtd, btnMais, btnOk
            });

            // The panel is added to the form and brought to front so it draws above the grid.
            // Focus and full selection follow, so typing replaces the old quantity.
            this.Controls.Add(_painelEditarQtd);
            _painelEditarQtd.BringToFront();
            txtQtd.Focus();
            txtQtd.SelectAll();

            // Fecha ao clicar fora
            this.MouseDown += FecharPainelAoClicarFora;
            // Both the form and the grid raise MouseDown, so a click on either outside the panel
            // closes it. These subscriptions are removed again in FecharPainelEditarQtd.
            dgvCupom.MouseDown += FecharPainelAoClicarFora;
        }

        /// <summary>
        /// After the first call, repeated calls do nothing, because the field is cleared once the
        /// panel is disposed.
        /// </summary>
        private void FecharPainelEditarQtd()
        {
            if (_painelEditarQtd == null) return;

            // Unsubscribing here keeps handlers from piling up across repeated openings.
            this.MouseDown -= FecharPainelAoClicarFora;
            dgvCupom.MouseDown -= FecharPainelAoClicarFora;

            this.Controls.Remove(_painelEditarQtd);
            _painelEditarQtd.Dispose();
            _painelEditarQtd = null;

            // Focus returns to the main entry field so code entry can continue.
            txtEntrada.Focus();
        }

        /// <summary>
        /// Maps the mouse point from the control that raised the event to screen and then to panel
        /// coordinates. Only points outside the panel's client rectangle close it.
        /// </summary>
        private void FecharPainelAoClicarFora(object? sender, MouseEventArgs e)
        {
            if (_painelEditarQtd == null) return;
            var ponto = _painelEditarQtd.PointToClient(((Control)sender!).PointToScreen(e.Location));
            if (!_painelEditarQtd.ClientRectangle.Contains(ponto))
                FecharPainelEditarQtd();
        }

        /// <summary>
        /// Replaces the item with a new ItemVenda rather than changing it, moving _totalVendaAtual
        /// by the difference between the old and new subtotals.
        /// </summary>
        private void AplicarNovaQuantidade(int rowIndex, decimal novaQtd)
        {
            if (rowIndex < 0 || rowIndex >= _vendaAtual.Count) return;

            var item = _vendaAtual[rowIndex];

            // Zero asks for confirmation with No as the default button. Answering No leaves both
            // the item and the total untouched.
            if (novaQtd == 0)
            {
                var resultado = System.Windows.Forms.MessageBox.Show(
                    "Quantidade zero. Deseja remover o item da venda?",
                    "Remover Item",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button2);

                if (resultado == DialogResult.Yes)
                {
                    // The subtotal is subtracted before RemoveAt, while the item is still in hand.
                    _totalVendaAtual -= item.Subtotal;
                    _vendaAtual.RemoveAt(rowIndex);
                    ReconstruirGridCupom();
                    // The last remaining item becomes the reference item, or null when the sale is
                    // now empty.
                    _ultimoItemAdicionado = _vendaAtual.Count > 0 ? _vendaAtual[_vendaAtual.Count - 1] : null;
                    MostrarMensagem("Item removido.", TipoMensagem.Aviso);
                    UpdateDetalhesItem();
                    UpdateTotais();
                    AtualizarTituloPrincipal();
                }
                return;
            }

            // For example, a total of 100.00 with an old subtotal of 10.00 and a new one of 15.00
            // goes to 90.00 here, then to 105.00 below.
            _totalVendaAtual -= item.Subtotal;

            var itemAtualizado = new ItemVenda(item.Produto, novaQtd);

            _vendaAtual[rowIndex] = itemAtualizado;
            _totalVendaAtual += itemAtualizado.Subtotal;
            _ultimoItemAdicionado = itemAtualizado;

            ReconstruirGridCupom();
            // Whole quantities print without decimals, fractional ones with three.
            var qtdFmt = novaQtd % 1 == 0 ? "0" : "0.000";
            MostrarMensagem($"✓ Quantidade alterada: {itemAtualizado.Produto.Nome} — {novaQtd.ToString(qtdFmt)} x",
                TipoMensagem.Sucesso);
            UpdateDetalhesItem();
            UpdateTotais();

        }

        /// <summary>
        /// Opens the tables window modally with the form's shared services. The call blocks until
        /// that window closes.
        /// </summary>
        private void BtnMesas_Click(object? sender, EventArgs e)
        {
            var janelaMesas = new MesasWindow(_dbHelper,
                _vendaService,
                _caixaService,
                _cupomNaoFiscalService,
                _finalizadorTefPos,
                _configuration,
                _fiscalManager,
                null);
            janelaMesas.ShowDialog();
        }


        /// <summary>
        /// Errors from creating or showing the window are reported in a message box instead of
        /// propagating.
        /// </summary>
        private void BtnOrcamentos_Click(object? sender, EventArgs e)
        {
            try
            {
                var win = new PDV.Desktop.Wpf.OrcamentosWindow(_dbHelper, _configuration);
                win.ShowDialog();
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show("Erro ao abrir Orçamentos:\n" + ex.Message,
                    "Erro", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// A new menu is built on every click, so labels such as the current user's name reflect
        /// the session at that moment.
        /// </summary>
        private void BtnMaisOpcoes_Click(object? sender, EventArgs e)
        {
            var menu = new ContextMenuStrip();
            menu.Font = new Font("Segoe UI", 12f);
            menu.BackColor = Color.FromArgb(44, 62, 80);
            menu.ForeColor = Color.White;
            menu.ShowImageMargin = false;
            menu.Renderer = new PdvMenuRenderer();

            // ── VENDAS ──
            AdicionarCabecalho(menu, "VENDAS");
            AdicionarItem(menu, "🔍  F6  Pesquisar Produtos", BtnF6_Click);
            AdicionarItem(menu, "📋  F4  Controle de DAV", BtnF4_Click);
            // The NFC-e history entry uses an inline handler with its own error box.
            AdicionarItem(menu, "🧾       Histórico NFC-e", (s, ev) =>
            {
                try { var h = new PDV.Desktop.Wpf.HistoricoNfceWindow(_dbHelper, _fiscalManager, null); h.ShowDialog(); }
                catch (Exception ex) { System.Windows.Forms.MessageBox.Show("Erro: " + ex.Message, "Erro", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error); }
            });
            AdicionarItem(menu, "📋  Orçamentos          Ctrl+O", BtnOrcamentos_Click);
            menu.Items.Add(new ToolStripSeparator());

            // ── FINANCEIRO ──
            AdicionarCabecalho(menu, "FINANCEIRO");
            AdicionarItem(menu, "💰  Recebimento de Contas", BtnRecebimentoContas_Click);
            menu.Items.Add(new ToolStripSeparator());

            // ── CADASTROS ──
            AdicionarCabecalho(menu, "CADASTROS");
            AdicionarItem(menu, "👤  Cadastro de Clientes", BtnCadastroClientes_Click);
            AdicionarItem(menu, "🏷️  Lista de preços (offline)", BtnListaPreco_Click);
            menu.Items.Add(new ToolStripSeparator());

            // ── SISTEMA ──
            AdicionarCabecalho(menu, "SISTEMA");
            AdicionarItem(menu, "💳  TEF Admin", BtnMenuTef_Click);
            AdicionarItem(menu, "⚙️  Configurações", BtnConfigSistema_Click);
            AdicionarItem(menu, "⚖️  Balança", BtnConfigBalanca_Click);
            AdicionarItem(menu, "📂  Abrir gaveta manualmente", BtnAbrirGavetaManualmente_Click);
            AdicionarItem(menu, "📡  Status SEFAZ", BtnConsultaStatus_Click);
            menu.Items.Add(new ToolStripSeparator());

            // ── SESSÃO ──
            AdicionarCabecalho(menu, "SESSÃO");
            AdicionarItem(menu, "🔄  Trocar Usuário (" + Sessao.UsuarioNome + ")", BtnLogout_Click);

            // The sender is cast to Button, so this handler expects to be wired to a button.
            var btn = (Button)sender;
            // A negative Y equal to the menu's preferred height opens the menu upward, with its
            // bottom edge at the button's top.
            menu.Show(btn, new Point(0, -menu.GetPreferredSize(Size.Empty).Height));
        }

        /// <summary>
        /// Attaches the given handler to the item's Click, so the handlers already used by the
        /// form's buttons are reused here.
        /// </summary>
        private static void AdicionarItem(ContextMenuStrip menu, string texto, EventHandler handler)
        {
            var item = new ToolStripMenuItem(texto)
            {
                ForeColor = Color.White,
                BackColor = Color.FromArgb(44, 62, 80),
                Font = new Font("Segoe UI", 9f),
                Padding = new Padding(8, 4, 8, 4)
            };
            item.Click += handler;
            menu.Items.Add(item);
        }

        /// <summary>
        /// Headers are ToolStripLabel entries, which act as non-clickable section titles. Two
        /// leading spaces indent the text.
        /// </summary>
        private static void AdicionarCabecalho(ContextMenuStrip menu, string texto)
        {
            var label = new ToolStripLabel("  " + texto)
            {
                ForeColor = Color.FromArgb(149, 165, 166),
                BackColor = Color.FromArgb(30, 39, 46),
                Font = new Font("Segoe UI", 7.5f, FontStyle.Bold),
                Padding = new Padding(4, 6, 4, 2)
            };
            menu.Items.Add(label);
        }

        /// <summary>
        /// Releases the component container when disposing, then lets the base class finish
        /// cleanup.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

    }
}
