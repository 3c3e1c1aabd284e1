/*
 * Asks for a free price for one product. It shows the product name, prefills a suggested price
 * and, on confirmation, exposes the checked value through Preco with DialogResult true. Enter and
 * Escape are handled both at window level and in the price box, and the Confirm and Cancel buttons
 * lead to the same two paths.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace PDV.Desktop.Wpf
{
    public partial class PrecoLivreDialog : Window
    {
        /// <summary>
        /// Set only by Confirmar, so it holds a meaningful value only after the dialog returns
        /// true.
        /// </summary>
        public decimal Preco { get; private set; }

        public PrecoLivreDialog(string nomeProduto, decimal precoSugerido)
        {
            InitializeComponent();

            LblTitulo.Text = string.IsNullOrWhiteSpace(nomeProduto) ? "Produto Diversos" : nomeProduto;
            // A suggested price of zero or less leaves the box empty instead of showing 0.
            TxtPreco.Text = precoSugerido > 0m ? ValorDigitado.Formatar(precoSugerido) : string.Empty;

            // Focus and selection wait for Loaded, so the first keystroke replaces the prefilled
            // price.
            Loaded += (s, e) =>
            {
                TxtPreco.Focus();
                TxtPreco.SelectAll();
            };
        }

        private void TxtPreco_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                e.Handled = true;
                Confirmar();
            }
            else if (e.Key == Key.Escape)
            {
                e.Handled = true;
                DialogResult = false;
            }
            else
            {
                // Any other key hides the error message left by the last failed confirmation.
                LblErro.Visibility = Visibility.Collapsed;
            }
        }

        private void Confirmar_Click(object sender, RoutedEventArgs e) => Confirmar();

        private void Cancelar_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                e.Handled = true;
                Confirmar();
            }
            else if (e.Key == Key.Escape)
            {
                e.Handled = true;
                DialogResult = false;
            }
        }

        private void Confirmar()
        {
            // Text that does not parse and values of zero or below both keep the dialog open, show
            // the message and reselect the box.
            if (!ValorDigitado.TentarLer(TxtPreco.Text, out var preco) || preco <= 0m)
            {
                LblErro.Text = "Informe um preço válido maior que zero.";
                LblErro.Visibility = Visibility.Visible;
                TxtPreco.Focus();
                TxtPreco.SelectAll();
                return;
            }

            // Rounded to two decimals, so 3.456 becomes 3.46. Setting DialogResult then closes a
            // dialog opened with ShowDialog.
            Preco = Math.Round(preco, 2);
            DialogResult = true;
        }
    }
}
