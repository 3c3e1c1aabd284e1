/*
 * Code-behind for a WPF window that lists quotes through OrcamentosViewModel, which is its
 * DataContext and reports messages through its Mensagem event. Grid selection, the search box,
 * mouse gestures and window-level key handling all lead to a small set of action handlers. Those
 * handlers either open NovoOrcamentoWindow as a modal dialog or call the view model. The _ocupado
 * flag is the shared state: DefinirOcupado sets it around conversion and deletion, and while it is
 * true the actions and shortcuts do nothing.
 */
using PDV.Core.Domain.Entities;
using PDV.Core.Infrastructure.Data;
using System.Windows;
using System.Windows.Input;
using Microsoft.Extensions.Configuration;

namespace PDV.Desktop.Wpf;

/// <summary>
/// Lista de orçamentos: filtros, navegação por teclado
/// (F2/F3/F4/F5, Del, Enter, Esc e o localizador por Ctrl+F).
/// </summary>
public partial class OrcamentosWindow : Window
{
    private readonly DatabaseHelper _dbHelper;
    private readonly IConfiguration _configuration;
    private readonly OrcamentosViewModel _vm;
    /// <summary>
    /// Written only by DefinirOcupado. While true, action handlers return early,
    /// Window_PreviewKeyDown ignores every key and the four row buttons are disabled.
    /// </summary>
    private bool _ocupado;

    public OrcamentosWindow(DatabaseHelper dbHelper, IConfiguration configuration)
    {
        InitializeComponent();
        _dbHelper = dbHelper;
        _configuration = configuration;
        _vm = new OrcamentosViewModel(dbHelper, configuration);
        // View model messages are shown as modal dialogs owned by this window, as an error or as
        // information depending on the flag.
        _vm.Mensagem += OnMensagem;
        DataContext = _vm;
        PreviewKeyDown += Window_PreviewKeyDown;
        // The first row is selected only after loading has been awaited, so the selection applies
        // to the loaded rows rather than an empty list.
        Loaded += async (_, _) =>
        {
            await _vm.CarregarAsync();
            if (_vm.Orcamentos.Count > 0) GridOrcamentos.SelectedIndex = 0;
            TxtBusca.Focus();
        };
    }

    private void OnMensagem(string titulo, string mensagem, bool erro)
    {
        if (erro) DialogHelper.Erro(this, titulo, mensagem);
        else DialogHelper.Informacao(this, titulo, mensagem);
    }

    private OrcamentoLocal? OrcamentoSelecionado()
        => (GridOrcamentos.SelectedItem as OrcamentoLinha)?.O;

    /// <summary>
    /// Keeps the Id rather than the row object because loading replaces the rows. For example, if
    /// Id 42 was selected and is still present after the reload, it is selected again. If it is
    /// gone, FirstOrDefault yields null and the selection is cleared.
    /// </summary>
    private async Task RecarregarAsync()
    {
        var idSel = OrcamentoSelecionado()?.Id;
        await _vm.CarregarAsync();
        if (idSel.HasValue)
            GridOrcamentos.SelectedItem = _vm.Orcamentos.FirstOrDefault(o => o.O.Id == idSel.Value);
    }

