/*
 * Hosts the product query window over a ProdutosViewModel. It loads the data when the window
 * opens, reports load errors in a dialog, and maps keys to search, reload and close. Each time the
 * view model publishes a new Produtos list, the grid receives it and keeps the column sort the
 * user chose.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PDV.Core.Infrastructure.Data;

namespace PDV.Desktop.Wpf
{
    public partial class ProdutosWindow : Window
    {
        private readonly ProdutosViewModel _vm;

        public ProdutosWindow(DatabaseHelper dbHelper)
        {
            InitializeComponent();
            _vm = new ProdutosViewModel(dbHelper);
            _vm.PropertyChanged += Vm_PropertyChanged;
            DataContext = _vm;

            Loaded += (_, _) =>
            {
                Carregar();
                TxtFiltro.Focus();
            };
            PreviewKeyDown += Window_PreviewKeyDown;
        }

        private void Carregar()
        {
            // View-model load failures are shown to the user instead of escaping the event
            // handler.
            try { _vm.Carregar(); }
            catch (Exception ex) { DialogHelper.Erro(this, "Produtos", ex.Message); }
        }

        private void Vm_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(ProdutosViewModel.Produtos)) return;
            // The sorted column and its direction are read before ItemsSource is replaced. They
            // are then added back as a sort description and a column arrow, so a new filter result
            // keeps the user's sort.
            var ordenacao = GridProdutos.Columns.FirstOrDefault(c => c.SortDirection != null);
            var direcao = ordenacao?.SortDirection;
            GridProdutos.ItemsSource = _vm.Produtos;
            if (ordenacao != null && direcao != null)
            {
                GridProdutos.Items.SortDescriptions.Add(new SortDescription(ordenacao.SortMemberPath, direcao.Value));
                ordenacao.SortDirection = direcao;
            }
        }

        private void Atualizar_Click(object sender, RoutedEventArgs e)
        {
            // Filters are cleared first and the reload then applies them, because LimparFiltros
            // does not filter by itself.
            _vm.LimparFiltros();
            Carregar();
        }

        private void LimparBusca_Click(object sender, RoutedEventArgs e)
        {
            _vm.Filtro = string.Empty;
            // Applies at once instead of waiting for the debounce that setting Filtro started.
            _vm.AplicarAgora();
            TxtFiltro.Focus();
        }

        private void Fechar_Click(object sender, RoutedEventArgs e) => Close();

        private void TxtFiltro_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                _vm.AplicarAgora();
                e.Handled = true;
            }
            else if (e.Key == Key.Down && GridProdutos.Items.Count > 0)
            {
                GridProdutos.SelectedIndex = 0;
                GridProdutos.Focus();
                e.Handled = true;
            }
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.F:
                    if (Keyboard.Modifiers == ModifierKeys.Control)
                    {
                        TxtFiltro.Focus();
                        TxtFiltro.SelectAll();
                        e.Handled = true;
                    }
                    break;
                case Key.F5:
                    // F5 reloads but keeps the current filters, unlike the refresh button.
                    Carregar();
                    e.Handled = true;
                    break;
                case Key.Escape:
                    // Escape first clears an active search and closes the window only when the
                    // search is already empty.
                    if (!string.IsNullOrEmpty(_vm.Filtro))
                    {
                        LimparBusca_Click(sender, e);
                    }
                    else
                    {
                        Close();
                    }
                    e.Handled = true;
                    break;
            }
        }
    }
}
