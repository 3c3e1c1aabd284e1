/*
 * Asks for a technical password and closes with DialogResult true only when the hash of the typed
 * text equals a hash loaded once in the constructor, either from the SenhaTecnica:Hash setting or
 * from the factory default. Two input boxes, a masked one and a visible one, are kept in sync by
 * the show-password checkbox, and SenhaDigitada reads whichever one is active. Each wrong attempt
 * raises a counter, and the label shows how many attempts remain. When the limit is reached, the
 * inputs are disabled and the dialog closes with false after two seconds.
 */
using System.Windows;
using System.Windows.Input;
using PDV.Core.Infrastructure.Configuration;

namespace PDV.Desktop.Wpf
{
    public partial class SenhaTecnicaDialog : Window
    {
        // Senha padrão de fábrica: só é aplicada enquanto o hash configurado estiver vazio.
        private const string SENHA_PADRAO_FABRICA = "<senha-padrao-de-fabrica>";
        /// <summary>
        /// Starting from five, the label reads 5/5 and then 4/5, and it switches to the Error brush
        /// once two or fewer remain, which happens after the third failure.
        /// </summary>
        private const int MAX_TENTATIVAS = 5;

        /// <summary>
        /// Read only once, so changes to the settings while the dialog is open are not picked up.
        /// </summary>
        private readonly string _hashConfigurado;
        private int _tentativas;

        public SenhaTecnicaDialog()
        {
            InitializeComponent();
            _hashConfigurado = CarregarHash();

            // Runs after loading so the label shows the full count and the masked box has focus
            // before any attempt.
            Loaded += (s, e) =>
            {
                AtualizarTentativas();
                TxtSenha.Focus();
            };
        }

        /// <summary>
        /// Carrega o hash da senha técnica do appsettings.json.
        /// Se não houver configuração, usa o hash da senha padrão.
        /// </summary>
        private static string CarregarHash()
        {
            try
            {
                var config = AppSettingsManager.Carregar();
                var hash = config?["SenhaTecnica"]?["Hash"]?.ToString();

                if (string.IsNullOrWhiteSpace(hash))
                    return SenhaTecnica.GerarHash(SENHA_PADRAO_FABRICA);

                return hash;
            }
            catch
            {
                // Any failure while loading the configuration yields an empty hash, which no typed password matches.
                return string.Empty;
            }
        }

        private string SenhaDigitada =>
            ChkMostrar.IsChecked == true ? TxtSenhaVisivel.Text : TxtSenha.Password;

        private void Validar()
        {
            // The hash is taken before the boxes are cleared, because clearing them first would
            // hash empty text.
            var hashDigitado = SenhaTecnica.GerarHash(SenhaDigitada);

            TxtSenha.Clear();
            TxtSenhaVisivel.Clear();
            TxtSenha.Focus();

            if (hashDigitado == _hashConfigurado)
            {
                DialogResult = true;
                return;
            }

            _tentativas++;
            AtualizarTentativas();

            if (_tentativas >= MAX_TENTATIVAS)
            {
                LblErro.Text = "Acesso bloqueado. Número máximo de tentativas atingido.";
                LblErro.Visibility = Visibility.Visible;
                BtnConfirmar.IsEnabled = false;
                TxtSenha.IsEnabled = false;
                TxtSenhaVisivel.IsEnabled = false;

                // The continuation runs off the UI thread, so Dispatcher.Invoke sets DialogResult
                // on the UI thread, which closes the modal window.
                _ = System.Threading.Tasks.Task.Delay(2000).ContinueWith(_ =>
                    Dispatcher.Invoke(() => DialogResult = false));
            }
            else
            {
                LblErro.Text = "Senha técnica incorreta. Acesso negado.";
                LblErro.Visibility = Visibility.Visible;
            }
        }

        private void AtualizarTentativas()
        {
            var restantes = MAX_TENTATIVAS - _tentativas;
            LblTentativas.Text = $"Tentativas restantes: {restantes}/{MAX_TENTATIVAS}";
            LblTentativas.Foreground = (System.Windows.Media.Brush)FindResource(
                restantes <= 2 ? "Error" : "Muted");
        }

        private void ChkMostrar_Changed(object sender, RoutedEventArgs e)
        {
            // The text is copied before the boxes are swapped, so what was typed carries over to
            // the box that becomes visible.
            if (ChkMostrar.IsChecked == true)
            {
                TxtSenhaVisivel.Text = TxtSenha.Password;
                TxtSenha.Visibility = Visibility.Collapsed;
                TxtSenhaVisivel.Visibility = Visibility.Visible;
                TxtSenhaVisivel.Focus();
            }
            else
            {
                TxtSenha.Password = TxtSenhaVisivel.Text;
                TxtSenhaVisivel.Visibility = Visibility.Collapsed;
                TxtSenha.Visibility = Visibility.Visible;
                TxtSenha.Focus();
            }
        }

        private void Confirmar_Click(object sender, RoutedEventArgs e) => Validar();
        private void Cancelar_Click(object sender, RoutedEventArgs e) => DialogResult = false;

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Handled in PreviewKeyDown so Enter and Escape act from either input box and do not
            // reach the focused control.
            if (e.Key == Key.Enter)
            {
                Validar();
                e.Handled = true;
            }
            if (e.Key == Key.Escape)
            {
                DialogResult = false;
                e.Handled = true;
            }
        }
    }
}
