/*
 * Shows a dialog for moving either a whole comanda to a free table or selected items to a table
 * that already has an open comanda, with tab 0 choosing the first mode and the other tab the
 * second. The constructor splits the tables into free and open lists, leaving out the active
 * comanda's own table. The search box filters both lists through AplicarBusca. On confirmation,
 * Transferir_Click fills MoverComandaInteira, MesaDestino and ItemIdsSelecionados and sets
 * DialogResult to true, and the caller reads these properties after ShowDialog.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PDV.Core.Domain.Entities;

namespace PDV.Desktop.Wpf;

public partial class TransferirMesaDialog : Window
{
    /// <summary>
    /// The pt-BR comparer is used with IgnoreCase and IgnoreNonSpace in Corresponde, so the search
    /// ignores case and accents.
    /// </summary>
    private static readonly CompareInfo Comparador =
        CultureInfo.GetCultureInfo("pt-BR").CompareInfo;

    private readonly Comanda _comandaAtiva;
    private readonly List<Mesa> _mesas;
    private readonly IReadOnlyList<Comanda> _comandasAbertas;

    /// <summary>
    /// These hold the full lists. AplicarBusca filters new lists from them, and the empty-list
    /// messages check these full counts to tell "no table at all" apart from "nothing matched".
    /// </summary>
    private List<MesaDestinoItem> _livres = new();
    private List<MesaDestinoItem> _abertas = new();

    public bool MoverComandaInteira { get; private set; }
    public List<int> ItemIdsSelecionados { get; private set; } = new();
    public Mesa? MesaDestino { get; private set; }

    public TransferirMesaDialog(Comanda comandaAtiva, List<Mesa> mesas, IReadOnlyList<Comanda> comandasAbertas)
    {
        InitializeComponent();
        _comandaAtiva = comandaAtiva;
        _mesas = mesas;
        _comandasAbertas = comandasAbertas;
        // A comanda with no table name shows "Avulsa".
        LblTitulo.Text = $"Comanda {comandaAtiva.Comanda_Numero}  ·  {comandaAtiva.MesaNome ?? "Avulsa"}";
        CarregarMesas();
        CarregarItens();
        Loaded += (_, _) => TxtBusca.Focus();
    }

    /// <summary>
    /// A table counts as occupied only when an open comanda on it has EmAtendimento == 1. Comandas
    /// with any other value do not block it.
    /// </summary>
    private bool MesaTemPedidoAberto(Mesa m)
        => _comandasAbertas.Any(c => c.MesaId == m.Id && c.EmAtendimento == 1);

    private void CarregarMesas()
    {
        // When the active comanda has a MesaId, its own table is excluded. When MesaId is null,
        // every table is a candidate.
        var todas = _mesas
            .Where(m => !(_comandaAtiva.MesaId is int atual && m.Id == atual))
            .Select(m => new MesaDestinoItem { Mesa = m, Livre = !MesaTemPedidoAberto(m) })
            .ToList();

        _livres = todas.Where(m => m.Livre).ToList();
        _abertas = todas.Where(m => !m.Livre).ToList();

        // Picks the singular or plural label, for example 1 gives "1 livre" and 3 gives "3
        // livres".
        TxtQtdLivres.Text = _livres.Count == 1 ? "1 livre" : $"{_livres.Count} livres";
        TxtQtdAbertas.Text = _abertas.Count == 1 ? "1 aberta" : $"{_abertas.Count} abertas";

        AplicarBusca();
    }

    private void CarregarItens()
    {
        LstItens.ItemsSource = _comandaAtiva.Itens
            .Select(it => new ItemPagamento { Item = it })
            .ToList();
        VazioItens.Visibility = _comandaAtiva.Itens.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        AtualizarSelecaoItens();
    }

    private bool Corresponde(MesaDestinoItem m, string termo)
        => termo.Length == 0 || Comparador.IndexOf(m.Nome, termo, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0;

    private void AplicarBusca()
    {
        // The trimmed term is used for matching, but the hint and clear button use the raw text,
        // so whitespace alone hides the hint and shows the clear button.
        var termo = TxtBusca.Text.Trim();

        DicaBusca.Visibility = TxtBusca.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        BtnLimparBusca.Visibility = TxtBusca.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;

        var listaLivres = _livres.Where(m => Corresponde(m, termo)).ToList();
        var listaAbertas = _abertas.Where(m => Corresponde(m, termo)).ToList();

        LstMesasDestino.ItemsSource = listaLivres;
        LstMesasItens.ItemsSource = listaAbertas;

        VazioMesas.Visibility = listaLivres.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        TxtVazioMesas.Text = _livres.Count == 0
            ? "Nenhuma mesa livre no momento."
            : "Nenhuma mesa encontrada.";

        VazioMesasItens.Visibility = listaAbertas.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        TxtVazioMesasItens.Text = _abertas.Count == 0
            ? "Nenhuma outra mesa aberta no momento."
            : "Nenhuma mesa encontrada.";

        // A single match is selected automatically, so Enter confirms it without an extra click.
        if (listaLivres.Count == 1)
            LstMesasDestino.SelectedIndex = 0;
        if (listaAbertas.Count == 1)
            LstMesasItens.SelectedIndex = 0;
    }

    private void AtualizarSelecaoItens()
    {
        var qtd = LstItens.SelectedItems.Count;
        LblSelItens.Text = qtd == 0 ? "Nenhum item selecionado." :
            qtd == 1 ? "1 item selecionado." :
            $"{qtd} itens selecionados.";
        BtnTodos.Content = qtd > 0 && qtd == LstItens.Items.Count ? "Desmarcar todos" : "Marcar todos";
    }

    private void Busca_Changed(object sender, TextChangedEventArgs e)
    {
        // _comandaAtiva is null only before the constructor assigns it, so filtering is skipped if
        // the event fires that early.
        if (_comandaAtiva == null) return;
        AplicarBusca();
    }

    private void LimparBusca_Click(object sender, RoutedEventArgs e)
    {
        // Clearing the box raises Busca_Changed, which re-runs the filter.
        TxtBusca.Clear();
        TxtBusca.Focus();
    }

    private void Itens_Changed(object sender, SelectionChangedEventArgs e) => AtualizarSelecaoItens();

    private void Todos_Click(object sender, RoutedEventArgs e)
    {
        // With zero items, both counts are 0, so this calls UnselectAll.
        if (LstItens.SelectedItems.Count == LstItens.Items.Count)
            LstItens.UnselectAll();
        else
            LstItens.SelectAll();
    }

    private void Mesa_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Only a double-click that lands on an item of the free-table list confirms.
        // Transferir_Click still decides the mode from the selected tab.
        if (e.OriginalSource is DependencyObject src &&
            ItemsControl.ContainerFromElement(LstMesasDestino, src) is ListBoxItem)
        {
            Transferir_Click(sender, e);
        }
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control)
        {
            TxtBusca.Focus();
            TxtBusca.SelectAll();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            // The first Escape clears the search, and a second Escape with an empty box cancels
            // the dialog.
            if (TxtBusca.Text.Length > 0)
                TxtBusca.Clear();
            else
                DialogResult = false;
            e.Handled = true;
        }
        else if (e.Key == Key.Enter)
        {
            // Enter confirms from anywhere in the window, going through the same validation as the
            // button.
            Transferir_Click(sender, e);
            e.Handled = true;
        }
        else if (e.Key == Key.Down && TxtBusca.IsKeyboardFocused)
        {
            // Pressing Down from the search box moves focus into the list of the visible tab,
            // selecting the first item if none is selected.
            var lista = Tabs.SelectedIndex == 0 ? LstMesasDestino : LstMesasItens;
            if (lista.Items.Count > 0)
            {
                if (lista.SelectedIndex < 0)
                    lista.SelectedIndex = 0;
                (lista.ItemContainerGenerator.ContainerFromIndex(lista.SelectedIndex) as ListBoxItem)?.Focus();
            }
            e.Handled = true;
        }
    }

    private void Transferir_Click(object sender, RoutedEventArgs e)
    {
        if (Tabs.SelectedIndex == 0)
        {
            if (LstMesasDestino.SelectedItem is not MesaDestinoItem mesaLivre)
            {
                new MensagemDialog("Aviso", "Selecione uma mesa destino.", true, false) { Owner = this }.ShowDialog();
                return;
            }
            MoverComandaInteira = true;
            MesaDestino = mesaLivre.Mesa;
            // Moving the whole comanda returns an empty id list, because no individual items are
            // moved.
            ItemIdsSelecionados = new();
            DialogResult = true;
        }
        else
        {
            var itensSelecionados = LstItens.SelectedItems
                .Cast<ItemPagamento>()
                .ToList();
            if (itensSelecionados.Count == 0)
            {
                new MensagemDialog("Aviso", "Selecione ao menos um item.", true, false) { Owner = this }.ShowDialog();
                return;
            }
            if (LstMesasItens.SelectedItem is not MesaDestinoItem mesaAberta)
            {
                // When there are no open tables at all, the message explains that items can only
                // go to an open table, instead of just asking for a selection.
                var msgSemAberta = _abertas.Count == 0
                    ? "Nenhuma outra mesa está aberta. Itens só podem ser transferidos para uma mesa aberta."
                    : "Selecione uma mesa destino.";
                new MensagemDialog("Aviso", msgSemAberta, true, false) { Owner = this }.ShowDialog();
                return;
            }
            // Returns the ids of the chosen items, which the caller uses together with
            // MesaDestino.
            ItemIdsSelecionados = itensSelecionados.Select(x => x.Item.Id).ToList();
            MoverComandaInteira = false;
            MesaDestino = mesaAberta.Mesa;
            DialogResult = true;
        }
    }

    private void Cancelar_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}

/// <summary>
/// Uma mesa candidata ao destino da transferência, com o indicador de livre/ocupada.
/// </summary>
public class MesaDestinoItem
{
    public Mesa Mesa { get; set; } = new();
    /// <summary>Livre = sem comanda aberta. Ocupada = já tem pedido em andamento.</summary>
    public bool Livre { get; set; }
    /// <summary>
    /// Nome is what the search matches against and what ToString shows.
    /// </summary>
    public string Nome => Mesa.Nome;
    public string Situacao => Livre ? "LIVRE" : "ABERTA";
    public override string ToString() => Nome;
}
