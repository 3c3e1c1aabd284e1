/*
 * Modal dialog that collects a customer CPF (11 digits) or CNPJ (14 digits) and hands back only
 * the digits. Each edit strips non-digits, caps them at 14, re-applies the matching mask and
 * refreshes a feedback label that also enables Confirm only for a valid check-digit pair. Confirm
 * re-reads the text and validates again before storing CpfCnpj and closing with OK. The skip
 * button clears CpfCnpj and closes with Cancel, so callers can branch on DialogResult or on
 * DocumentoInformado.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace PDV
{
    /// <summary>
    /// Dialog para captura de CPF ou CNPJ do cliente antes do fechamento da venda.
    /// Valida em tempo real com algoritmo oficial (módulo 11) e máscara automática.
    /// Resultado: CPF/CNPJ apenas com dígitos, ou null se "Sem identificação".
    /// </summary>
    public class FormInformarCpf : Desktop.FormLayoutPadrao
    {
        private IContainer components;
        private Panel panelTopo;
        private Label lblTitulo;
        private Label lblSubtitulo;
        private Label lblCampo;
        private TextBox txtCpfCnpj;
        private Label lblFeedback;
        private Button btnConfirmar;
        private Button btnSemIdent;

        /// <summary>
        /// Set only by the two button handlers: digits only on confirm, null on skip.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public string? CpfCnpj { get; private set; }

        /// <summary>True se o usuário informou um documento válido; false se clicou "Sem identificação".</summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public bool DocumentoInformado => !string.IsNullOrEmpty(CpfCnpj);

        public FormInformarCpf() => InitializeComponent();

        private void FormInformarCpf_Load(object? sender, EventArgs e)
            => txtCpfCnpj.Focus();

        // ═══════════════════  EVENTOS  ═══════════════════════════════════════

        /// <summary>Formata e valida o campo enquanto o usuário digita.</summary>
        private void TxtCpfCnpj_TextChanged(object? sender, EventArgs e)
        {
            // Extrai apenas os dígitos
            string digitos = Regex.Replace(txtCpfCnpj.Text, @"\D", "");

            // Limita a 14 dígitos (CNPJ máximo)
            if (digitos.Length > 14)
                digitos = digitos.Substring(0, 14);

            // Re-formata com máscara e recoloca o texto apenas se mudou
            string formatado = FormatarCpfCnpj(digitos);
            // Assigning Text raises TextChanged again; on that pass the text already equals its
            // own mask, so this guard ends the recursion.
            if (txtCpfCnpj.Text != formatado)
            {
                txtCpfCnpj.Text          = formatado;
                // Rewriting Text resets the caret, so it is pushed to the end to let typing
                // continue.
                txtCpfCnpj.SelectionStart = formatado.Length;
            }

            // Feedback uses the capped digit string, not the masked text, so its counts match the
            // validators' lengths.
            AtualizarFeedback(digitos);
        }

        /// <summary>Bloqueia caracteres não numéricos (exceto Backspace).</summary>
        private void TxtCpfCnpj_KeyPress(object? sender, KeyPressEventArgs e)
        {
            // Backspace must pass explicitly because it reaches KeyPress as a non-digit char.
            if (!char.IsDigit(e.KeyChar) && e.KeyChar != (char)Keys.Back)
                e.Handled = true;
        }

        private void BtnConfirmar_Click(object? sender, EventArgs e)
        {
            // Re-derived from the text box rather than relying on the button's enabled state.
            // Lengths 12 and 13 fall to the last branch.
            string digitos = Regex.Replace(txtCpfCnpj.Text, @"\D", "");

            if (digitos.Length == 11)
            {
                if (!ValidarCpf(digitos))
                {
                    MostrarErro("CPF inválido. Verifique os dígitos.");
                    return;
                }
            }
            else if (digitos.Length == 14)
            {
                if (!ValidarCnpj(digitos))
                {
                    MostrarErro("CNPJ inválido. Verifique os dígitos.");
                    return;
                }
            }
            else
            {
                MostrarErro("Digite um CPF (11 dígitos) ou CNPJ (14 dígitos).");
                return;
            }

            CpfCnpj      = digitos;
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        private void BtnSemIdentificacao_Click(object? sender, EventArgs e)
        {
            CpfCnpj           = null;
            this.DialogResult = DialogResult.Cancel;
            this.Close();
        }

        // ═══════════════════  FEEDBACK  ══════════════════════════════════════

        private void AtualizarFeedback(string digitos)
        {
            // Each branch sets text, colour and Confirm state together, so the three never
            // disagree.
            if (digitos.Length == 0)
            {
                lblFeedback.Text      = "Digite CPF (11 dígitos) ou CNPJ (14 dígitos)";
                lblFeedback.ForeColor = Color.FromArgb(120, 120, 120);
                btnConfirmar.Enabled  = false;
                return;
            }

            // Up to 10 digits counts toward a CPF. 12–13 digits count toward a CNPJ; only exactly
            // 11 or 14 are validated.
            if (digitos.Length < 11)
            {
                lblFeedback.Text      = $"CPF: {digitos.Length}/11 dígitos";
                lblFeedback.ForeColor = Color.FromArgb(180, 100, 0);
                btnConfirmar.Enabled  = false;
            }
            else if (digitos.Length == 11)
            {
                bool valido           = ValidarCpf(digitos);
                lblFeedback.Text      = valido ? "✓  CPF válido" : "✗  CPF inválido — verifique";
                lblFeedback.ForeColor = valido ? Color.FromArgb(39, 174, 96) : Color.FromArgb(192, 57, 43);
                btnConfirmar.Enabled  = valido;
            }
            else if (digitos.Length < 14)
            {
                lblFeedback.Text      = $"CNPJ: {digitos.Length}/14 dígitos";
                lblFeedback.ForeColor = Color.FromArgb(180, 100, 0);
                btnConfirmar.Enabled  = false;
            }
            else
            {
                bool valido           = ValidarCnpj(digitos);
                lblFeedback.Text      = valido ? "✓  CNPJ válido" : "✗  CNPJ inválido — verifique";
                lblFeedback.ForeColor = valido ? Color.FromArgb(39, 174, 96) : Color.FromArgb(192, 57, 43);
                btnConfirmar.Enabled  = valido;
            }
        }

        private void MostrarErro(string msg)
        {
            // Leaves Confirm as it is; the next keystroke rewrites the label through
            // AtualizarFeedback.
            lblFeedback.Text      = "⚠  " + msg;
            lblFeedback.ForeColor = Color.FromArgb(192, 57, 43);
            txtCpfCnpj.Focus();
            // Selecting everything lets the next keystroke replace the whole entry.
            txtCpfCnpj.SelectAll();
        }

        // ═══════════════════  FORMATAÇÃO  ════════════════════════════════════

        /// <summary>
        /// Aplica máscara de CPF ou CNPJ conforme o número de dígitos informados.
        /// CPF  → 000.000.000-00  (11 dígitos)
        /// CNPJ → 00.000.000/0000-00  (14 dígitos)
        /// </summary>
        private static string FormatarCpfCnpj(string d)
        {
            // The layout changes at 12 digits. For example, "1234567" gives "123.456.7", while
            // "123456789012" switches to the CNPJ form "12.345.678/9012".
            if (d.Length <= 11)
            {
                // CPF
                if (d.Length > 9) return $"{d[..3]}.{d[3..6]}.{d[6..9]}-{d[9..]}";
                if (d.Length > 6) return $"{d[..3]}.{d[3..6]}.{d[6..]}";
                if (d.Length > 3) return $"{d[..3]}.{d[3..]}";
                return d;
            }
            // CNPJ
            if (d.Length > 12) return $"{d[..2]}.{d[2..5]}.{d[5..8]}/{d[8..12]}-{d[12..]}";
            if (d.Length >  8) return $"{d[..2]}.{d[2..5]}.{d[5..8]}/{d[8..]}";
            if (d.Length >  5) return $"{d[..2]}.{d[2..5]}.{d[5..]}";
            if (d.Length >  2) return $"{d[..2]}.{d[2..]}";
            return d;
        }

        // ═══════════════════  VALIDAÇÃO (MÓDULO 11)  ══════════════════════════

        /// <summary>Valida CPF pelo algoritmo oficial com rejeição de sequências repetidas.</summary>
        public static bool ValidarCpf(string cpf)
        {
            // A null string makes the null-conditional yield null, which is not 11, so null
            // returns false before it is indexed.
            if (cpf?.Length != 11) return false;
            // Repeated digits would pass the arithmetic: for all ones both sums leave remainder
            // 10, giving check digits 1 and 1.
            if (cpf == new string(cpf[0], 11)) return false; // 00000000000, 11111111111...

            int s = 0;
            for (int i = 0; i < 9; i++)
                s += (cpf[i] - '0') * (10 - i);
            // A remainder of 0 or 1 maps to 0, otherwise to 11 minus it, so the digit is always
            // 0–9. For 111444777 the sum is 162, the remainder is 8, and d1 is 3.
            int d1 = s % 11 < 2 ? 0 : 11 - s % 11;

            s = 0;
            for (int i = 0; i < 10; i++)
                s += (cpf[i] - '0') * (11 - i);
            int d2 = s % 11 < 2 ? 0 : 11 - s % 11;

            return (cpf[9] - '0') == d1 && (cpf[10] - '0') == d2;
        }

        /// <summary>Valida CNPJ pelo algoritmo oficial com rejeição de sequências repetidas.</summary>
        public static bool ValidarCnpj(string cnpj)
        {
            if (cnpj?.Length != 14) return false;
            if (cnpj == new string(cnpj[0], 14)) return false;

            // The weights run 5 down to 2, then 9 down to 2. The second table prepends 6 so that
            // the thirteenth position, the first check digit, gets weight 2.
            int[] w1 = { 5, 4, 3, 2, 9, 8, 7, 6, 5, 4, 3, 2 };
            int[] w2 = { 6, 5, 4, 3, 2, 9, 8, 7, 6, 5, 4, 3, 2 };

            int s = 0;
            for (int i = 0; i < 12; i++)
                s += (cnpj[i] - '0') * w1[i];
            int d1 = s % 11 < 2 ? 0 : 11 - s % 11;

            s = 0;
            for (int i = 0; i < 13; i++)
                s += (cnpj[i] - '0') * w2[i];
            int d2 = s % 11 < 2 ? 0 : 11 - s % 11;

            // Positions 12 and 13 hold the two check digits; both must match their computed
            // values.
            return (cnpj[12] - '0') == d1 && (cnpj[13] - '0') == d2;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            panelTopo = new Panel();
            lblTitulo = new Label();
            lblSubtitulo = new Label();
            lblCampo = new Label();
            txtCpfCnpj = new TextBox();
            lblFeedback = new Label();
            btnConfirmar = new Button();
            btnSemIdent = new Button();
            SuspendLayout();

            // ── panelTopo ──────────────────────────────────────────────────
            panelTopo.BackColor = Color.FromArgb(26, 115, 232);
            panelTopo.Dock = DockStyle.Top;
            panelTopo.Height = 72;
            panelTopo.Controls.Add(lblSubtitulo);
            panelTopo.Controls.Add(lblTitulo);

            lblTitulo.AutoSize = true;
            lblTitulo.Font = new Font("Segoe UI", 14F, FontStyle.Bold);
            lblTitulo.ForeColor = Color.White;
            lblTitulo.Location = new Point(16, 10);
            lblTitulo.Text = "🪪  Identificar Consumidor";

            lblSubtitulo.AutoSize = true;
            lblSubtitulo.Font = new Font("Segoe UI", 8.5F);
            lblSubtitulo.ForeColor = Color.FromArgb(200, 230, 255);
            lblSubtitulo.Location = new Point(18, 46);
            lblSubtitulo.Text = "Informe o CPF ou CNPJ para constar na NFCe  |  Opcional — pode pular";

            // ── lblCampo ───────────────────────────────────────────────────
            lblCampo.AutoSize = true;
            lblCampo.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            lblCampo.ForeColor = Color.FromArgb(44, 62, 80);
            lblCampo.Location = new Point(20, 88);
            lblCampo.Text = "CPF / CNPJ do consumidor:";

            // ── txtCpfCnpj ─────────────────────────────────────────────────
            txtCpfCnpj.Font = new Font("Consolas", 18F, FontStyle.Bold);
            txtCpfCnpj.Location = new Point(20, 112);
            txtCpfCnpj.MaxLength = 18;
            txtCpfCnpj.Name = "txtCpfCnpj";
            txtCpfCnpj.PlaceholderText = "000.000.000-00  ou  00.000.000/0000-00";
            txtCpfCnpj.Size = new Size(456, 40);
            txtCpfCnpj.TabIndex = 0;
            txtCpfCnpj.TextAlign = HorizontalAlignment.Center;
            txtCpfCnpj.TextChanged += TxtCpfCnpj_TextChanged;
            txtCpfCnpj.KeyPress += TxtCpfCnpj_KeyPress;

            // ── lblFeedback ────────────────────────────────────────────────
            lblFeedback.AutoSize = false;
            lblFeedback.Font = new Font("Segoe UI", 9F);
            lblFeedback.ForeColor = Color.FromArgb(120, 120, 120);
            lblFeedback.Location = new Point(20, 160);
            lblFeedback.Size = new Size(456, 20);
            lblFeedback.Text = "Digite CPF (11 dígitos) ou CNPJ (14 dígitos)";
            lblFeedback.TextAlign = ContentAlignment.MiddleCenter;

            // ── btnConfirmar ───────────────────────────────────────────────
            btnConfirmar.BackColor = Color.FromArgb(39, 174, 96);
            btnConfirmar.Enabled = false;
            btnConfirmar.FlatAppearance.BorderSize = 0;
            btnConfirmar.FlatStyle = FlatStyle.Flat;
            btnConfirmar.Font = new Font("Segoe UI", 11F, FontStyle.Bold);
            btnConfirmar.ForeColor = Color.White;
            btnConfirmar.Location = new Point(272, 196);
            btnConfirmar.Name = "btnConfirmar";
            btnConfirmar.Size = new Size(204, 44);
            btnConfirmar.TabIndex = 1;
            btnConfirmar.Text = "✓  Confirmar";
            btnConfirmar.UseVisualStyleBackColor = false;
            btnConfirmar.Click += BtnConfirmar_Click;

            // ── btnSemIdent ────────────────────────────────────────────────
            btnSemIdent.BackColor = Color.FromArgb(127, 140, 141);
            btnSemIdent.FlatAppearance.BorderSize = 0;
            btnSemIdent.FlatStyle = FlatStyle.Flat;
            btnSemIdent.Font = new Font("Segoe UI", 10F);
            btnSemIdent.ForeColor = Color.White;
            btnSemIdent.Location = new Point(20, 196);
            btnSemIdent.Name = "btnSemIdent";
            btnSemIdent.Size = new Size(204, 44);
            btnSemIdent.TabIndex = 2;
            btnSemIdent.Text = "Sem identificação →";
            btnSemIdent.UseVisualStyleBackColor = false;
            btnSemIdent.Click += BtnSemIdentificacao_Click;

            // ── FormInformarCpf ────────────────────────────────────────────
            AcceptButton = btnConfirmar;
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            BackColor = Color.FromArgb(248, 249, 250);
            CancelButton = btnSemIdent;
            ClientSize = new Size(496, 258);
            Controls.AddRange(new Control[] { panelTopo, lblCampo, txtCpfCnpj, lblFeedback, btnConfirmar, btnSemIdent });
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FormInformarCpf";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Identificar Consumidor — NFCe";
            Load += FormInformarCpf_Load;
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion
    }
}
