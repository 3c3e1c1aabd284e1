/*
 * Shows a modal dialog that records one partial payment against a comanda, either as an equal
 * share of the remaining balance or as the sum of chosen items. The constructor builds every
 * control through InitUI, which calls BuildTabDivisao and BuildTabItens. Tab switches, the people
 * counter and item checks all go to RecalcularValor, which computes the amount for the active tab
 * and enables the register button only when that amount is above zero. BtnRegistrar_Click
 * recomputes the amount, fills the public result properties and sets DialogResult to OK. The
 * comanda is only read here, and the list box rows must stay in the same order as its Itens.
 */
using PDV.Core.Domain.Entities;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace PDV.Desktop.Forms.Mesas
{
    /// <summary>
    /// Pagamento parcial de uma comanda: divisão igualitária por pessoas ou seleção de itens.
    /// </summary>
    public class FormPagamentoParcial : FormLayoutPadrao
    {
        /// <summary>
        /// Source of totals and items, read but never changed here; its Restante, TotalPago and
        /// TotalLiquido are read again on each recalculation instead of being cached.
        /// </summary>
        private readonly Comanda _comanda;

        /// <summary>
        /// BtnRegistrar_Click writes these result values. Until a registration succeeds, the string
        /// defaults match the first payment entry and the split tab, and ValorPago stays 0.
        /// </summary>
        public decimal ValorPago { get; private set; }
        public string TipoPagamento { get; private set; } = "01";
        public string TipoPagamentoNome { get; private set; } = "Dinheiro";
        public string Modalidade { get; private set; } = "divisao";
        /// <summary>
        /// Holds comanda item Ids, not list positions, and is left empty for a split payment.
        /// </summary>
        public List<int> ItensCobertos { get; private set; } = new();

        private TabControl _tabs = new TabControl();
        private TabPage    _tabDiv = new TabPage { Text = "Dividir por pessoas" };
        private TabPage    _tabIt  = new TabPage { Text = "Selecionar itens" };

        /// <summary>
        /// Field initializers create these controls before the constructor body runs, so
        /// RecalcularValor can touch any of them while the tabs are still being built.
        /// </summary>
        private NumericUpDown _numPessoas = new NumericUpDown();
        private Label         _lblValorPessoa = new Label();
        private Label         _lblTotalPago   = new Label();
        private Label         _lblRestante    = new Label();
        private CheckedListBox _clbItens = new CheckedListBox();
        private Label         _lblSelTotal = new Label();

        private ComboBox _cbxFormaPag     = new ComboBox();
        private Button   _btnRegistrar    = new Button();
        private Button   _btnCancelar     = new Button();

        public FormPagamentoParcial(Comanda comanda)
        {
            _comanda = comanda;
            InitUI();
        }

        /// <summary>
        /// Lays out the dialog with fixed pixel positions in a fixed-size window that cannot be
        /// resized, so moving one control means adjusting its neighbours by hand.
        /// </summary>
        private void InitUI()
        {
            Text            = "Pagamento Parcial";
            Size            = new Size(520, 500);
            StartPosition   = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox     = false;
            MinimizeBox     = false;
            BackColor       = Color.FromArgb(22, 27, 36);
            ForeColor       = Color.White;

            // Header
            var lblTitulo = new Label
            {
                Text = $"Comanda: {_comanda.Comanda_Numero}  |  {_comanda.MesaNome ?? "Avulsa"}",
                Location = new Point(16, 10), AutoSize = true,
                Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                ForeColor = Color.LightSkyBlue
            };
            Controls.Add(lblTitulo);

            // These values feed only the header line. That text is not refreshed later, unlike the
            // labels that RecalcularValor sets.
            decimal totalPago = _comanda.TotalPago;
            decimal totalCom  = _comanda.TotalLiquido;
            decimal restante  = _comanda.Restante;

            var lblTotais = new Label
            {
                Text = $"Total: R$ {totalCom:N2}   Já pago: R$ {totalPago:N2}   Restante: R$ {restante:N2}",
                Location = new Point(16, 32), AutoSize = true,
                Font = new Font("Segoe UI Mono", 8.5f),
                ForeColor = Color.MediumAquamarine
            };
            Controls.Add(lblTotais);

            // Tabs
            _tabs.Location = new Point(12, 58);
            _tabs.Size     = new Size(480, 300);
            _tabs.BackColor = Color.FromArgb(22, 27, 36);
            Controls.Add(_tabs);

            _tabs.TabPages.Add(_tabDiv);
            _tabs.TabPages.Add(_tabIt);
            // The two tabs derive the amount differently, so recalculating on a tab change keeps
            // the register button's state in step with the tab now shown.
            _tabs.SelectedIndexChanged += (s, e) => RecalcularValor();

            BuildTabDivisao(restante);
            BuildTabItens();

            // Forma de pagamento
            var lblFP = new Label
            {
                Text = "Forma de pagamento desta pessoa:",
                Location = new Point(16, 372), AutoSize = true,
                ForeColor = Color.Silver, Font = new Font("Segoe UI", 9f, FontStyle.Bold)
            };
            Controls.Add(lblFP);

            _cbxFormaPag.Location      = new Point(16, 392);
            _cbxFormaPag.Size          = new Size(200, 28);
            _cbxFormaPag.DropDownStyle = ComboBoxStyle.DropDownList;
            _cbxFormaPag.BackColor     = Color.FromArgb(15, 17, 23);
            _cbxFormaPag.ForeColor     = Color.White;
            _cbxFormaPag.Font          = new Font("Segoe UI", 9f);
            // The order of these entries must match the code table in BtnRegistrar_Click, which is
            // looked up by SelectedIndex.
            _cbxFormaPag.Items.AddRange(new[]
            {
                "💵  Dinheiro", "💳  Crédito", "💳  Débito", "📱  PIX", "📋  Crediário", "🎟  Vale"
            });
            // With the DropDownList style and index 0 preset, the user cannot clear the choice, so
            // SelectedIndex stays a valid position in that table.
            _cbxFormaPag.SelectedIndex = 0;
            Controls.Add(_cbxFormaPag);

            // Botões
            _btnRegistrar.Text      = "✓ Registrar Pagamento";
            _btnRegistrar.Location  = new Point(300, 420);
            _btnRegistrar.Size      = new Size(180, 38);
            _btnRegistrar.BackColor = Color.FromArgb(22, 163, 74);
            _btnRegistrar.ForeColor = Color.White;
            _btnRegistrar.FlatStyle = FlatStyle.Flat;
            _btnRegistrar.Font      = new Font("Segoe UI", 9f, FontStyle.Bold);
            _btnRegistrar.FlatAppearance.BorderSize = 0;
            _btnRegistrar.Click     += BtnRegistrar_Click;
            Controls.Add(_btnRegistrar);

            _btnCancelar.Text      = "Cancelar";
            _btnCancelar.Location  = new Point(170, 420);
            _btnCancelar.Size      = new Size(110, 38);
            _btnCancelar.BackColor = Color.FromArgb(40, 48, 70);
            _btnCancelar.ForeColor = Color.Silver;
            _btnCancelar.FlatStyle = FlatStyle.Flat;
            _btnCancelar.FlatAppearance.BorderSize = 0;
            // Setting DialogResult closes the form when it is shown modally, and cancelling leaves
            // every result property as it was.
            _btnCancelar.Click     += (s, e) => DialogResult = DialogResult.Cancel;
            Controls.Add(_btnCancelar);
        }

        private void BuildTabDivisao(decimal restante)
        {
            _tabDiv.BackColor = Color.FromArgb(22, 27, 36);

            var lblNP = new Label
            {
                Text = "Número de pessoas na divisão:",
                Location = new Point(10, 14), AutoSize = true, ForeColor = Color.Silver
            };
            _tabDiv.Controls.Add(lblNP);

            _numPessoas.Location  = new Point(240, 10);
            _numPessoas.Size      = new Size(70, 26);
            // A minimum of 1 keeps the divisions in RecalcularValor and BtnRegistrar_Click from
            // dividing by zero; the allowed range is 1 to 50 people.
            _numPessoas.Minimum   = 1M;
            _numPessoas.Maximum   = 50;
            _numPessoas.Value     = 2;
            _numPessoas.BackColor = Color.FromArgb(15, 17, 23);
            _numPessoas.ForeColor = Color.White;
            _numPessoas.ValueChanged += (s, e) => RecalcularValor();
            _tabDiv.Controls.Add(_numPessoas);

            var pnlValor = new Panel
            {
                Location = new Point(10, 52), Size = new Size(454, 100),
                BackColor = Color.FromArgb(15, 20, 30)
            };
            _tabDiv.Controls.Add(pnlValor);

            var lblTit = new Label
            {
                Text = "Valor por pessoa:",
                Location = new Point(10, 12), AutoSize = true,
                ForeColor = Color.Gray, Font = new Font("Segoe UI", 9f)
            };
            pnlValor.Controls.Add(lblTit);

            _lblValorPessoa.Location  = new Point(10, 34);
            _lblValorPessoa.Size      = new Size(430, 40);
            _lblValorPessoa.Font      = new Font("Segoe UI Mono", 22f, FontStyle.Bold);
            _lblValorPessoa.ForeColor = Color.MediumAquamarine;
            pnlValor.Controls.Add(_lblValorPessoa);

            _lblTotalPago.Location  = new Point(10, 168);
            _lblTotalPago.AutoSize  = true;
            _lblTotalPago.ForeColor = Color.Green;
            _lblTotalPago.Font      = new Font("Segoe UI Mono", 9f);
            _tabDiv.Controls.Add(_lblTotalPago);

            _lblRestante.Location  = new Point(10, 188);
            _lblRestante.AutoSize  = true;
            _lblRestante.ForeColor = Color.OrangeRed;
            _lblRestante.Font      = new Font("Segoe UI Mono", 9f);
            _tabDiv.Controls.Add(_lblRestante);

            RecalcularValor();
        }

        private void BuildTabItens()
        {
            _tabIt.BackColor = Color.FromArgb(22, 27, 36);

            var lblIt = new Label
            {
                Text = "Selecione os itens que esta pessoa vai pagar:",
                Location = new Point(10, 8), AutoSize = true, ForeColor = Color.Silver
            };
            _tabIt.Controls.Add(lblIt);

            _clbItens.Location  = new Point(10, 28);
            _clbItens.Size      = new Size(454, 200);
            _clbItens.BackColor = Color.FromArgb(15, 17, 23);
            _clbItens.ForeColor = Color.White;
            _clbItens.CheckOnClick = true;
            _clbItens.Font      = new Font("Segoe UI", 9f);
            _clbItens.BorderStyle = BorderStyle.FixedSingle;

            // Rows are added in the same order as _comanda.Itens, so a checked index i is used
            // directly as _comanda.Itens[i]; reordering either side would charge the wrong items.
            foreach (var item in _comanda.Itens)
                _clbItens.Items.Add($"{item.Quantidade:N0}x {item.ProdutoNome}  — R$ {item.SubTotal.ToString("N2", Br)}");

            // ItemCheck fires before the checked state changes, so the recalculation is posted
            // with BeginInvoke and runs after CheckedIndices already includes the new state.
            _clbItens.ItemCheck += (s, e) =>
                BeginInvoke(new Action(RecalcularValor));

            _tabIt.Controls.Add(_clbItens);

            _lblSelTotal.Location  = new Point(10, 240);
            _lblSelTotal.AutoSize  = true;
            _lblSelTotal.Font      = new Font("Segoe UI Mono", 10f, FontStyle.Bold);
            _lblSelTotal.ForeColor = Color.MediumAquamarine;
            _tabIt.Controls.Add(_lblSelTotal);

            RecalcularValor();
        }

        /// <summary>
        /// Computes the amount for whichever tab is selected and updates only that tab's labels;
        /// the other tab's labels keep their last text.
        /// </summary>
        private void RecalcularValor()
        {
            // Stays 0 when nothing qualifies, such as a comanda with nothing remaining or no
            // checked item, and that disables the button below.
            decimal valor = 0;

            if (_tabs.SelectedTab == _tabDiv)
            {
                int nP = (int)_numPessoas.Value;
                // The share is rounded to cents. For example, 100 / 3 = 33.3333… becomes 33,33,
                // and that rounded value is used for the remaining balance.
                valor = Math.Round(_comanda.Restante / nP, 2);
                _lblValorPessoa.Text = "R$ " + valor.ToString("N2", Br);
                decimal tp = _comanda.TotalPago;
                decimal r  = _comanda.Restante;
                _lblTotalPago.Text = $"Total da comanda: R$ {_comanda.TotalLiquido.ToString("N2", Br)}  |  Já pago: R$ {tp.ToString("N2", Br)}";
                // Clamped at zero for display. With R$ 100 remaining and three people, 100 minus
                // 33,33 shows R$ 66,67.
                _lblRestante.Text  = $"Restante após este pagamento: R$ {Math.Max(0, r - valor).ToString("N2", Br)}";
            }
            else
            {
                // Sums the subtotals of the checked rows; checking items of R$ 12,50 and R$ 7,00
                // gives 19,50.
                valor = _clbItens.CheckedIndices
                    .Cast<int>()
                    .ToList()
                    .Sum(i => _comanda.Itens[i].SubTotal);
                _lblSelTotal.Text = "Total selecionado: R$ " + valor.ToString("N2", Br);
            }

            if (_btnRegistrar != null)
                _btnRegistrar.Enabled = valor > 0;
        }

        /// <summary>
        /// Recomputes the amount from the comanda and the checked rows instead of relying on the
        /// label text, then fills the result properties.
        /// </summary>
        private void BtnRegistrar_Click(object sender, EventArgs e)
        {
            var mapa = new[]
            {
                ("01", "Dinheiro"), ("03", "Crédito"), ("04", "Débito"),
                ("17", "PIX"),      ("06", "Crediário"), ("15", "Vale")
            };
            // For example, index 3, the PIX entry, yields code 17 and name PIX. These two
            // properties are set before validation, so they change even when the method returns
            // early below.
            int idx = _cbxFormaPag.SelectedIndex;
            TipoPagamento     = mapa[idx].Item1;
            TipoPagamentoNome = mapa[idx].Item2;

            if (_tabs.SelectedTab == _tabDiv)
            {
                int nP   = (int)_numPessoas.Value;
                // The amount is recomputed from the comanda rather than taken from the label, and
                // rounded to cents. With three people splitting R$ 100, a payment is 33,33.
                ValorPago     = Math.Round(_comanda.Restante / nP, 2);
                Modalidade    = "divisao";
                ItensCobertos = new List<int>();
            }
            else
            {
                // Returning without setting DialogResult keeps the dialog open so the selection
                // can be corrected.
                var indices = _clbItens.CheckedIndices.Cast<int>().ToList();
                if (!indices.Any())
                {
                    MessageBox.Show("Selecione ao menos um item.", "Aviso",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // The Ids and the amount come from the same checked indices, so ItensCobertos and
                // ValorPago describe the same items.
                ItensCobertos = indices.Select(i => _comanda.Itens[i].Id).ToList();
                ValorPago     = indices.Sum(i => _comanda.Itens[i].SubTotal);
                Modalidade    = "itens";
            }

            // Catches a split of a zero or negative remaining balance, and checked items whose
            // subtotals sum to zero or less.
            if (ValorPago <= 0) {
                MessageBox.Show("Valor inválido.", "Aviso",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // This is the only place that reports OK, so the result properties are complete only
            // when the dialog returns that value.
            DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Fixed pt-BR culture for the amounts in RecalcularValor and the item rows, giving N2
        /// output such as 1.234,56 whatever the machine's regional settings are.
        /// </summary>
        private static readonly System.Globalization.CultureInfo Br =
            new System.Globalization.CultureInfo("pt-BR");
    }
}
