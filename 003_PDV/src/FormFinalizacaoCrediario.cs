/*
 * Finishes a sale on store credit in a modal dialog. It loads customers from the local database
 * into a combo, splits the sale total into 1–12 installments at a chosen day interval, and posts
 * the sale to the API. Changing the installment count, first due date or periodicity recomputes
 * _parcelasCalculadas and redraws the grid. Confirm validates the input and builds the request
 * from that list and the sale items. On success it copies the customer name and installments into
 * public properties for the caller's receipt and returns DialogResult.OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Forms;
using PDV.Core.Application.DTOs.Vendas;
using PDV.Core.Domain.Entities;
using PDV.Core.Infrastructure.Data;
using PDV.Core.Shared.Constants;

namespace PDV
{
    public class FormFinalizacaoCrediario : PDV.Desktop.FormLayoutPadrao
    {
        private readonly decimal _totalVenda;
        private readonly List<ItemVenda> _itensVenda;
        private readonly int _usuarioId;
        private readonly DatabaseHelper _dbHelper;
        /// <summary>
        /// Interval in days between consecutive due dates; a fixed day count, not a calendar month.
        /// </summary>
        private const int PERIODICIDADE_MENSAL = 30;
        private const int PERIODICIDADE_QUINZENAL = 15;
        private const int PERIODICIDADE_SEMANAL = 7;
        /// <summary>
        /// Set only after a successful post, so the caller should read it only when the dialog
        /// returned OK.
        /// </summary>
        public string ClienteNomeSelecionado { get; private set; } = "";
        /// <summary>
        /// Filled only on success, with a separate list copied from the schedule that was actually
        /// sent.
        /// </summary>
        public List<(DateTime Vencimento, decimal Valor)> ParcelasParaCupom { get; private set; } = new();

        private List<Cliente> _clientes = new();
        /// <summary>
        /// Current installment schedule; rebuilt by CalcularParcelas and read by the grid, the
        /// confirm validation and MontarRequest.
        /// </summary>
        private List<(DateTime Vencimento, decimal Valor)> _parcelasCalculadas = new();

        private System.ComponentModel.IContainer components;
        private Label lblTotalVenda;
        private Label lblValorTotal;
        private GroupBox grpCliente;
        private ComboBox cmbCliente;
        private Label lblCliente;
        private GroupBox grpParcelas;
        private NumericUpDown nudParcelas;
        private Label lblParcelas;
        private DateTimePicker dtpPrimeiroVencimento;
        private Label lblPrimeiroVencimento;
        private ComboBox cmbPeriodicidade;
        private Label lblPeriodicidade;
        private Button btnCalcular;
        private DataGridView dgvParcelas;
        private DataGridViewTextBoxColumn ColNumero;
        private DataGridViewTextBoxColumn ColVencimento;
        private DataGridViewTextBoxColumn ColValor;
        private Button btnConfirmar;
        private Button btnCancelar;
        private TextBox txtObservacao;
        private Label lblObservacao;

        /// <summary>
        /// Passes a null helper, so the other constructor builds a DatabaseHelper on the path from
        /// ApplicationConstants.
        /// </summary>
        public FormFinalizacaoCrediario(
            decimal totalVenda,
            List<ItemVenda> itensVenda,
            int usuarioId)
            : this(null, totalVenda, itensVenda, usuarioId)
        {
        }

        public FormFinalizacaoCrediario(
            DatabaseHelper? dbHelper,
            decimal totalVenda,
            List<ItemVenda> itensVenda,
            int usuarioId)
        {
            _dbHelper = dbHelper ?? new DatabaseHelper(ApplicationConstants.GetCaminhoBanco());
            InitializeComponent();

            _totalVenda = totalVenda;
            _itensVenda = itensVenda ?? new List<ItemVenda>();
            // A non-positive id falls back to the logged-in session user.
            _usuarioId = usuarioId > 0 ? usuarioId : Sessao.UsuarioID;

            lblValorTotal.Text = totalVenda.ToString("C", new CultureInfo("pt-BR"));
            // Blocks picking a first due date earlier than today.
            dtpPrimeiroVencimento.MinDate = DateTime.Today;

            ConfigurarPeriodicidade();
        }

        private void ConfigurarPeriodicidade()
        {
            cmbPeriodicidade.Items.Clear();
            cmbPeriodicidade.Items.Add(new PeriodicidadeItem("Mensal (30 dias)", PERIODICIDADE_MENSAL));
            cmbPeriodicidade.Items.Add(new PeriodicidadeItem("Quinzenal (15 dias)", PERIODICIDADE_QUINZENAL));
            cmbPeriodicidade.Items.Add(new PeriodicidadeItem("Semanal (7 dias)", PERIODICIDADE_SEMANAL));
            // Setting the index raises SelectedIndexChanged, which is already wired in
            // InitializeComponent, so a schedule is computed here during construction.
            cmbPeriodicidade.SelectedIndex = 0;
        }

        /// <summary>
        /// Customers are loaded first, then the schedule is recomputed once the form is visible.
        /// </summary>
        private async void FormFinalizacaoCrediario_Load(object sender, EventArgs e)
        {
            await CarregarClientesAsync();
            CalcularParcelas();
        }

        /// <summary>
        /// Contains no await, so it runs to completion synchronously on the UI thread despite its
        /// async signature.
        /// </summary>
        private async Task CarregarClientesAsync()
        {
            try
            {
                this.Cursor = Cursors.WaitCursor;

                _clientes = _dbHelper.ObterClientes() ?? new List<Cliente>();

                cmbCliente.Items.Clear();
                // Placeholder entry with Id 0 always comes first; MontarRequest turns Id 0 into a
                // null ClienteId.
                cmbCliente.Items.Add(new ClienteComboItem(0, "Consumidor Final", "000.000.000-00"));
                foreach (var c in _clientes)
                {
                    // Prefers RazaoSocial, then NomeFantasia, then an empty string.
                    string nome = string.IsNullOrWhiteSpace(c.RazaoSocial) ? (c.NomeFantasia ?? "") : c.RazaoSocial;
                    string doc = c.CpfCnpj ?? "";
                    cmbCliente.Items.Add(new ClienteComboItem(c.Id, nome, doc));
                }

                cmbCliente.SelectedIndex = 0;
            }
            catch (Exception ex)
            {
                // The form stays open; the combo may hold only the entries added before the
                // failure.
                MessageBox.Show($"Erro ao carregar clientes: {ex.Message}", "Erro",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                this.Cursor = Cursors.Default;
            }
        }

        private void NudParcelas_ValueChanged(object sender, EventArgs e) => CalcularParcelas();
        private void DtpPrimeiroVencimento_ValueChanged(object sender, EventArgs e) => CalcularParcelas();
        private void CmbPeriodicidade_SelectedIndexChanged(object sender, EventArgs e) => CalcularParcelas();
        private void BtnCalcular_Click(object sender, EventArgs e) => CalcularParcelas();

        private void CalcularParcelas()
        {
            int qtd = (int)nudParcelas.Value;
            // nudParcelas has a minimum of 1, so this guard only protects against a value outside
            // the control's range.
            if (qtd < 1) return;

            // Falls back to 30 days when no periodicity item is selected.
            int dias = (cmbPeriodicidade.SelectedItem as PeriodicidadeItem)?.Dias ?? PERIODICIDADE_MENSAL;
            DateTime primeiroVencimento = dtpPrimeiroVencimento.Value.Date;

            // Truncates each installment to cents. For 100.00 in 3: 100/3*100 = 3333.33…, floor
            // 3333, so the base is 33.33 and the remainder is 100.00 − 99.99 = 0.01.
            decimal valorParcelaBase = Math.Floor(_totalVenda / qtd * 100) / 100m;
            decimal resto = _totalVenda - valorParcelaBase * qtd;

            _parcelasCalculadas.Clear();

            for (int i = 0; i < qtd; i++)
            {
                // Only the first installment absorbs the remainder (33.34 in the example above),
                // so the installments sum exactly to the total.
                decimal valor = valorParcelaBase + (i == 0 ? resto : 0);
                // Due dates step by a fixed number of days from the first one, so a monthly
                // schedule drifts away from the same day of the month.
                DateTime venc = primeiroVencimento.AddDays(i * dias);
                _parcelasCalculadas.Add((venc, valor));
            }

            AtualizarGridParcelas();
        }

        private void AtualizarGridParcelas()
        {
            // The grid is cleared and refilled from _parcelasCalculadas on every recalculation, so
            // it always mirrors that list.
            dgvParcelas.Rows.Clear();
            var culture = new CultureInfo("pt-BR");
            for (int i = 0; i < _parcelasCalculadas.Count; i++)
            {
                var (venc, valor) = _parcelasCalculadas[i];
                dgvParcelas.Rows.Add(
                    i + 1,
                    venc.ToString("dd/MM/yyyy"),
                    valor.ToString("C", culture));
            }
        }

        private async void BtnConfirmar_Click(object sender, EventArgs e)
        {
            // SelectedItem is null when nothing is selected, for example after a failed customer
            // load.
            if (cmbCliente.SelectedItem is not ClienteComboItem cliente)
            {
                MessageBox.Show("Selecione um cliente.", "Validação", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (_parcelasCalculadas.Count == 0)
            {
                MessageBox.Show("Calcule as parcelas antes de confirmar.", "Validação",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (_itensVenda.Count == 0)
            {
                MessageBox.Show("Não há itens na venda.", "Validação", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Null here means MontarRequest hit an exception while reading the items or parcels.
            var req = MontarRequest(cliente);
            if (req == null)
            {
                MessageBox.Show("Erro ao montar dados da venda.", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            try
            {
                this.Cursor = Cursors.WaitCursor;
                // Disabled while the post is awaited so a second click cannot submit the same sale
                // twice; the finally block re-enables it.
                btnConfirmar.Enabled = false;
                var apiClient = new ApiClient();
                var (ok, response, error) = await apiClient.PostVendaCrediarioAsync(req);

                if (ok)
                {
                    ClienteNomeSelecionado = cliente.Nome ?? "";
                    // The copy keeps the receipt data independent of any later recalculation.
                    ParcelasParaCupom = new List<(DateTime, decimal)>(_parcelasCalculadas);
                    MessageBox.Show(
                        $"Venda a crediário finalizada com sucesso!\n\nID da venda: {response?.Id}",
                        "Sucesso",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    DialogResult = DialogResult.OK;
                    Close();
                }
                else
                {
                    MessageBox.Show($"Erro ao finalizar venda:\n{error}", "Erro",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Erro: {ex.Message}", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                this.Cursor = Cursors.Default;
                btnConfirmar.Enabled = true;
            }
        }

        /// <summary>
        /// Maps each installment to a fatura entry with an ISO yyyy-MM-dd date and each sale item
        /// to an item entry. Any exception, such as an item without Produto, makes it return null.
        /// </summary>
        private VendaCrediarioRequest? MontarRequest(ClienteComboItem cliente)
        {
            try
            {
                var fatura = new List<VendaCrediarioFaturaRequest>();
                foreach (var (venc, valor) in _parcelasCalculadas)
                {
                    fatura.Add(new VendaCrediarioFaturaRequest
                    {
                        TipoPagamento = "05",
                        Vencimento = venc.ToString("yyyy-MM-dd"),
                        Valor = valor
                    });
                }

                var itensReq = new List<VendaCrediarioItemRequest>();
                foreach (var item in _itensVenda)
                {
                    // The unit price is stored as a string and parsed with invariant culture; if
                    // parsing fails, vu stays 0 and the item is sent at zero.
                    _ = decimal.TryParse(item.Produto.ValorUnitario, NumberStyles.Any, CultureInfo.InvariantCulture, out var vu);
                    itensReq.Add(new VendaCrediarioItemRequest
                    {
                        ProdutoId = item.Produto.Id,
                        Quantidade = item.Quantidade,
                        ValorUnitario = vu,
                        Subtotal = Math.Round(item.Quantidade * vu, 2)
                    });
                }

                // Total is the value the form received, not a sum of the item subtotals; discount
                // and surcharge are sent as zero.
                return new VendaCrediarioRequest
                {
                    EmpresaId = Sessao.WebEmpId,
                    ClienteId = cliente.Id > 0 ? cliente.Id : null,
                    ClienteNome = cliente.Nome,
                    ClienteCpfCnpj = cliente.CpfCnpj,
                    Total = _totalVenda,
                    Desconto = 0,
                    Acrescimo = 0,
                    UsuarioId = _usuarioId,
                    Observacao = txtObservacao.Text.Trim(),
                    TipoPagamento = "05",
                    Itens = itensReq,
                    Fatura = fatura
                };
            }
            catch
            {
                return null;
            }
        }

        private void BtnCancelar_Click(object sender, EventArgs e)
        {
            // btnCancelar is also the form's CancelButton, so Esc reaches this same path.
            DialogResult = DialogResult.Cancel;
            Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the layout and wires the handlers that trigger recalculation. The installment
        /// range is limited to 1–12, and the observation text is capped at 200 characters.
        /// </summary>
        private void InitializeComponent()
        {
            lblTotalVenda = new Label();
            lblValorTotal = new Label();
            grpCliente = new GroupBox();
            cmbCliente = new ComboBox();
            lblCliente = new Label();
            grpParcelas = new GroupBox();
            nudParcelas = new NumericUpDown();
            lblParcelas = new Label();
            dtpPrimeiroVencimento = new DateTimePicker();
            lblPrimeiroVencimento = new Label();
            cmbPeriodicidade = new ComboBox();
            lblPeriodicidade = new Label();
            btnCalcular = new Button();
            dgvParcelas = new DataGridView();
            ColNumero = new DataGridViewTextBoxColumn();
            ColVencimento = new DataGridViewTextBoxColumn();
            ColValor = new DataGridViewTextBoxColumn();
            btnConfirmar = new Button();
            btnCancelar = new Button();
            txtObservacao = new TextBox();
            lblObservacao = new Label();
            grpCliente.SuspendLayout();
            grpParcelas.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)nudParcelas).BeginInit();
            ((System.ComponentModel.ISupportInitialize)dgvParcelas).BeginInit();
            SuspendLayout();
            // 
            // lblTotalVenda
            // 
            lblTotalVenda.AutoSize = true;
            lblTotalVenda.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            lblTotalVenda.Location = new Point(20, 20);
            lblTotalVenda.Name = "lblTotalVenda";
            lblTotalVenda.Size = new Size(97, 19);
            lblTotalVenda.TabIndex = 0;
            lblTotalVenda.Text = "Total da Venda:";
            // 
            // lblValorTotal
            // 
            lblValorTotal.AutoSize = true;
            lblValorTotal.Font = new Font("Segoe UI", 14F, FontStyle.Bold);
            lblValorTotal.ForeColor = Color.FromArgb(0, 123, 255);
            lblValorTotal.Location = new Point(123, 16);
            lblValorTotal.Name = "lblValorTotal";
            lblValorTotal.Size = new Size(71, 25);
            lblValorTotal.TabIndex = 1;
            lblValorTotal.Text = "R$ 0,00";
            // 
            // grpCliente
            // 
            grpCliente.Controls.Add(cmbCliente);
            grpCliente.Controls.Add(lblCliente);
            grpCliente.Location = new Point(20, 55);
            grpCliente.Name = "grpCliente";
            grpCliente.Size = new Size(440, 65);
            grpCliente.TabIndex = 2;
            grpCliente.TabStop = false;
            grpCliente.Text = "Cliente";
            // 
            // cmbCliente
            // 
            cmbCliente.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbCliente.FormattingEnabled = true;
            cmbCliente.Location = new Point(100, 28);
            cmbCliente.Name = "cmbCliente";
            cmbCliente.Size = new Size(330, 25);
            cmbCliente.TabIndex = 1;
            // 
            // lblCliente
            // 
            lblCliente.AutoSize = true;
            lblCliente.Location = new Point(15, 31);
            lblCliente.Name = "lblCliente";
            lblCliente.Size = new Size(46, 17);
            lblCliente.TabIndex = 0;
            lblCliente.Text = "Cliente:";
            // 
            // grpParcelas
            // 
            grpParcelas.Controls.Add(nudParcelas);
            grpParcelas.Controls.Add(lblParcelas);
            grpParcelas.Controls.Add(dtpPrimeiroVencimento);
            grpParcelas.Controls.Add(lblPrimeiroVencimento);
            grpParcelas.Controls.Add(cmbPeriodicidade);
            grpParcelas.Controls.Add(lblPeriodicidade);
            grpParcelas.Controls.Add(btnCalcular);
            grpParcelas.Location = new Point(20, 126);
            grpParcelas.Name = "grpParcelas";
            grpParcelas.Size = new Size(440, 135);
            grpParcelas.TabIndex = 3;
            grpParcelas.TabStop = false;
            grpParcelas.Text = "Parcelamento";
            // 
            // nudParcelas
            // 
            nudParcelas.Location = new Point(150, 28);
            nudParcelas.Maximum = 12;
            nudParcelas.Minimum = 1;
            nudParcelas.Name = "nudParcelas";
            nudParcelas.Size = new Size(60, 25);
            nudParcelas.TabIndex = 1;
            nudParcelas.Value = 1;
            nudParcelas.ValueChanged += NudParcelas_ValueChanged;
            // 
            // lblParcelas
            // 
            lblParcelas.AutoSize = true;
            lblParcelas.Location = new Point(15, 30);
            lblParcelas.Name = "lblParcelas";
            lblParcelas.Size = new Size(114, 17);
            lblParcelas.TabIndex = 0;
            lblParcelas.Text = "Nº de Parcelas (1-12):";
            // 
            // dtpPrimeiroVencimento
            // 
            dtpPrimeiroVencimento.Format = DateTimePickerFormat.Short;
            dtpPrimeiroVencimento.Location = new Point(150, 58);
            dtpPrimeiroVencimento.Name = "dtpPrimeiroVencimento";
            dtpPrimeiroVencimento.Size = new Size(130, 25);
            dtpPrimeiroVencimento.TabIndex = 3;
            dtpPrimeiroVencimento.ValueChanged += DtpPrimeiroVencimento_ValueChanged;
            // 
            // lblPrimeiroVencimento
            // 
            lblPrimeiroVencimento.AutoSize = true;
            lblPrimeiroVencimento.Location = new Point(15, 62);
            lblPrimeiroVencimento.Name = "lblPrimeiroVencimento";
            lblPrimeiroVencimento.Size = new Size(125, 17);
            lblPrimeiroVencimento.TabIndex = 2;
            lblPrimeiroVencimento.Text = "1º Vencimento:";
            // 
            // cmbPeriodicidade
            // 
            cmbPeriodicidade.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbPeriodicidade.FormattingEnabled = true;
            cmbPeriodicidade.Location = new Point(150, 88);
            cmbPeriodicidade.Name = "cmbPeriodicidade";
            cmbPeriodicidade.Size = new Size(180, 25);
            cmbPeriodicidade.TabIndex = 5;
            cmbPeriodicidade.SelectedIndexChanged += CmbPeriodicidade_SelectedIndexChanged;
            // 
            // lblPeriodicidade
            // 
            lblPeriodicidade.AutoSize = true;
            lblPeriodicidade.Location = new Point(15, 91);
            lblPeriodicidade.Name = "lblPeriodicidade";
            lblPeriodicidade.Size = new Size(76, 17);
            lblPeriodicidade.TabIndex = 4;
            lblPeriodicidade.Text = "Periodicidade:";
            // 
            // btnCalcular
            // 
            btnCalcular.Location = new Point(340, 26);
            btnCalcular.Name = "btnCalcular";
            btnCalcular.Size = new Size(90, 30);
            btnCalcular.TabIndex = 6;
            btnCalcular.Text = "Calcular Parcelas";
            btnCalcular.UseVisualStyleBackColor = true;
            btnCalcular.Click += BtnCalcular_Click;
            // 
            // dgvParcelas
            // 
            dgvParcelas.AllowUserToAddRows = false;
            dgvParcelas.AllowUserToDeleteRows = false;
            dgvParcelas.BackgroundColor = Color.White;
            dgvParcelas.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            dgvParcelas.Columns.AddRange(new DataGridViewColumn[] { ColNumero, ColVencimento, ColValor });
            dgvParcelas.Location = new Point(20, 267);
            dgvParcelas.Name = "dgvParcelas";
            dgvParcelas.ReadOnly = true;
            dgvParcelas.RowHeadersVisible = false;
            dgvParcelas.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            dgvParcelas.Size = new Size(440, 180);
            dgvParcelas.TabIndex = 4;
            // 
            // ColNumero
            // 
            ColNumero.HeaderText = "Parcela";
            ColNumero.Name = "ColNumero";
            ColNumero.ReadOnly = true;
            ColNumero.Width = 80;
            // 
            // ColVencimento
            // 
            ColVencimento.HeaderText = "Vencimento";
            ColVencimento.Name = "ColVencimento";
            ColVencimento.ReadOnly = true;
            ColVencimento.Width = 150;
            // 
            // ColValor
            // 
            ColValor.HeaderText = "Valor";
            ColValor.Name = "ColValor";
            ColValor.ReadOnly = true;
            ColValor.Width = 150;
            // 
            // lblObservacao
            // 
            lblObservacao.AutoSize = true;
            lblObservacao.Location = new Point(20, 455);
            lblObservacao.Name = "lblObservacao";
            lblObservacao.Size = new Size(75, 17);
            lblObservacao.TabIndex = 5;
            lblObservacao.Text = "Observação:";
            // 
            // txtObservacao
            // 
            txtObservacao.Location = new Point(100, 452);
            txtObservacao.MaxLength = 200;
            txtObservacao.Name = "txtObservacao";
            txtObservacao.PlaceholderText = "Opcional";
            txtObservacao.Size = new Size(360, 25);
            txtObservacao.TabIndex = 6;
            // 
            // btnConfirmar
            // 
            btnConfirmar.BackColor = Color.FromArgb(40, 167, 69);
            btnConfirmar.ForeColor = Color.White;
            btnConfirmar.Location = new Point(230, 495);
            btnConfirmar.Name = "btnConfirmar";
            btnConfirmar.Size = new Size(110, 35);
            btnConfirmar.TabIndex = 7;
            btnConfirmar.Text = "Confirmar Venda";
            btnConfirmar.UseVisualStyleBackColor = false;
            btnConfirmar.Click += BtnConfirmar_Click;
            // 
            // btnCancelar
            // 
            btnCancelar.DialogResult = DialogResult.Cancel;
            btnCancelar.Location = new Point(350, 495);
            btnCancelar.Name = "btnCancelar";
            btnCancelar.Size = new Size(110, 35);
            btnCancelar.TabIndex = 8;
            btnCancelar.Text = "Cancelar";
            btnCancelar.UseVisualStyleBackColor = true;
            btnCancelar.Click += BtnCancelar_Click;
            // 
            // FormFinalizacaoCrediario
            // 
            AcceptButton = btnConfirmar;
            AutoScaleDimensions = new SizeF(7F, 17F);
            AutoScaleMode = AutoScaleMode.Font;
            CancelButton = btnCancelar;
            ClientSize = new Size(484, 546);
            Controls.Add(btnCancelar);
            Controls.Add(btnConfirmar);
            Controls.Add(txtObservacao);
            Controls.Add(lblObservacao);
            Controls.Add(dgvParcelas);
            Controls.Add(grpParcelas);
            Controls.Add(grpCliente);
            Controls.Add(lblValorTotal);
            Controls.Add(lblTotalVenda);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FormFinalizacaoCrediario";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Finalização - Venda a Crediário";
            Load += FormFinalizacaoCrediario_Load;
            grpCliente.ResumeLayout(false);
            grpCliente.PerformLayout();
            grpParcelas.ResumeLayout(false);
            grpParcelas.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)nudParcelas).EndInit();
            ((System.ComponentModel.ISupportInitialize)dgvParcelas).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>
        /// Combo entry for periodicity; ToString supplies the displayed text, and CalcularParcelas
        /// reads Dias.
        /// </summary>
        private class PeriodicidadeItem
        {
            public string Texto { get; }
            public int Dias { get; }
            public PeriodicidadeItem(string texto, int dias) { Texto = texto; Dias = dias; }
            public override string ToString() => Texto;
        }

        /// <summary>
        /// Combo entry for a customer. ToString shows only the name when the document is blank or
        /// equals the placeholder "000.000.000-00", and "Nome - CpfCnpj" otherwise.
        /// </summary>
        private class ClienteComboItem
        {
            public int Id { get; }
            public string Nome { get; }
            public string CpfCnpj { get; }
            public ClienteComboItem(int id, string nome, string cpfCnpj) { Id = id; Nome = nome; CpfCnpj = cpfCnpj; }
            public override string ToString() => string.IsNullOrWhiteSpace(CpfCnpj) || CpfCnpj == "000.000.000-00" ? Nome : $"{Nome} - {CpfCnpj}";
        }
    }
}
