/*
 * Modal dialog for merging other occupied tables' comandas into the active one. The constructor
 * builds the controls, and each check change or fee edit recalculates a preview grid plus fee and
 * grand-total labels from the active comanda and the checked ones. Confirming publishes the chosen
 * comanda Ids and the fee percentage through public properties and sets DialogResult to OK, which
 * the caller reads. The checklist rows, the preview loop and the confirm loop are all tied
 * together by one shared filter and its ordering.
 */
using PDV.Core.Domain.Entities;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using PDV.Desktop.Forms.Produtos;

namespace PDV.Desktop.Forms.Mesas
{
    public class FormJuntarMesas : FormLayoutPadrao
    {
        /// <summary>
        /// The active comanda is always the first preview row and the first Id returned, and it is
        /// excluded from the checklist.
        /// </summary>
        private readonly Comanda _comandaAtiva;
        private readonly List<Comanda> _todasComandas;
        /// <summary>
        /// pt-BR culture so "C" formatting yields a Brazilian currency string and "N2" uses a comma
        /// decimal separator.
        /// </summary>
        private static readonly CultureInfo Br = new CultureInfo("pt-BR");

        private CheckedListBox _clbComandas    = new CheckedListBox();
        private DataGridView   _dgvPreview     = new DataGridView();
        private Label         _lblTotalGeral  = new Label();
        private NumericUpDown  _numTaxa       = new NumericUpDown();
        private Label         _lblTaxaValor   = new Label();
        private Button        _btnJuntar      = new Button();
        private Button        _btnCancelar    = new Button();

        /// <summary>
        /// Filled only on confirm. Index 0 is the active comanda's Id, followed by the checked
        /// comandas in list order.
        /// </summary>
        public List<int> ComandaIdsSelecionadas { get; private set; } = new List<int>();
        /// <summary>
        /// Holds the percentage as typed, for example 10 for ten percent, not a fraction such as
        /// 0.1.
        /// </summary>
        public decimal   PercentualTaxa         { get; private set; }

        public FormJuntarMesas(Comanda comandaAtiva, List<Comanda> todasComandas)
        {
            _comandaAtiva  = comandaAtiva;
            _todasComandas = todasComandas;
            InitUI();
        }

