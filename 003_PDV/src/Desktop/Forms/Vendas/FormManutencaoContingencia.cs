/*
 * Lists the NFC-e invoices that the database helper reports as pending in contingency in a
 * read-only grid, and sends them to SEFAZ through the fiscal manager. Each grid row keeps its
 * HistoricoNfce in Tag, so "selected" transmission reads the entities back from the rows, while
 * "all" queries the database again. Both paths end in TransmitirLista, which locks the buttons,
 * sends the invoices one after another off the UI thread, counts results and then reloads the
 * grid. The constructor must create the controls before the grid is configured and filled.
 */
using PDV.Core.Domain.Entities;
using PDV.Core.Infrastructure.Data;
using PDV.Core.Infrastructure.External.Fiscal;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace PDV.Desktop.Forms.Vendas
{
    /// <summary>
    /// Manutenção de contingência NFC-e: lista notas em contingência não transmitidas
    /// e permite transmitir para a SEFAZ (todas ou selecionadas).
    /// </summary>
    public class FormManutencaoContingencia : FormLayoutPadrao
    {
        /// <summary>
        /// Injected in the constructor and not null-checked here; the database helper supplies the
        /// pending list and the fiscal manager does each transmission.
        /// </summary>
        private readonly DatabaseHelper _dbHelper;
        private readonly FiscalManager _fiscalManager;
        private System.ComponentModel.IContainer components = null;
        private Panel pnlHeader;
        private Label lblTitulo;
        private Label lblInfo;
        private Panel pnlGrid;
        private DataGridView dgvPendentes;
        private Panel pnlBotoes;
        private Button btnAtualizar;
        private Button btnTransmitirSelecionados;
        private Button btnTransmitirTodas;

        public FormManutencaoContingencia(DatabaseHelper dbHelper, FiscalManager fiscalManager)
        {
            _dbHelper = dbHelper;
            _fiscalManager = fiscalManager;
            // Must run first: ConfigurarGrid and CarregarPendentes use dgvPendentes, which stays
            // null until this call creates it.
            InitializeComponent();
            ConfigurarGrid();
            CarregarPendentes();
        }

        /// <summary>
        /// Defines seven columns whose order must match the object array built in
        /// CarregarPendentes; the second column always shows the fixed text "NFC-e".
        /// </summary>
        private void ConfigurarGrid()
        {
            dgvPendentes.Columns.Clear();
            dgvPendentes.Columns.Add(new DataGridViewTextBoxColumn { Name = "colCupom", HeaderText = "Cupom", Width = 60 });
            dgvPendentes.Columns.Add(new DataGridViewTextBoxColumn { Name = "colNFCe", HeaderText = "NFC-e", Width = 50 });
            dgvPendentes.Columns.Add(new DataGridViewTextBoxColumn { Name = "colSerie", HeaderText = "Série", Width = 50 });
            dgvPendentes.Columns.Add(new DataGridViewTextBoxColumn { Name = "colNumero", HeaderText = "Número", Width = 60 });
            dgvPendentes.Columns.Add(new DataGridViewTextBoxColumn { Name = "colChave", HeaderText = "Chave", Width = 280 });
            dgvPendentes.Columns.Add(new DataGridViewTextBoxColumn { Name = "colDataEmissao", HeaderText = "Data Emissão", Width = 140 });
            dgvPendentes.Columns.Add(new DataGridViewTextBoxColumn { Name = "colValor", HeaderText = "Valor", Width = 90 });
            // With sorting off, rows keep the order returned by the query.
            foreach (DataGridViewColumn col in dgvPendentes.Columns)
                col.SortMode = DataGridViewColumnSortMode.NotSortable;
        }

        /// <summary>
        /// Rebuilds the grid from the database. On an empty or null result the grid stays cleared
        /// and the label shows a message. On an exception the grid may be left partly filled. The
        /// finally block restores the cursor on every path, including the early return.
        /// </summary>
        private void CarregarPendentes()
        {
            try
            {
                Cursor = Cursors.WaitCursor;
                dgvPendentes.Rows.Clear();
                List<HistoricoNfce> lista = _dbHelper.BuscarNfcePendentesContingencia();
                if (lista == null || lista.Count == 0)
                {
                    lblInfo.Text = "Nenhuma NFC-e pendente de contingência.";
                    return;
                }
                foreach (HistoricoNfce h in lista)
                {
                    // Rows.Add returns the new row's index, which is used to attach the entity to
                    // the row; selected transmission depends on that Tag.
                    int idx = dgvPendentes.Rows.Add(new object[]
                    {
                        h.CupomId.ToString(),
                        "NFC-e",
                        h.Serie.ToString(),
                        h.NumeroNfce.ToString(),
                        h.ChaveAcesso ?? "",
                        h.DataEmissao.ToString("dd/MM/yyyy HH:mm"),
                        h.ValorTotal.ToString("N2")
                    });
                    dgvPendentes.Rows[idx].Tag = h;
                }
                // The count is the number of rows just added, e.g. three invoices give "Pendentes:
                // 3".
                lblInfo.Text = $"Pendentes: {dgvPendentes.Rows.Count}";
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erro ao carregar pendentes: " + ex.Message, "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }

        private void btnAtualizar_Click(object sender, EventArgs e)
        {
            CarregarPendentes();
        }

        /// <summary>
        /// Queries the database instead of reading the grid, so invoices that appeared after the
        /// last refresh are included too.
        /// </summary>
        private async void btnTransmitirTodas_Click(object sender, EventArgs e)
        {
            List<HistoricoNfce> lista = _dbHelper.BuscarNfcePendentesContingencia();
            if (lista == null || lista.Count == 0)
            {
                MessageBox.Show("Não há NFC-e em contingência para transmitir.", "Contingência", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            await TransmitirLista(lista);
        }

        private async void btnTransmitirSelecionados_Click(object sender, EventArgs e)
        {
            List<HistoricoNfce> selecionados = new List<HistoricoNfce>();
            // With FullRowSelect and MultiSelect set, several whole rows can be selected; rows
            // without a HistoricoNfce in Tag are skipped.
            foreach (DataGridViewRow row in dgvPendentes.SelectedRows)
            {
                HistoricoNfce h = row.Tag as HistoricoNfce;
                if (h != null) selecionados.Add(h);
            }
            if (selecionados.Count == 0)
            {
                MessageBox.Show("Selecione uma ou mais linhas para transmitir.", "Contingência", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            await TransmitirLista(selecionados);
        }

        /// <summary>
        /// Buttons stay disabled for the whole run so a second batch cannot start while one is in
        /// progress.
        /// </summary>
        private async System.Threading.Tasks.Task TransmitirLista(List<HistoricoNfce> lista)
        {
            btnTransmitirTodas.Enabled = false;
            btnTransmitirSelecionados.Enabled = false;
            btnAtualizar.Enabled = false;
            Cursor = Cursors.WaitCursor;
            int ok = 0, falha = 0;
            try
            {
                foreach (HistoricoNfce h in lista)
                {
                    // Task.Run moves the blocking call off the UI thread, and awaiting each call
                    // in turn sends one invoice at a time. An out parameter cannot leave the
                    // lambda, so the reason text is returned in a tuple and then discarded.
                    var (sucesso, _) = await System.Threading.Tasks.Task.Run(() =>
                    {
                        string xMotivo;
                        bool s = _fiscalManager.TransmitirContingenciaParaSefaz(h, out xMotivo);
                        return (s, xMotivo);
                    });
                    // A call that returns false counts as a failure. The call catches its own
                    // errors and returns false for them, so the loop goes on with the next invoice.
                    if (sucesso) ok++; else falha++;
                }
                // E.g. five invoices with four true results give "Concluído: 4 transmitida(s), 1
                // falha(s).".
                MessageBox.Show($"Concluído: {ok} transmitida(s), {falha} falha(s).", "Contingência", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Reloads from the database, so the grid shows whatever the pending query returns
                // after the run.
                CarregarPendentes();
            }
            finally
            {
                // Runs even if an exception leaves the loop, so the form never stays locked.
                btnTransmitirTodas.Enabled = true;
                btnTransmitirSelecionados.Enabled = true;
                btnAtualizar.Enabled = true;
                Cursor = Cursors.Default;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// pnlGrid is added to the form first so that it docks last and fills the space left
        /// between the top header and the bottom button bar.
        /// </summary>
        private void InitializeComponent()
        {
            pnlHeader = new Panel();
            lblTitulo = new Label();
            lblInfo = new Label();
            pnlGrid = new Panel();
            dgvPendentes = new DataGridView();
            pnlBotoes = new Panel();
            btnAtualizar = new Button();
            btnTransmitirSelecionados = new Button();
            btnTransmitirTodas = new Button();
            pnlHeader.SuspendLayout();
            pnlGrid.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)dgvPendentes).BeginInit();
            pnlBotoes.SuspendLayout();
            SuspendLayout();
            // 
            // pnlHeader
            // 
            pnlHeader.BackColor = Color.FromArgb(230, 126, 34);
            pnlHeader.Controls.Add(lblInfo);
            pnlHeader.Controls.Add(lblTitulo);
            pnlHeader.Dock = DockStyle.Top;
            pnlHeader.Location = new Point(0, 0);
            pnlHeader.Name = "pnlHeader";
            pnlHeader.Padding = new Padding(18, 10, 18, 10);
            pnlHeader.Size = new Size(800, 72);
            pnlHeader.TabIndex = 0;
            // 
            // lblTitulo
            // 
            lblTitulo.Dock = DockStyle.Left;
            lblTitulo.Font = new Font("Segoe UI", 14F, FontStyle.Bold);
            lblTitulo.ForeColor = Color.White;
            lblTitulo.Location = new Point(18, 10);
            lblTitulo.Name = "lblTitulo";
            lblTitulo.Size = new Size(280, 52);
            lblTitulo.TabIndex = 0;
            lblTitulo.Text = "Manutenção – Contingência NFC-e";
            lblTitulo.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // lblInfo
            // 
            lblInfo.Dock = DockStyle.Fill;
            lblInfo.Font = new Font("Segoe UI", 9F);
            lblInfo.ForeColor = Color.White;
            lblInfo.Location = new Point(298, 10);
            lblInfo.Name = "lblInfo";
            lblInfo.Padding = new Padding(0, 4, 0, 0);
            lblInfo.Size = new Size(484, 52);
            lblInfo.TabIndex = 1;
            lblInfo.Text = "Pendentes: 0";
            lblInfo.TextAlign = ContentAlignment.MiddleRight;
            // 
            // pnlGrid
            // 
            pnlGrid.Controls.Add(dgvPendentes);
            pnlGrid.Dock = DockStyle.Fill;
            pnlGrid.Location = new Point(0, 72);
            pnlGrid.Name = "pnlGrid";
            pnlGrid.Padding = new Padding(10);
            pnlGrid.Size = new Size(800, 428);
            pnlGrid.TabIndex = 1;
            // 
            // dgvPendentes
            // 
            dgvPendentes.AllowUserToAddRows = false;
            dgvPendentes.AllowUserToDeleteRows = false;
            dgvPendentes.BackgroundColor = Color.White;
            dgvPendentes.BorderStyle = BorderStyle.Fixed3D;
            dgvPendentes.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            dgvPendentes.Dock = DockStyle.Fill;
            dgvPendentes.Font = new Font("Segoe UI", 9F);
            dgvPendentes.GridColor = Color.FromArgb(233, 236, 239);
            dgvPendentes.Location = new Point(10, 10);
            dgvPendentes.MultiSelect = true;
            dgvPendentes.Name = "dgvPendentes";
            dgvPendentes.ReadOnly = true;
            dgvPendentes.RowHeadersVisible = false;
            dgvPendentes.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            dgvPendentes.TabIndex = 0;
            // 
            // pnlBotoes
            // 
            pnlBotoes.BackColor = Color.FromArgb(248, 249, 250);
            pnlBotoes.Controls.Add(btnTransmitirTodas);
            pnlBotoes.Controls.Add(btnTransmitirSelecionados);
            pnlBotoes.Controls.Add(btnAtualizar);
            pnlBotoes.Dock = DockStyle.Bottom;
            pnlBotoes.Location = new Point(0, 500);
            pnlBotoes.Name = "pnlBotoes";
            pnlBotoes.Padding = new Padding(12, 10, 12, 10);
            pnlBotoes.Size = new Size(800, 52);
            pnlBotoes.TabIndex = 2;
            // 
            // btnAtualizar
            // 
            btnAtualizar.BackColor = Color.FromArgb(52, 152, 219);
            btnAtualizar.Cursor = Cursors.Hand;
            btnAtualizar.FlatAppearance.BorderSize = 0;
            btnAtualizar.FlatStyle = FlatStyle.Flat;
            btnAtualizar.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            btnAtualizar.ForeColor = Color.White;
            btnAtualizar.Location = new Point(12, 11);
            btnAtualizar.Name = "btnAtualizar";
            btnAtualizar.Size = new Size(100, 30);
            btnAtualizar.TabIndex = 0;
            btnAtualizar.Text = "Atualizar";
            btnAtualizar.UseVisualStyleBackColor = false;
            btnAtualizar.Click += btnAtualizar_Click;
            // 
            // btnTransmitirSelecionados
            // 
            btnTransmitirSelecionados.BackColor = Color.FromArgb(39, 174, 96);
            btnTransmitirSelecionados.Cursor = Cursors.Hand;
            btnTransmitirSelecionados.FlatAppearance.BorderSize = 0;
            btnTransmitirSelecionados.FlatStyle = FlatStyle.Flat;
            btnTransmitirSelecionados.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            btnTransmitirSelecionados.ForeColor = Color.White;
            btnTransmitirSelecionados.Location = new Point(120, 11);
            btnTransmitirSelecionados.Name = "btnTransmitirSelecionados";
            btnTransmitirSelecionados.Size = new Size(165, 30);
            btnTransmitirSelecionados.TabIndex = 1;
            btnTransmitirSelecionados.Text = "Transmitir selecionados";
            btnTransmitirSelecionados.UseVisualStyleBackColor = false;
            btnTransmitirSelecionados.Click += btnTransmitirSelecionados_Click;
            // 
            // btnTransmitirTodas
            // 
            btnTransmitirTodas.BackColor = Color.FromArgb(230, 126, 34);
            btnTransmitirTodas.Cursor = Cursors.Hand;
            btnTransmitirTodas.FlatAppearance.BorderSize = 0;
            btnTransmitirTodas.FlatStyle = FlatStyle.Flat;
            btnTransmitirTodas.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            btnTransmitirTodas.ForeColor = Color.White;
            btnTransmitirTodas.Location = new Point(293, 11);
            btnTransmitirTodas.Name = "btnTransmitirTodas";
            btnTransmitirTodas.Size = new Size(140, 30);
            btnTransmitirTodas.TabIndex = 2;
            btnTransmitirTodas.Text = "Transmitir todas";
            btnTransmitirTodas.UseVisualStyleBackColor = false;
            btnTransmitirTodas.Click += btnTransmitirTodas_Click;
            // 
            // FormManutencaoContingencia
            // 
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(800, 552);
            Controls.Add(pnlGrid);
            Controls.Add(pnlHeader);
            Controls.Add(pnlBotoes);
            Font = new Font("Segoe UI", 9F);
            MinimumSize = new Size(600, 400);
            Name = "FormManutencaoContingencia";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Manutenção – Contingência NFC-e";
            pnlHeader.ResumeLayout(false);
            pnlGrid.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)dgvPendentes).EndInit();
            pnlBotoes.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}
