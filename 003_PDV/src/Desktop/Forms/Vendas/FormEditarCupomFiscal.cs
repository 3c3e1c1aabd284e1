/*
 * Loads a saved coupon with its items and payments by id, shows them in two editable grids, writes
 * each committed edit back into the loaded entities and saves them through DatabaseHelper. Each
 * grid row keeps its CupomItem or CupomPagamento in Tag. So the grid edits, the live footer totals
 * and the save all work on the same objects held in _cupom. The constructor builds the layout
 * before loading, because loading fills grids that must already exist. Numbers are shown and
 * parsed in pt-BR format, with a second parse attempt using swapped separators.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using PDV.Core.Domain.Entities;
using PDV.Core.Infrastructure.Data;
using PDV.Core.Infrastructure.External.Fiscal;

namespace PDV.Desktop.Forms.Vendas
{
    /// <summary>
    /// Editor local de cupom salvo: itens (qtd, vlr unit) e formas de pagamento
    /// (valor pago, troco). Após salvar, use [F5] na NFC-e selecionada no histórico.
    /// </summary>
    public class FormEditarCupomFiscal : FormLayoutPadrao
    {
        /// <summary>
        /// Shared culture for every N2, N3 and C format and for the first parse attempt. Values
        /// show as 1.234,50 whatever the machine's regional settings are.
        /// </summary>
        private static readonly System.Globalization.CultureInfo PtBR =
            new("pt-BR");

        private readonly DatabaseHelper _dbHelper;
        private readonly int _cupomId;
        /// <summary>
        /// Null until CarregarCupom finds the coupon; every handler checks it before touching items
        /// or payments.
        /// </summary>
        private Cupom? _cupom;

        private DataGridView _dgvItens = null!;
        private DataGridView _dgvPagamentos = null!;
        private Label _lblTotalItens = null!;
        private Label _lblTotalPagamentos = null!;
        private Button _btnSalvar = null!;

        public FormEditarCupomFiscal(
            DatabaseHelper dbHelper,
            FiscalManager fiscalManager,
            int cupomId)
        {
            _dbHelper = dbHelper;
            _cupomId = cupomId;
            _cupom = null;
            // Layout comes first because CarregarCupom adds columns and rows to grids created
            // there.
            InitializeLayout();
            CarregarCupom();
        }

        private void InitializeLayout()
        {
            Text = $"Editar cupom — Nº {_cupomId}";
            Size = new Size(700, 520);
            MinimumSize = new Size(600, 450);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;

            var panelTopo = new Panel
            {
                Dock = DockStyle.Top,
                Height = 50,
                Padding = new Padding(10, 8, 10, 8),
                BackColor = Color.FromArgb(52, 73, 94)
            };
            panelTopo.Controls.Add(new Label
            {
                Text = "Edição local do cupom (itens e pagamentos)",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                AutoSize = true,
                Location = new Point(10, 12)
            });

            var layoutPrincipal = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                BackColor = Color.White
            };
            // Items get 62% and payments 38% of the height left between the top and bottom panels.
            layoutPrincipal.RowStyles.Add(new RowStyle(SizeType.Percent, 62));
            layoutPrincipal.RowStyles.Add(new RowStyle(SizeType.Percent, 38));

            _dgvItens = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                ReadOnly = false,
                SelectionMode = DataGridViewSelectionMode.CellSelect,
                MultiSelect = false,
                BackgroundColor = Color.White,
                RowHeadersVisible = false,
                ColumnHeadersHeight = 26
            };
            // When a cell edit is committed, this recomputes the row subtotal and the footer
            // totals.
            _dgvItens.CellEndEdit += DgvItens_CellEndEdit;

            _dgvPagamentos = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                ReadOnly = false,
                SelectionMode = DataGridViewSelectionMode.CellSelect,
                MultiSelect = false,
                BackgroundColor = Color.White,
                RowHeadersVisible = false,
                ColumnHeadersHeight = 26
            };
            _dgvPagamentos.CellEndEdit += DgvPagamentos_CellEndEdit;

            var gbItens = new GroupBox { Text = "Itens", Dock = DockStyle.Fill, Padding = new Padding(8) };
            gbItens.Controls.Add(_dgvItens);
            var gbPag = new GroupBox
            {
                Text = "Formas de pagamento",
                Dock = DockStyle.Fill,
                Padding = new Padding(8)
            };
            gbPag.Controls.Add(_dgvPagamentos);

            layoutPrincipal.Controls.Add(gbItens, 0, 0);
            layoutPrincipal.Controls.Add(gbPag, 0, 1);

            var panelRodape = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 80,
                Padding = new Padding(10, 8, 10, 8),
                BackColor = Color.FromArgb(236, 240, 241)
            };
            _lblTotalItens = new Label
            {
                AutoSize = true,
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                Location = new Point(10, 10),
                Text = "Total itens: R$ 0,00"
            };
            _lblTotalPagamentos = new Label
            {
                AutoSize = true,
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                Location = new Point(260, 10),
                Text = "Total pagamentos: R$ 0,00"
            };
            _btnSalvar = new Button
            {
                Text = "💾 Salvar alterações",
                Size = new Size(160, 32),
                Location = new Point(10, 38),
                UseVisualStyleBackColor = true
            };
            _btnSalvar.Click += BtnSalvar_Click;
            var btnFechar = new Button
            {
                Text = "Fechar",
                Size = new Size(90, 32),
                Location = new Point(180, 38),
                UseVisualStyleBackColor = true
            };
            btnFechar.Click += (_, _) => Close();

            panelRodape.Controls.Add(_lblTotalItens);
            panelRodape.Controls.Add(_lblTotalPagamentos);
            panelRodape.Controls.Add(_btnSalvar);
            panelRodape.Controls.Add(btnFechar);

            // The Fill layout is added before the docked panels, so it takes only the space left
            // between the top bar and the footer.
            Controls.Add(layoutPrincipal);
            Controls.Add(panelRodape);
            Controls.Add(panelTopo);
        }

        private void CarregarCupom()
        {
            try
            {
                // Fetches the coupon together with its items and payments; a null result means no
                // coupon has this id.
                _cupom = _dbHelper.BuscarCupomCompleto(_cupomId);
                if (_cupom == null)
                {
                    MessageBox.Show(
                        "Cupom não encontrado.",
                        "Editar cupom", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    // With no coupon the editor closes, and the grids never get columns.
                    Close();
                    return;
                }

                // Columns are built before rows are added, since Rows.Add assigns its values to
                // columns by position.
                ConfigurarColunas();
                ConfigurarColunasPagamentos();
                PreencherGrid();
                PreencherGridPagamentos();
                AtualizarLabelsTotais();
            }
            catch (Exception ex)
            {
                // A failure while loading leaves the form open with whatever was filled before the
                // error.
                MessageBox.Show(
                    "Erro ao carregar cupom: " + ex.Message, "Erro",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Only Qtd and Vl. Unit. are meant for input. Id and Produto are read-only, and Subtotal
        /// is overwritten from the entity after each item edit.
        /// </summary>
        private void ConfigurarColunas()
        {
            _dgvItens.Columns.Clear();
            _dgvItens.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "colId",
                HeaderText = "Id",
                Width = 45,
                ReadOnly = true
            });
            _dgvItens.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "colProduto",
                HeaderText = "Produto",
                Width = 220,
                ReadOnly = true
            });
            _dgvItens.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "colQtd",
                HeaderText = "Qtd",
                Width = 70
            });
            _dgvItens.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "colVlUnit",
                HeaderText = "Vl. Unit.",
                Width = 90
            });
            _dgvItens.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "colSubtotal",
                HeaderText = "Subtotal",
                Width = 90
            });
        }

        /// <summary>
        /// Valor Pago and Troco are editable; Líquido is derived from them and read-only.
        /// </summary>
        private void ConfigurarColunasPagamentos()
        {
            _dgvPagamentos.Columns.Clear();
            _dgvPagamentos.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "colPagId",
                HeaderText = "Id",
                Width = 45,
                ReadOnly = true
            });
            _dgvPagamentos.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "colTipo",
                HeaderText = "Tipo",
                Width = 90,
                ReadOnly = true
            });
            _dgvPagamentos.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "colValorPago",
                HeaderText = "Valor Pago",
                Width = 105
            });
            _dgvPagamentos.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "colTroco",
                HeaderText = "Troco",
                Width = 90
            });
            _dgvPagamentos.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "colValorLiquido",
                HeaderText = "Líquido",
                Width = 90,
                ReadOnly = true
            });
        }

        private void PreencherGrid()
        {
            _dgvItens.Rows.Clear();
            if (_cupom?.Itens == null)
                return;

            foreach (var it in _cupom.Itens)
            {
                // Values go in column order: id, then the name (or #ProdutoId when the item has no
                // name), then quantity with three decimals, then unit price and subtotal with two.
                int idx = _dgvItens.Rows.Add(
                    it.Id.ToString(),
                    it.Nome ?? $"#{it.ProdutoId}",
                    it.Quantidade.ToString("N3", PtBR),
                    it.ValorUnitario.ToString("N2", PtBR),
                    it.Subtotal.ToString("N2", PtBR));
                // The entity kept in Tag is the object the edit handler and the save loop change,
                // which keeps the grid and _cupom in step.
                _dgvItens.Rows[idx].Tag = it;
            }
        }

        private void PreencherGridPagamentos()
        {
            _dgvPagamentos.Rows.Clear();
            if (_cupom?.Pagamentos == null)
                return;

            foreach (var p in _cupom.Pagamentos)
            {
                // Net is paid minus change. For example, 50,00 paid with 7,30 change shows 42,70.
                decimal liquido = Math.Round(p.ValorPago - p.Troco, 2);
                int idx = _dgvPagamentos.Rows.Add(
                    p.Id.ToString(),
                    p.TipoPagamentoId,
                    p.ValorPago.ToString("N2", PtBR),
                    p.Troco.ToString("N2", PtBR),
                    liquido.ToString("N2", PtBR));
                _dgvPagamentos.Rows[idx].Tag = p;
            }
        }

        private void DgvItens_CellEndEdit(object? sender, DataGridViewCellEventArgs e)
        {
            // Rows map one to one onto items, so a row index outside the item list is ignored.
            if (_cupom?.Itens == null || e.RowIndex < 0 || e.RowIndex >= _cupom.Itens.Count)
                return;

            var row = _dgvItens.Rows[e.RowIndex];
            if (row.Tag is not CupomItem it)
                return;

            // Both editable cells are re-read on any edit. A cell that fails to parse leaves the
            // entity value unchanged while the grid keeps the typed text.
            if (row.Cells["colQtd"].Value != null && TryParseBrDecimal(row.Cells["colQtd"].Value, out var qtd))
            {
                it.Quantidade = qtd;
                // The entity recomputes its own subtotal; showing it here and then refreshing the
                // footer keeps both in step.
                it.RecalcularSubtotal();
                row.Cells["colSubtotal"].Value = it.Subtotal.ToString("N2", PtBR);
            }

            if (row.Cells["colVlUnit"].Value != null &&
                TryParseBrDecimal(row.Cells["colVlUnit"].Value, out var vu))
            {
                it.ValorUnitario = vu;
                it.RecalcularSubtotal();
                row.Cells["colSubtotal"].Value = it.Subtotal.ToString("N2", PtBR);
            }

            AtualizarLabelsTotais();
        }

        private void DgvPagamentos_CellEndEdit(object? sender, DataGridViewCellEventArgs e)
        {
            if (_cupom?.Pagamentos == null || e.RowIndex < 0 || e.RowIndex >= _cupom.Pagamentos.Count)
                return;

            var row = _dgvPagamentos.Rows[e.RowIndex];
            if (row.Tag is not CupomPagamento p)
                return;

            // Parsed values replace the entity's. Text that fails to parse keeps the old value,
            // and the cell is rewritten from the entity below.
            if (row.Cells["colValorPago"].Value != null &&
                TryParseBrDecimal(row.Cells["colValorPago"].Value, out var vp))
                p.ValorPago = vp;

            if (row.Cells["colTroco"].Value != null &&
                TryParseBrDecimal(row.Cells["colTroco"].Value, out var tr))
                p.Troco = tr;

            // Negative inputs are clamped to zero, so a change of -5 becomes 0,00.
            if (p.Troco < 0) p.Troco = 0;
            if (p.ValorPago < 0) p.ValorPago = 0;

            // The displayed net is also floored at zero: 10,00 paid with 15,00 change shows 0,00
            // rather than -5,00.
            decimal liquido = Math.Round(p.ValorPago - p.Troco, 2);
            if (liquido < 0) liquido = 0;

            // Writing back turns the cells into N2 text and replaces any text that failed to parse
            // with the entity value.
            row.Cells["colValorPago"].Value = p.ValorPago.ToString("N2", PtBR);
            row.Cells["colTroco"].Value = p.Troco.ToString("N2", PtBR);
            row.Cells["colValorLiquido"].Value = liquido.ToString("N2", PtBR);

            AtualizarLabelsTotais();
        }

        /// <summary>
        /// Totals come from the entities, not the grid text. They add every item subtotal and the
        /// net of each payment.
        /// </summary>
        private void AtualizarLabelsTotais()
        {
            decimal tot = 0;
            if (_cupom?.Itens != null)
            {
                foreach (var i in _cupom.Itens)
                    tot += i.Subtotal;
            }

            decimal totPag = 0;
            if (_cupom?.Pagamentos != null)
            {
                foreach (var p in _cupom.Pagamentos)
                {
                    decimal liquido = Math.Round(p.ValorPago - p.Troco, 2);
                    // Only positive nets are added, matching the zero floor shown in the Líquido
                    // column.
                    if (liquido > 0)
                        totPag += liquido;
                }
            }

            _lblTotalItens.Text = "Total itens: " + tot.ToString("C", PtBR);
            _lblTotalPagamentos.Text = "Total pagamentos: " + totPag.ToString("C", PtBR);
        }

        /// <summary>
        /// Before writing, every grid row is applied to its entity again, so the saved objects
        /// match the grid wherever the text parses.
        /// </summary>
        private void BtnSalvar_Click(object? sender, EventArgs e)
        {
            if (_cupom?.Itens == null)
                return;

            try
            {
                for (int i = 0; i < _dgvItens.Rows.Count && i < _cupom.Itens.Count; i++)
                {
                    var row = _dgvItens.Rows[i];
                    if (row.Tag is not CupomItem it)
                        continue;

                    if (row.Cells["colQtd"].Value != null &&
                        TryParseBrDecimal(row.Cells["colQtd"].Value, out var q))
                        it.Quantidade = q;
                    if (row.Cells["colVlUnit"].Value != null &&
                        TryParseBrDecimal(row.Cells["colVlUnit"].Value, out var vu))
                        it.ValorUnitario = vu;

                    it.RecalcularSubtotal();
                }

                for (int i = 0; i < _dgvPagamentos.Rows.Count && i < _cupom.Pagamentos.Count; i++)
                {
                    var row = _dgvPagamentos.Rows[i];
                    if (row.Tag is not CupomPagamento p)
                        continue;

                    if (row.Cells["colValorPago"].Value != null &&
                        TryParseBrDecimal(row.Cells["colValorPago"].Value, out var vp))
                        p.ValorPago = vp;

                    if (row.Cells["colTroco"].Value != null &&
                        TryParseBrDecimal(row.Cells["colTroco"].Value, out var tr))
                        p.Troco = tr;

                    // Negatives are clamped, and ValorTotal is set to the zero-floored net. For
                    // example, 100,00 paid with 20,00 change stores 80,00.
                    if (p.ValorPago < 0) p.ValorPago = 0;
                    if (p.Troco < 0) p.Troco = 0;

                    p.ValorTotal = Math.Max(0, Math.Round(p.ValorPago - p.Troco, 2));
                }

                // Items are written first and then payments, as two separate calls keyed by the
                // coupon id.
                _dbHelper.AtualizarCupomItens(_cupomId, _cupom.Itens);
                _dbHelper.AtualizarCupomPagamentos(_cupomId, _cupom.Pagamentos);

                MessageBox.Show(
                    "Alterações salvas. Volte ao histórico e use [F5] na NFC-e selecionada para transmitir sem gerar nova numeração.",
                    "Salvar", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Footer totals are recomputed from the entities as they were just saved.
                AtualizarLabelsTotais();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Erro ao salvar: " + ex.Message, "Erro",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Tries pt-BR first, so 1.234,5 parses as 1234.5. If that fails, it strips dots, turns
        /// commas into dots and parses with the invariant culture. Null, empty or blank input
        /// returns false with result 0.
        /// </summary>
        private static bool TryParseBrDecimal(object? value, out decimal result)
        {
            result = 0;
            if (value == null)
                return false;
            var s = value.ToString()?.Trim() ?? string.Empty;
            if (s.Length == 0)
                return false;
            if (decimal.TryParse(
                    s,
                    System.Globalization.NumberStyles.Any,
                    PtBR,
                    out result))
                return true;
            return decimal.TryParse(
                s.Replace(".", "").Replace(",", "."),
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture,
                out result);
        }
    }
}