        private void InitUI()
        {
            Text            = "Juntar Mesas";
            Size            = new Size(620, 500);
            StartPosition   = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox     = false;
            MinimizeBox     = false;
            BackColor       = Color.FromArgb(22, 27, 36);
            ForeColor       = Color.White;

            // Header
            var lblHeader = new Label
            {
                Text     = "Mesa principal: " + (_comandaAtiva.MesaNome ?? "Avulsa") + "  |  Comanda " + _comandaAtiva.Comanda_Numero,
                Location = new Point(16, 12),
                AutoSize = true,
                Font     = new Font("Segoe UI", 10F, FontStyle.Bold),
                ForeColor = Color.LightSkyBlue
            };
            Controls.Add(lblHeader);

            var lblInfo = new Label
            {
                Text      = "Os itens de todas as mesas selecionadas serão consolidados em uma única comanda conjunta,\n" +
                            "mantendo subtotais separados por mesa.",
                Location  = new Point(16, 34),
                AutoSize  = true,
                Font      = new Font("Segoe UI", 8.5f),
                ForeColor = Color.Gray
            };
            Controls.Add(lblInfo);

            // Coluna esquerda — lista de comandas para selecionar
            var lblLista = new Label { Text = "Selecione as mesas a juntar:", Location = new Point(16, 72), AutoSize = true, ForeColor = Color.Silver, Font = new Font("Segoe UI", 9F, FontStyle.Bold) };
            Controls.Add(lblLista);

            _clbComandas.Location    = new Point(16, 92);
            _clbComandas.Size        = new Size(220, 200);
            _clbComandas.BackColor   = Color.FromArgb(15, 17, 23);
            _clbComandas.ForeColor   = Color.White;
            _clbComandas.CheckOnClick = true;
            _clbComandas.Font        = new Font("Segoe UI", 9F);
            _clbComandas.BorderStyle = BorderStyle.FixedSingle;
            // ItemCheck fires before the check state changes, so GetItemChecked would still return
            // the old value. Deferring with BeginInvoke lets the preview see the new state.
            _clbComandas.ItemCheck  += (s, e) => BeginInvoke(new Action(AtualizarPreview));
            // Other comandas still in service (EmAtendimento == 1). The same filter is repeated in
            // AtualizarPreview and BtnJuntar_Click, and the three must stay identical and in the
            // same order so that checklist index i maps to outras[i].
            var outrasComandas = _todasComandas.Where(c => c.Id != _comandaAtiva.Id && c.EmAtendimento == 1).ToList();
            foreach (var c in outrasComandas)
                _clbComandas.Items.Add(c, false);
            _clbComandas.DisplayMember = "";
            // Each Comanda item is replaced by a display string such as "Mesa 3 — R$ 45,90". After
            // this, only an item's position links it back to its comanda.
            for (int i = 0; i < _clbComandas.Items.Count; i++)
            {
                var c = (Comanda)_clbComandas.Items[i];
                _clbComandas.Items[i] = (c.MesaNome ?? "Avulsa") + " — R$ " + c.TotalLiquido.ToString("N2", Br);
            }
            // The placeholder row has no matching comanda. Because outras is empty, the loops
            // bounded by outras.Count never read it, so checking it changes nothing.
            if (_clbComandas.Items.Count == 0)
            {
                _clbComandas.Items.Add("Nenhuma outra mesa ocupada");
            }
            Controls.Add(_clbComandas);

            // Coluna direita — resumo dinâmico
            var lblResumo = new Label { Text = "Prévia da comanda conjunta:", Location = new Point(252, 72), AutoSize = true, ForeColor = Color.Silver, Font = new Font("Segoe UI", 9F, FontStyle.Bold) };
            Controls.Add(lblResumo);

            _dgvPreview.Location        = new Point(252, 92);
            _dgvPreview.Size            = new Size(342, 200);
            _dgvPreview.ReadOnly        = true;
            _dgvPreview.BackgroundColor = Color.FromArgb(15, 17, 23);
            _dgvPreview.GridColor       = Color.FromArgb(42, 51, 71);
            _dgvPreview.BorderStyle     = BorderStyle.FixedSingle;
            _dgvPreview.DefaultCellStyle.BackColor = Color.FromArgb(15, 17, 23);
            _dgvPreview.DefaultCellStyle.ForeColor = Color.White;
            _dgvPreview.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(30, 37, 55);
            _dgvPreview.ColumnHeadersDefaultCellStyle.ForeColor = Color.LightSkyBlue;
            _dgvPreview.RowHeadersVisible = false;
            _dgvPreview.AllowUserToAddRows = false;
            _dgvPreview.SelectionMode    = DataGridViewSelectionMode.FullRowSelect;
            _dgvPreview.Columns.Add("Mesa",      "Mesa");
            _dgvPreview.Columns.Add("Itens",     "Itens");
            _dgvPreview.Columns.Add("Total",     "Total");
            _dgvPreview.Columns["Total"]!.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            Controls.Add(_dgvPreview);

            var lblTaxa = new Label { Text = "Taxa de serviço (%):", Location = new Point(16, 308), AutoSize = true, ForeColor = Color.Silver };
            Controls.Add(lblTaxa);
            _numTaxa.Location  = new Point(160, 304);
            _numTaxa.Size      = new Size(70, 26);
            // The fee is limited to 0–30% with one decimal place, which bounds the surcharge to at
            // most 30% of the subtotal sum.
            _numTaxa.Minimum   = 0; _numTaxa.Maximum = 30; _numTaxa.DecimalPlaces = 1;
            _numTaxa.BackColor = Color.FromArgb(15, 17, 23);
            _numTaxa.ForeColor = Color.White;
            _numTaxa.ValueChanged += (s, e) => AtualizarPreview();
            Controls.Add(_numTaxa);
            _lblTaxaValor.Location = new Point(240, 308);
            _lblTaxaValor.Size     = new Size(200, 20);
            _lblTaxaValor.ForeColor = Color.Goldenrod;
            _lblTaxaValor.Font     = new Font("Segoe UI Mono", 9F);
            Controls.Add(_lblTaxaValor);

            _lblTotalGeral.Location  = new Point(16, 344);
            _lblTotalGeral.Size      = new Size(580, 28);
            _lblTotalGeral.Font      = new Font("Segoe UI", 12F, FontStyle.Bold);
            _lblTotalGeral.ForeColor = Color.MediumAquamarine;
            Controls.Add(_lblTotalGeral);

            _btnJuntar.Text      = "⊕ Juntar Mesas";
            _btnJuntar.Location  = new Point(390, 408);
            _btnJuntar.Size      = new Size(150, 38);
            _btnJuntar.BackColor = Color.FromArgb(37, 99, 235);
            _btnJuntar.ForeColor = Color.White;
            _btnJuntar.FlatStyle = FlatStyle.Flat;
            _btnJuntar.Font      = new Font("Segoe UI", 9F, FontStyle.Bold);
            _btnJuntar.FlatAppearance.BorderSize = 0;
            _btnJuntar.Click    += BtnJuntar_Click;
            Controls.Add(_btnJuntar);

            _btnCancelar.Text      = "Cancelar";
            _btnCancelar.Location  = new Point(250, 408);
            _btnCancelar.Size      = new Size(120, 38);
            _btnCancelar.BackColor = Color.FromArgb(40, 48, 70);
            _btnCancelar.ForeColor = Color.Silver;
            _btnCancelar.FlatStyle = FlatStyle.Flat;
            _btnCancelar.FlatAppearance.BorderSize = 0;
            _btnCancelar.Click    += (s, e) => { DialogResult = DialogResult.Cancel; };
            Controls.Add(_btnCancelar);

            // Initial call so the active comanda's row and the labels are filled before the dialog
            // is first shown.
            AtualizarPreview();
        }

