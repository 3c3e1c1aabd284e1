/*
 * Modal dialog that asks for an authorization password before an operation and allows up to three
 * wrong attempts. The static Autorizar entry point opens it modally and turns its DialogResult
 * into a bool. Each failure clears the box and counts down. The third failure disables input and
 * closes the dialog with false after a short delay.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace PDV.Desktop.Wpf
{
    public partial class SenhaAutorizacaoDialog : Window
    {
        private const int MAX_TENTATIVAS = 3;

        private readonly string _senhaCorreta;
        private int _tentativas;

        public SenhaAutorizacaoDialog(string operacao, string senhaConfigurada)
        {
            // A null configured password becomes empty, so the comparison in ValidarSenha never
            // meets null.
            _senhaCorreta = senhaConfigurada ?? string.Empty;
            InitializeComponent();

            LblDescricao.Text = operacao;
            AtualizarTentativas();

            Loaded += (s, e) => TxtSenha.Focus();
        }

        /// <summary>
        /// Exibe o dialog e valida contra a senha configurada.
        /// Se a senha configurada for vazia, retorna true sem exibir nada.
        /// </summary>
        public static bool Autorizar(Window owner, string operacao, string senhaConfigurada)
        {
            // The dialog is also skipped when the configured password holds only whitespace.
            if (string.IsNullOrWhiteSpace(senhaConfigurada))
                return true;

            var dialog = new SenhaAutorizacaoDialog(operacao, senhaConfigurada)
            {
                Owner = owner,
                ShowInTaskbar = false,
            };

            return dialog.ShowDialog() == true;
        }

        private void TxtSenha_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                ValidarSenha();
            }
            else if (e.Key == Key.Escape)
            {
                DialogResult = false;
                e.Handled = true;
            }
            else
            {
                LblErro.Visibility = Visibility.Collapsed;
            }
        }

        private void Confirmar_Click(object sender, RoutedEventArgs e)
        {
            ValidarSenha();
        }

        private void Cancelar_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void ValidarSenha()
        {
            // The typed password is trimmed and then compared exactly, so leading or trailing
            // spaces typed by the user are ignored but letter case matters.
            if (TxtSenha.Password.Trim() == _senhaCorreta)
            {
                DialogResult = true;
                return;
            }

            _tentativas++;
            TxtSenha.Clear();
            TxtSenha.Focus();

            // After the third failure, both inputs are disabled and closing is scheduled on a
            // delayed task. Its continuation runs off the UI thread, which is why setting
            // DialogResult goes through the dispatcher.
            if (_tentativas >= MAX_TENTATIVAS)
            {
                LblErro.Text = "Número máximo de tentativas atingido.";
                LblErro.Visibility = Visibility.Visible;
                BtnConfirmar.IsEnabled = false;
                TxtSenha.IsEnabled = false;

                // Fecha após 1,5s para o usuário ler a mensagem
                _ = Task.Delay(1500).ContinueWith(_ =>
                    Dispatcher.Invoke(() => DialogResult = false));
            }
            else
            {
                AtualizarTentativas();
                LblErro.Text = "Senha incorreta. Tente novamente.";
                LblErro.Visibility = Visibility.Visible;
            }
        }

        private void AtualizarTentativas()
        {
            // The count starts at 3 and shows 2 and then 1 after the first and second wrong
            // attempts. The third failure replaces the countdown with the limit message and leaves
            // the count unchanged.
            var restantes = MAX_TENTATIVAS - _tentativas;
            LblTentativas.Text = $"Tentativas restantes: {restantes}";
        }
    }
}
