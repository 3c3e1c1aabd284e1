/*
 * Modal password prompt that authorizes a named operation before the caller proceeds. The hiding
 * ShowDialog overloads return OK without showing anything when the configured password is blank;
 * otherwise Enter or the confirm button runs ValidarSenha, which compares the input and counts
 * failures in _tentativas. On the third failure the inputs lock and the dialog closes itself with
 * Cancel after a short delay. Escape, the cancel button and the close button all return Cancel.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PDV.Desktop.Forms.Floating
{
    /// <summary>
    /// Janela flutuante de solicitação de senha de autorização.
    /// </summary>
    public class FormSenhaAutorizacao : FormLayoutPadrao
    {
        private readonly string _senhaCorreta;
        private readonly string _operacao;
        private int _tentativas;
        /// <summary>
        /// Shared by ValidarSenha, AtualizarTentativas and the initial label text in
        /// InitializeComponent.
        /// </summary>
        private const int MAX_TENTATIVAS = 3;

        // Componentes visuais
        private Panel pnlTopo;
        private Label lblTitulo;
        private Label lblIcone;
        private Panel pnlCorpo;
        private Label lblDescricao;
        private Label lblSenhaLabel;
        private TextBox txtSenha;
        private Button btnConfirmar;
        private Button btnCancelar;
        private Label lblErro;
        private Label lblTentativas;

        public FormSenhaAutorizacao(string operacao, string senhaConfigurada)
        {
            _operacao = operacao;
            _senhaCorreta = senhaConfigurada;
            InitializeComponent();
        }

        /// <summary>
        /// Because these hide rather than override, the blank-password shortcut applies only when
        /// called through a FormSenhaAutorizacao reference, not through a Form reference.
        /// </summary>
        public new DialogResult ShowDialog()
        {
            if (string.IsNullOrWhiteSpace(_senhaCorreta))
                return DialogResult.OK;
            return base.ShowDialog();
        }

        public new DialogResult ShowDialog(IWin32Window owner)
        {
            if (string.IsNullOrWhiteSpace(_senhaCorreta))
                return DialogResult.OK;
            return base.ShowDialog(owner);
        }

        private void FormSenhaAutorizacao_Load(object sender, EventArgs e)
        {
            lblTitulo.Text = _operacao;
            lblDescricao.Text = $"Digite a senha de autorização para:\n{_operacao}";
            AtualizarTentativas();
            txtSenha.Focus();
        }

        private void BtnConfirmar_Click(object sender, EventArgs e) => ValidarSenha();

        private void TxtSenha_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                ValidarSenha();
            }
            else if (e.KeyCode == Keys.Escape)
            {
                DialogResult = DialogResult.Cancel;
                Close();
            }
            lblErro.Visible = false;
        }

        private void BtnCancelar_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        private void ValidarSenha()
        {
            // Leading and trailing spaces are ignored, but the comparison with == is ordinal and
            // case-sensitive.
            string senhaDigitada = txtSenha.Text.Trim();

            if (senhaDigitada == _senhaCorreta)
            {
                DialogResult = DialogResult.OK;
                Close();
            }
            else
            {
                _tentativas++;
                txtSenha.Clear();
                txtSenha.Focus();

                // With a limit of 3, the first two failures show the retry message and the third
                // reaches this branch.
                if (_tentativas >= MAX_TENTATIVAS)
                {
                    lblErro.Text = "⛔ Número máximo de tentativas atingido.";
                    lblErro.Visible = true;
                    btnConfirmar.Enabled = false;
                    txtSenha.Enabled = false;

                    // The continuation runs on a thread-pool thread, so Invoke marshals the close
                    // back onto the UI thread.
                    Task.Delay(1500).ContinueWith(_ =>
                    {
                        Invoke(new Action(() =>
                        {
                            DialogResult = DialogResult.Cancel;
                            Close();
                        }));
                    });
                }
                else
                {
                    AtualizarTentativas();
                    lblErro.Text = "❌ Senha incorreta. Tente novamente.";
                    lblErro.Visible = true;
                    EfeitoShake();
                }
            }
        }

        private void AtualizarTentativas()
        {
            // Example: after two failures, restantes is 3 - 2 = 1, so the label turns red.
            int restantes = MAX_TENTATIVAS - _tentativas;
            lblTentativas.Text = $"Tentativas restantes: {restantes}";
            lblTentativas.ForeColor = restantes <= 1 ? Color.Red : Color.DimGray;
        }

        /// <summary>
        /// The async void method yields on each 30 ms delay. Nine offsets give a shake of about 270
        /// ms without blocking input. The final assignment restores the exact starting position.
        /// </summary>
        private async void EfeitoShake()
        {
            int originalLeft = txtSenha.Left;
            int[] offsets = { -5, 5, -4, 4, -3, 3, -2, 2, 0 };
            foreach (var offset in offsets)
            {
                txtSenha.Left = originalLeft + offset;
                await Task.Delay(30);
            }
            txtSenha.Left = originalLeft;
        }

        #region Designer

        /// <summary>
        /// btnCancelar sets DialogResult.Cancel both as its button property and in its Click
        /// handler, and it is also the form's CancelButton.
        /// </summary>
        private void InitializeComponent()
        {
            SuspendLayout();

            // --- Configurações do Form ---
            Text = "Autorização";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(380, 300);
            BackColor = Color.White;
            KeyPreview = true;
            Load += FormSenhaAutorizacao_Load;

            Paint += (s, e) =>
            {
                using var pen = new Pen(Color.FromArgb(200, 200, 200), 1);
                e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
            };

            // --- Painel topo vermelho ---
            pnlTopo = new Panel
            {
                Dock = DockStyle.Top,
                Height = 70,
                BackColor = Color.FromArgb(220, 53, 69)
            };

            lblIcone = new Label
            {
                Text = "🔒",
                Font = new Font("Segoe UI Emoji", 22F),
                ForeColor = Color.White,
                AutoSize = false,
                Size = new Size(50, 60),
                Location = new Point(15, 5),
                TextAlign = ContentAlignment.MiddleCenter
            };

            lblTitulo = new Label
            {
                Text = "Autorização",
                Font = new Font("Segoe UI", 14F, FontStyle.Bold),
                ForeColor = Color.White,
                AutoSize = false,
                Size = new Size(290, 60),
                Location = new Point(68, 5),
                TextAlign = ContentAlignment.MiddleLeft
            };

            pnlTopo.Controls.Add(lblIcone);
            pnlTopo.Controls.Add(lblTitulo);

            // Botão fechar
            var btnFechar = new Button
            {
                Text = "✕",
                Font = new Font("Segoe UI", 10F),
                ForeColor = Color.White,
                BackColor = Color.Transparent,
                FlatStyle = FlatStyle.Flat,
                Size = new Size(30, 30),
                Location = new Point(Width - 40, 5),
                Cursor = Cursors.Hand,
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                TabStop = false
            };
            btnFechar.FlatAppearance.BorderSize = 0;
            btnFechar.Click += BtnCancelar_Click;
            pnlTopo.Controls.Add(btnFechar);

            // --- Painel corpo ---
            pnlCorpo = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White,
                Padding = new Padding(20)
            };

            lblDescricao = new Label
            {
                Text = "Digite a senha de autorização:",
                Font = new Font("Segoe UI", 10F),
                ForeColor = Color.FromArgb(60, 60, 60),
                AutoSize = false,
                Size = new Size(340, 45),
                Location = new Point(20, 10),
                TextAlign = ContentAlignment.TopLeft
            };

            lblSenhaLabel = new Label
            {
                Text = "Senha:",
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                ForeColor = Color.FromArgb(80, 80, 80),
                AutoSize = true,
                Location = new Point(20, 62)
            };

            txtSenha = new TextBox
            {
                PasswordChar = '●',
                Font = new Font("Segoe UI", 14F),
                Location = new Point(20, 82),
                Size = new Size(340, 35),
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.FromArgb(248, 249, 250)
            };
            txtSenha.KeyDown += TxtSenha_KeyDown;

            lblErro = new Label
            {
                Text = "❌ Senha incorreta.",
                Font = new Font("Segoe UI", 9F),
                ForeColor = Color.Red,
                AutoSize = false,
                Size = new Size(340, 20),
                Location = new Point(20, 122),
                Visible = false
            };

            lblTentativas = new Label
            {
                Text = $"Tentativas restantes: {MAX_TENTATIVAS}",
                Font = new Font("Segoe UI", 8F),
                ForeColor = Color.DimGray,
                AutoSize = false,
                Size = new Size(340, 18),
                Location = new Point(20, 144)
            };

            // Botões
            btnCancelar = new Button
            {
                Text = "Cancelar [ESC]",
                Font = new Font("Segoe UI", 10F),
                Size = new Size(150, 40),
                Location = new Point(20, 175),
                BackColor = Color.FromArgb(108, 117, 125),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                DialogResult = DialogResult.Cancel
            };
            btnCancelar.FlatAppearance.BorderSize = 0;
            btnCancelar.Click += BtnCancelar_Click;

            btnConfirmar = new Button
            {
                Text = "Confirmar [ENTER]",
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                Size = new Size(165, 40),
                Location = new Point(195, 175),
                BackColor = Color.FromArgb(220, 53, 69),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand
            };
            btnConfirmar.FlatAppearance.BorderSize = 0;
            btnConfirmar.Click += BtnConfirmar_Click;

            pnlCorpo.Controls.AddRange(new Control[]
            {
                lblDescricao, lblSenhaLabel, txtSenha,
                lblErro, lblTentativas,
                btnCancelar, btnConfirmar
            });

            Controls.Add(pnlCorpo);
            Controls.Add(pnlTopo);

            AcceptButton = btnConfirmar;
            CancelButton = btnCancelar;
            ResumeLayout(false);
        }

        #endregion
    }
}