        /// <summary>
        /// Rebuilds the preview from scratch on every call, so repeated checks or fee edits never
        /// accumulate stale rows.
        /// </summary>
        private void AtualizarPreview()
        {
            _dgvPreview.Rows.Clear();
            _dgvPreview.Rows.Add(_comandaAtiva.MesaNome ?? "Avulsa", _comandaAtiva.Itens.Count, _comandaAtiva.TotalLiquido.ToString("C", Br));

            // Starts from the active comanda's net total and adds each checked comandas'
            // TotalLiquido in the loop below.
            decimal somaSubtotais = _comandaAtiva.TotalLiquido;
            var outras = _todasComandas.Where(c => c.Id != _comandaAtiva.Id && c.EmAtendimento == 1).ToList();
            // The bound on both counts keeps the placeholder item, or any list longer than outras,
            // from indexing past the filtered list.
            for (int i = 0; i < _clbComandas.Items.Count && i < outras.Count; i++)
            {
                if (!_clbComandas.GetItemChecked(i)) continue;
                var c = outras[i];
                _dgvPreview.Rows.Add(c.MesaNome ?? "Avulsa", c.Itens.Count, c.TotalLiquido.ToString("C", Br));
                somaSubtotais += c.TotalLiquido;
            }

            // Worked example: active total 100.00 plus one checked table at 50.00 gives a subtotal
            // sum of 150.00. A 10% fee then adds 15.00, for a total of 165.00.
            decimal valorTaxa = somaSubtotais * (_numTaxa.Value / 100m);
            decimal totalGeral = somaSubtotais + valorTaxa;
            _lblTaxaValor.Text    = "= R$ " + valorTaxa.ToString("N2", Br);
            // The subtotal in parentheses is appended only when a fee is set, since with 0% it
            // would equal the total.
            _lblTotalGeral.Text   = "Total conjunta: R$ " + totalGeral.ToString("N2", Br)
                                   + (_numTaxa.Value > 0 ? "  (subtotal R$ " + somaSubtotais.ToString("N2", Br) + ")" : "");
        }

        private void BtnJuntar_Click(object? sender, EventArgs e)
        {
            // Recomputed with the same filter as the checklist, so outras[i] is the comanda behind
            // checked row i.
            var outras = _todasComandas.Where(c => c.Id != _comandaAtiva.Id && c.EmAtendimento == 1).ToList();
            // The active Id is seeded first, so a count of 1 afterwards means no additional table
            // was checked.
            var selecionados = new List<int> { _comandaAtiva.Id };
            for (int i = 0; i < _clbComandas.Items.Count && i < outras.Count; i++)
            {
                if (_clbComandas.GetItemChecked(i))
                    selecionados.Add(outras[i].Id);
            }

            // Merging needs at least one additional comanda. The dialog stays open with a warning,
            // and neither property is changed.
            if (selecionados.Count < 2)
            {
                MessageBox.Show("Selecione ao menos uma mesa adicional para juntar.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Both properties are assigned before DialogResult, so they are already set when the
            // modal dialog closes and returns OK.
            ComandaIdsSelecionadas = selecionados;
            PercentualTaxa         = _numTaxa.Value;
            DialogResult           = DialogResult.OK;
        }
    }
}