    /// <summary>
    /// Also called with null arguments from DefinirOcupado, so it must not use sender or e.
    /// </summary>
    private void Selecao_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        var algo = GridOrcamentos.SelectedItem != null && !_ocupado;
        BtnEditar.IsEnabled = algo;
        BtnImprimir.IsEnabled = algo;
        BtnConverter.IsEnabled = algo;
        BtnExcluir.IsEnabled = algo;
    }

    private void DefinirOcupado(bool ocupado)
    {
        _ocupado = ocupado;
        Cursor = ocupado ? Cursors.Wait : null;
        Selecao_Changed(null, null);
    }

    // ===== busca =====
    private void LimparBusca_Click(object sender, RoutedEventArgs e)
    {
        _vm.LimparBusca();
        TxtBusca.Focus();
    }

    /// <summary>
    /// Enter applies the filter at once, and when exactly one quote remains, it selects that quote
    /// and moves focus into the grid. Down also applies the filter, picks the first row if none is
    /// selected and moves focus into the grid, but only when the list already has rows.
    /// </summary>
    private void TxtBusca_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            _vm.AplicarAgora();
            if (_vm.Orcamentos.Count == 1)
            {
                GridOrcamentos.SelectedItem = _vm.Orcamentos[0];
                FocarLinhaSelecionada();
            }
            e.Handled = true;
        }
        else if (e.Key == Key.Down && _vm.Orcamentos.Count > 0)
        {
            _vm.AplicarAgora();
            if (GridOrcamentos.SelectedItem == null && _vm.Orcamentos.Count > 0)
                GridOrcamentos.SelectedIndex = 0;
            FocarLinhaSelecionada();
            e.Handled = true;
        }
    }

    private void FocarLinhaSelecionada()
    {
        if (GridOrcamentos.SelectedItem == null) return;
        // ScrollIntoView followed by UpdateLayout creates the row container, so ContainerFromItem
        // can find it. If no container is returned, focus falls back to the grid itself.
        GridOrcamentos.ScrollIntoView(GridOrcamentos.SelectedItem);
        GridOrcamentos.UpdateLayout();
        if (GridOrcamentos.ItemContainerGenerator.ContainerFromItem(GridOrcamentos.SelectedItem)
            is System.Windows.Controls.DataGridRow row)
        {
            row.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
        }
        else
        {
            GridOrcamentos.Focus();
        }
    }

    /// <summary>
    /// Selects the row under the right-click, so actions that follow work on that row and not the
    /// previous selection.
    /// </summary>
    private void Grid_RightClick(object sender, MouseButtonEventArgs e)
    {
        if (System.Windows.Controls.ItemsControl.ContainerFromElement(
                GridOrcamentos, e.OriginalSource as DependencyObject) is System.Windows.Controls.DataGridRow row)
            row.IsSelected = true;
    }

    private void Grid_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Only a double-click on a row opens the editor; clicks on headers or empty space are
        // ignored.
        if (System.Windows.Controls.ItemsControl.ContainerFromElement(
                GridOrcamentos, e.OriginalSource as DependencyObject) is System.Windows.Controls.DataGridRow)
            Editar_Click(sender, e);
    }

    // ===== ações =====
    private async void Atualizar_Click(object sender, RoutedEventArgs e) => await RecarregarAsync();

    private async void Novo_Click(object sender, RoutedEventArgs e)
    {
        if (_ocupado) return;
        // Passes null where Editar_Click passes the selected quote. After the dialog, it reloads
        // without restoring any selection.
        var wnd = new NovoOrcamentoWindow(_vm.Api, _dbHelper, null) { Owner = this };
        if (wnd.ShowDialog() == true)
            await _vm.CarregarAsync();
    }

    private async void Editar_Click(object sender, RoutedEventArgs e)
    {
        var o = OrcamentoSelecionado();
        if (o == null || _ocupado) return;
        var wnd = new NovoOrcamentoWindow(_vm.Api, _dbHelper, o) { Owner = this };
        if (wnd.ShowDialog() == true)
            await RecarregarAsync();
    }

    private void Imprimir_Click(object sender, RoutedEventArgs e)
    {
        var o = OrcamentoSelecionado();
        if (o != null && !_ocupado) _vm.Imprimir(o);
    }

    private async void Converter_Click(object sender, RoutedEventArgs e)
    {
        var o = OrcamentoSelecionado();
        if (o == null || _ocupado) return;
        // A blank company name shows "Consumidor Final" in the confirmation instead of
        // ClienteNome.
        var cliente = string.IsNullOrWhiteSpace(o.Cliente?.RazaoSocial) ? "Consumidor Final" : o.ClienteNome;
        if (!DialogHelper.Confirmar(this, "Converter em venda",
                $"Converter o orçamento {o.NumeroFormatado} em venda?\n\nCliente: {cliente}\nTotal: {o.TotalFormatado}",
                "Converter", "Cancelar", false))
            return;
        // The finally block clears the busy state even if the conversion throws, so the window
        // never stays locked.
        DefinirOcupado(true);
        try { await _vm.ConverterVendaAsync(o); }
        finally { DefinirOcupado(false); }
    }

    private async void Excluir_Click(object sender, RoutedEventArgs e)
    {
        var o = OrcamentoSelecionado();
        if (o == null || _ocupado) return;
        if (!DialogHelper.Confirmar(this, "Excluir orçamento",
                $"Excluir o orçamento {o.NumeroFormatado}?\n\nEsta ação não pode ser desfeita.",
                "Excluir", "Cancelar", true))
            return;
        DefinirOcupado(true);
        try { await _vm.ExcluirAsync(o); }
        finally { DefinirOcupado(false); }
    }

    private void Fechar_Click(object sender, RoutedEventArgs e) => Close();

    // ===== teclado (F2/F3/F4/F5, Del, Enter, Esc, Ctrl+F) no PreviewKeyDown =====
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (_ocupado) return;

        // Only plain Ctrl, with no other modifier, is checked. Ctrl+F goes to the search box, and
        // every other Ctrl combination returns here, so it never reaches the F-key switch.
        if (Keyboard.Modifiers == ModifierKeys.Control)
        {
            if (e.Key == Key.F)
            {
                TxtBusca.Focus();
                TxtBusca.SelectAll();
                e.Handled = true;
            }
            return;
        }

        // Delete and Enter are skipped while a text box has focus, so they keep their editing
        // meaning there.
        var emTexto = Keyboard.FocusedElement is System.Windows.Controls.TextBox;
        switch (e.Key)
        {
            // F2 to F5 are marked handled even when the called handler returns early because
            // nothing is selected.
            case Key.F2:
                Novo_Click(sender, e);
                e.Handled = true;
                break;
            case Key.F3:
                Editar_Click(sender, e);
                e.Handled = true;
                break;
            case Key.F4:
                Imprimir_Click(sender, e);
                e.Handled = true;
                break;
            case Key.F5:
                Converter_Click(sender, e);
                e.Handled = true;
                break;
            case Key.Delete:
                if (!emTexto)
                {
                    Excluir_Click(sender, e);
                    e.Handled = true;
                }
                break;
            case Key.Enter:
                // Enter on a focused button is left alone, so it activates that button instead of
                // opening the editor.
                if (emTexto || Keyboard.FocusedElement is System.Windows.Controls.Button) break;
                Editar_Click(sender, e);
                e.Handled = true;
                break;
            case Key.Escape:
                // While a date picker's drop-down is open, Escape is left to close it. Otherwise
                // the first Escape clears an active search and a later Escape closes the window.
                if (DtInicio.IsDropDownOpen || DtFim.IsDropDownOpen) break;
                if (_vm.TemBusca) _vm.LimparBusca();
                else Close();
                e.Handled = true;
                break;
        }
    }
}
