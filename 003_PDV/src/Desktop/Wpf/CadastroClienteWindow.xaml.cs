using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using PDV.Core.Infrastructure.Data;

namespace PDV.Desktop.Wpf
{
    /// <summary>
    /// Janela independente de gestão de clientes: lista todos os clientes com busca
    /// incremental e permite incluir, consultar, alterar e excluir. Abre a tela de ficha
    /// (<see cref="ClienteDetalheDialog"/>) a partir do botão "Novo"/"Editar", de um duplo
    /// clique numa linha ou do Enter.
    /// </summary>
    public partial class CadastroClienteWindow : Window
    {
        private readonly ClientesViewModel _vm;

        public CadastroClienteWindow(DatabaseHelper dbHelper)
        {
            InitializeComponent();
            _vm = new ClientesViewModel(dbHelper);
            _vm.PropertyChanged += Vm_PropertyChanged;
            DataContext = _vm;

            // Loading runs after the window is shown so a load failure can use this window as the
            // owner of the error dialog, and the filter box can only take focus once it is in the
            // visual tree.
            Loaded += (_, _) =>
            {
                Carregar();
                TxtFiltro.Focus();
            };
            PreviewKeyDown += Window_PreviewKeyDown;
        }

        // Quando a coleção muda, a grade recebe a nova lista e reaplica a ordenação
        // visual da coluna que estava ativa.
        private void Vm_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(ClientesViewModel.Clientes))
            {
                return;
            }

            // The sort state has to be read before ItemsSource is replaced, because assigning a
            // new list resets the column sort and clears SortDirection.
            var colunaAtiva = GridClientes.Columns.FirstOrDefault(c => c.SortDirection != null);
            var sentido = colunaAtiva?.SortDirection;

            GridClientes.ItemsSource = _vm.Clientes;

            if (colunaAtiva != null && sentido != null)
            {
                // Re-adding the SortDescription is what reorders the new rows; setting
                // SortDirection again only restores the arrow shown in the column header.
                GridClientes.Items.SortDescriptions.Add(
                    new System.ComponentModel.SortDescription(colunaAtiva.SortMemberPath, sentido.Value));
                colunaAtiva.SortDirection = sentido;
            }
        }

        private void Carregar()
        {
            try
            {
                _vm.Carregar();
            }
            catch (Exception ex)
            {
                // Carregar in the view model wraps every failure in InvalidOperationException, so
                // the message shown here already carries the context prefix.
                DialogHelper.Erro(this, "Clientes", ex.Message);
            }
        }

        // ----------------------------- eventos de tela -----------------------------

        private void AbrirDetalhe(ClienteItem? item)
        {
            var dialogo = new ClienteDetalheDialog(_vm.Db, item?.Cliente, item?.PendenteEnvio ?? false) { Owner = this };
            if (dialogo.ShowDialog() != true)
            {
                return;
            }

            // Recarrega e reposiciona na linha aberta.
            var idSelecionado = item?.Cliente.Id;
            Carregar();
            // Aviso is set after Carregar so a successful save or delete message shows over the
            // refreshed list.
            _vm.Aviso = dialogo.Resultado ?? string.Empty;

            if (idSelecionado is { } id)
            {
                var alvo = _vm.Clientes.FirstOrDefault(c => c.Cliente.Id == id);
                if (alvo != null)
                {
                    GridClientes.SelectedItem = alvo;
                    GridClientes.ScrollIntoView(alvo);
                }
            }
        }

        private void Novo_Click(object sender, RoutedEventArgs e) => AbrirDetalhe(null);

        private void EditarLinha_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is ClienteItem item)
            {
                AbrirDetalhe(item);
            }
        }

        private void Linha_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is ClienteItem item)
            {
                AbrirDetalhe(item);
                e.Handled = true;
            }
        }

        private void GridClientes_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && GridClientes.SelectedItem is ClienteItem item)
            {
                AbrirDetalhe(item);
                e.Handled = true;
            }
        }

        private void LimparBusca_Click(object sender, RoutedEventArgs e)
        {
            _vm.Filtro = string.Empty;
            _vm.AplicarAgora();
            TxtFiltro.Focus();
        }

        private void Fechar_Click(object sender, RoutedEventArgs e) => Close();

        // Enter aplica a busca na hora e abre o cliente quando há um único resultado;
        // a seta para baixo leva o foco à primeira linha da grade.
        private void TxtFiltro_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                _vm.AplicarAgora();
                // Enter opens the record only when exactly one customer matches; with zero or
                // several matches it only applies the filter.
                if (_vm.Clientes.Count == 1)
                {
                    AbrirDetalhe(_vm.Clientes[0]);
                }

                e.Handled = true;
            }
            else if (e.Key == Key.Down && GridClientes.Items.Count > 0)
            {
                GridClientes.SelectedIndex = 0;
                // UpdateLayout forces the row containers to be generated; without it
                // ContainerFromIndex can return null and the focus stays in the filter box.
                GridClientes.UpdateLayout();

                // `SelectedIndex` apenas seleciona a linha; ela precisa receber o foco de
                // teclado para que as teclas seguintes atuem sobre a grade.
                if (GridClientes.ItemContainerGenerator.ContainerFromIndex(0) is UIElement linha)
                {
                    linha.Focus();
                }

                e.Handled = true;
            }
        }

        /// <summary>Novo: Ctrl+N · Voltar: Esc (limpa a busca, ou fecha) · Pesquisar: Ctrl+F · Recarregar: F5.</summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.N when Keyboard.Modifiers == ModifierKeys.Control:
                    AbrirDetalhe(null);
                    e.Handled = true;
                    break;
                case Key.Escape:
                    // Esc first clears a non-empty search, so a second Esc is needed to close the
                    // window.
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
                case Key.F when Keyboard.Modifiers == ModifierKeys.Control:
                    TxtFiltro.Focus();
                    TxtFiltro.SelectAll();
                    e.Handled = true;
                    break;
                case Key.F5:
                    Carregar();
                    e.Handled = true;
                    break;
            }
        }
    }
}
