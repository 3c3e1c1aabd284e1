/*
 * Modal dialog that collects an opening cash amount and an optional note. The confirm button and
 * Enter both run the same validation. On success, the parsed value and trimmed note are exposed
 * through the properties, and DialogResult true closes the window. Otherwise an error is shown and
 * the value box is refocused. Escape or cancel closes with false.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace PDV.Desktop.Wpf
{
    /// <summary>Abertura de caixa com teclado fácil e valor inicial seguro.</summary>
    public partial class AbrirCaixaDialog : Window
    {
        public decimal ValorAbertura { get; private set; }

        public string Observacao { get; private set; } = string.Empty;

        public AbrirCaixaDialog()
        {
            InitializeComponent();
            // Focus and select-all wait for Loaded, so typing replaces the initial text at once.
            Loaded += (s, e) =>
            {
                TxtValor.Focus();
                TxtValor.SelectAll();
            };
        }

        private void Confirmar_Click(object sender, RoutedEventArgs e)
        {
            Confirmar();
        }

        private void Confirmar()
        {
            // Parsing is delegated to ValorDigitado.TentarLer; zero is accepted, while negative or
            // unparseable text shows the error.
            if (ValorDigitado.TentarLer(TxtValor.Text, out var valor) && valor >= 0)
            {
                ValorAbertura = valor;
                Observacao = TxtObservacao.Text.Trim();
                DialogResult = true;
                return;
            }

            LblErro.Text = "Informe um valor válido. Exemplo: 100,00";
            LblErro.Visibility = Visibility.Visible;
            TxtValor.Focus();
            TxtValor.SelectAll();
        }

        private void Cancelar_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                Confirmar();
                return;
            }

            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                DialogResult = false;
                return;
            }

            // Any other key hides the error label, so it disappears as soon as the user starts
            // correcting the value.
            LblErro.Visibility = Visibility.Collapsed;
        }
    }
}
