/*
 * Code-behind for a window where a cashier looks up a customer's open invoices and records their
 * payment. A view model built from the database helper holds the state and runs the queries. This
 * class passes the grid selection, the confirmation and the keyboard shortcuts to it. The view
 * model reports back through two events: messages, shown as error or information dialogs, and
 * reload requests, which rerun the query.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PDV.Core.Infrastructure.Data;

namespace PDV.Desktop.Wpf
{
    public partial class RecebimentoContasWindow : Window
    {
        private readonly RecebimentoContasViewModel _vm;

        public RecebimentoContasWindow(DatabaseHelper dbHelper)
        {
            InitializeComponent();
            _vm = new RecebimentoContasViewModel(dbHelper);
            _vm.Mensagem += OnMensagem;
            _vm.RecarregarSolicitado += OnRecarregar;
            DataContext = _vm;

            Loaded += (_, _) => CbxCliente.Focus();
        }

        private void OnMensagem(string titulo, string mensagem, bool erro)
        {
            if (erro) DialogHelper.Erro(this, titulo, mensagem);
            else DialogHelper.Informacao(this, titulo, mensagem);
        }

        /// <summary>
        /// The returned task is discarded so the event handler can stay synchronous, and the reload
        /// runs without being awaited.
        /// </summary>
        private void OnRecarregar() => _ = _vm.ConsultarAsync();

        private async void Consultar_Click(object sender, RoutedEventArgs e)
        {
            await _vm.ConsultarAsync();
        }

        private void Faturas_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Passes a copied list of every selected row so the view model can recompute the
            // amount to receive and the selection flag that gates F10.
            _vm.AtualizarSelecao(GridFaturas.SelectedItems.Cast<FaturaLinha>().ToList());
        }

        private async void Receber_Click(object sender, RoutedEventArgs e)
        {
            var selecionadas = GridFaturas.SelectedItems.Cast<FaturaLinha>().ToList();
            if (selecionadas.Count == 0) return;

            // With no payment method chosen, falls back to code "01" named "Dinheiro", so the
            // confirmation text and the receipt always carry a method.
            var forma = (CbxForma.SelectedItem as FormaRecebimentoItem)
                        ?? new FormaRecebimentoItem { Codigo = "01", Nome = "Dinheiro" };

            var qtd = selecionadas.Count == 1 ? "1 conta" : $"{selecionadas.Count} contas";
            if (!DialogHelper.Confirmar(this, "Confirmar recebimento",
                $"Receber {qtd} de {_vm.ClienteNome}?\n\nValor: {_vm.ValorReceber}\nForma: {forma.Nome}\nData: {_vm.DataRecebimento:dd/MM/yyyy}",
                "Receber", "Cancelar"))
                return;

            await _vm.ReceberAsync(selecionadas, forma);
        }

        private void Fechar_Click(object sender, RoutedEventArgs e) => Close();

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // F10 arrives as Key.System, so the real key is read from SystemKey; without this the
            // F10 branch would never match.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;

            if (key == Key.F5)
            {
                Consultar_Click(sender, e);
                e.Handled = true;
                return;
            }
            if (key == Key.F10)
            {
                // F10 is swallowed even when nothing is selected, so it never reaches the window's
                // default system-key handling.
                if (_vm.TemSelecao) Receber_Click(sender, e);
                e.Handled = true;
                return;
            }
            // Ctrl+A selects all only when the grid has rows, and it moves focus to the grid so
            // the selection is visible.
            if (e.Key == Key.A && Keyboard.Modifiers == ModifierKeys.Control && GridFaturas.Items.Count > 0)
            {
                GridFaturas.SelectAll();
                GridFaturas.Focus();
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Escape)
            {
                Close();
                e.Handled = true;
            }
        }
    }
}
