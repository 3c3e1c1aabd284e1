/*
 * A product picker window that loads products grouped by category on a background thread and fills
 * a category list whose first entry covers all products. Changing the category or the search text
 * rebuilds the filtered list and shows its cards in batches of 60, adding more as the scroll nears
 * the bottom. Picking a card resets the quantity and can build an add-ons panel; while a required
 * add-on group is unmet, the add button stays disabled. Adding passes the product, quantity, note
 * and add-on ids to the confirm callback and resets the form, so several items can be added before
 * the window closes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PDV.Core.Domain.Entities;
using PDV.Core.Infrastructure.Data;

namespace PDV.Desktop.Wpf;

public partial class BuscaProdutoWindow : Window
{
    /// <summary>
    /// pt-BR culture handed to every ProdutoItem built by CriarItem.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Br =
        System.Globalization.CultureInfo.GetCultureInfo("pt-BR");

    private readonly DatabaseHelper _db;
    /// <summary>
    /// Receives the product, the quantity, the trimmed note or null, and the chosen add-on ids; it
    /// can run many times while the window is open.
    /// </summary>
    private readonly Action<Produto, decimal, string?, List<int>> _onConfirm;
    private readonly int? _listaPrecoAtivaId;
    private readonly bool _ocultarCategoriasMesas;
    /// <summary>
    /// Category index i+1 in LstCategorias maps to _grupos[i], because index 0 is the "Todas"
    /// entry.
    /// </summary>
    private List<(string Categoria, List<Produto> Produtos)> _grupos = new();
    /// <summary>
    /// Holds the full filtered result, while _cardsExibidos is the leading part of it actually
    /// bound to the list.
    /// </summary>
    private List<Produto> _filtrados = new();
    private System.Collections.ObjectModel.ObservableCollection<ProdutoItem> _cardsExibidos = new();
    private const int CardsPorLote = 60;
    /// <summary>
    /// Product that the next add will use; while it is null, adding is disabled.
    /// </summary>
    private Produto? _selecionado;
    private readonly bool _exibirAdicionais;
    private AdicionaisPainel? _painelAdicionais;

    public BuscaProdutoWindow(DatabaseHelper db, Action<Produto, decimal, string?, List<int>> onConfirm,
        string? filtroInicial = null, int? listaPrecoAtivaId = null, bool ocultarCategoriasMesas = false,
        bool exibirAdicionais = false)
    {
        InitializeComponent();
        _db = db;
        _ocultarCategoriasMesas = ocultarCategoriasMesas;
        _exibirAdicionais = exibirAdicionais;
        _onConfirm = onConfirm;
        _listaPrecoAtivaId = listaPrecoAtivaId;
        LstProdutos.ItemsPanel = (ItemsPanelTemplate)FindResource("PanelWrap");
        LstProdutos.ItemTemplate = (DataTemplate)FindResource("TplCard");
        // AddHandler catches ScrollChanged as it bubbles up from the ScrollViewer inside the
        // list's template.
        LstProdutos.AddHandler(ScrollViewer.ScrollChangedEvent,
            new ScrollChangedEventHandler(LstProdutos_ScrollChanged));
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) { Close(); e.Handled = true; }
        };
        // Sizing runs before centering because centering reads Width and Height. Categories load
        // before the initial filter text is set, since AplicarFiltro does nothing until a category
        // is selected. Focus is posted at Input priority so it applies after the window is shown.
        Loaded += async (_, _) =>
        {
            AjustarTamanhoResponsivo();
            CentralizarNaTela();
            await CarregarCategoriasAsync();
            if (!string.IsNullOrWhiteSpace(filtroInicial)) TxtBusca.Text = filtroInicial;
            Dispatcher.BeginInvoke(
                new Action(() => { TxtBusca.Focus(); Keyboard.Focus(TxtBusca); TxtBusca.SelectAll(); }),
                System.Windows.Threading.DispatcherPriority.Input);
        };
    }

    /// <summary>
    /// Example with no owner and a 1920x1040 work area: w = 1632 and h = 915.2. These are then
    /// clamped between MinWidth/MinHeight and 96%/94% of the work area. An owner wider and taller
    /// than 200 instead sets the size to 92%/90% of the owner.
    /// </summary>
    private void AjustarTamanhoResponsivo()
    {
        var wa = SystemParameters.WorkArea;
        double w = wa.Width * 0.85;
        double h = wa.Height * 0.88;

        if (Owner != null && Owner.ActualWidth > 200 && Owner.ActualHeight > 200)
        {
            w = Owner.ActualWidth * 0.92;
            h = Owner.ActualHeight * 0.90;
        }

        Width = Math.Clamp(w, MinWidth, wa.Width * 0.96);
        Height = Math.Clamp(h, MinHeight, wa.Height * 0.94);
    }

    private void CentralizarNaTela()
    {
        var wa = SystemParameters.WorkArea;
        // Math.Max(0, ...) keeps the window from starting left of or above the work area when it
        // is larger than that area.
        Left = wa.Left + Math.Max(0, (wa.Width - Width) / 2);
        Top = wa.Top + Math.Max(0, (wa.Height - Height) / 2);
    }

    private async Task CarregarCategoriasAsync()
    {
        try
        {
            // The query runs off the UI thread; the await resumes on the UI thread, so the list
            // can be filled directly afterwards.
            _grupos = await Task.Run(() => _db.BuscarProdutosAgrupadosPorCategoria(_ocultarCategoriasMesas));
            LstCategorias.Items.Clear();
            LstCategorias.Items.Add($"Todas ({_grupos.Sum(g => g.Produtos.Count)})");
            foreach (var (cat, prods) in _grupos)
                LstCategorias.Items.Add($"{cat} ({prods.Count})");
            // Selecting index 0 fires Categoria_Changed, which performs the first filtering.
            LstCategorias.SelectedIndex = 0;
        }
        catch (Exception ex)
        {
            MessageBox.Show("Erro ao carregar categorias: " + ex.Message, "Erro",
                MessageBoxButton.OK, MessageBoxImage.Error);
            Close();
        }
    }

    /// <summary>
    /// Index 0 merges every group; other indexes pick one group. Results are sorted by name on
    /// every call, and an out-of-range index yields an empty list.
    /// </summary>
    private List<Produto> ProdutosDaCategoria(int index)
    {
        if (index == 0)
            return _grupos.SelectMany(g => g.Produtos).OrderBy(p => p.Nome).ToList();
        if (index - 1 >= _grupos.Count) return new List<Produto>();
        return _grupos[index - 1].Produtos.OrderBy(p => p.Nome).ToList();
    }

    private void AplicarFiltro()
    {
        if (LstCategorias.SelectedIndex < 0) return;
        var lista = ProdutosDaCategoria(LstCategorias.SelectedIndex);
        // Matching ignores case and looks for a substring in the name, barcode, sequential number
        // or reference, but the id must match exactly. Example: "12" matches id 12 through the id,
        // while id 123 matches only if another field contains "12".
        var filtro = (TxtBusca.Text ?? string.Empty).Trim().ToLowerInvariant();
        if (!string.IsNullOrEmpty(filtro))
        {
            lista = lista.Where(p =>
                (p.Nome ?? "").ToLowerInvariant().Contains(filtro) ||
                (p.CodigoBarras ?? "").ToLowerInvariant().Contains(filtro) ||
                (p.NumeroSequencial ?? "").ToLowerInvariant().Contains(filtro) ||
                (p.Referencia ?? "").ToLowerInvariant().Contains(filtro) ||
                p.Id.ToString() == filtro).ToList();
        }

        _filtrados = lista;
        // A new collection is bound instead of clearing the old one; then the first batch is
        // loaded and the view scrolls back to the top.
        _cardsExibidos = new System.Collections.ObjectModel.ObservableCollection<ProdutoItem>();
        LstProdutos.ItemsSource = _cardsExibidos;
        CarregarMaisCards();
        BuscaProdutoWindow.EncontrarScrollViewer(LstProdutos)?.ScrollToTop();
    }

    /// <summary>
    /// Depth-first search that returns the first ScrollViewer found under raiz, or null.
    /// </summary>
    private static ScrollViewer? EncontrarScrollViewer(DependencyObject raiz)
    {
        int n = VisualTreeHelper.GetChildrenCount(raiz);
        for (int i = 0; i < n; i++)
        {
            var filho = VisualTreeHelper.GetChild(raiz, i);
            if (filho is ScrollViewer sv) return sv;
            var achado = EncontrarScrollViewer(filho);
            if (achado != null) return achado;
        }
        return null;
    }

    /// <summary>
    /// When a price list is active, the price is resolved through the database for each card.
    /// Because cards are created per batch, only shown products cost a lookup.
    /// </summary>
    private ProdutoItem CriarItem(Produto p) => new(p, Br,
        _listaPrecoAtivaId != null
            ? _db.ResolverValorUnitarioVenda(_listaPrecoAtivaId, p.Id, p.ValorUnitario ?? "")
            : p.ValorUnitario);

    private void CarregarMaisCards()
    {
        // Example: with 60 shown and 130 filtered, this adds items 60 to 119, and the next call
        // adds 120 to 129.
        int inicio = _cardsExibidos.Count;
        int fim = Math.Min(inicio + CardsPorLote, _filtrados.Count);
        for (int i = inicio; i < fim; i++)
            _cardsExibidos.Add(CriarItem(_filtrados[i]));
    }

    private void LstProdutos_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        if (_cardsExibidos.Count >= _filtrados.Count) return;
        // The next batch loads once the bottom of the viewport comes within 400 units of the
        // content's end.
        if (e.VerticalOffset + e.ViewportHeight >= e.ExtentHeight - 400)
            CarregarMaisCards();
    }

    /// <summary>
    /// The previous selection may not be in the new list, so the whole selection panel is reset
    /// before refiltering.
    /// </summary>
    private void Categoria_Changed(object sender, SelectionChangedEventArgs e)
    {
        _selecionado = null;
        BtnAdicionar.IsEnabled = false;
        LblPreco.Text = string.Empty;
        LblProdutoSel.Text = "Selecione um produto acima";
        LblUnidadeQtd.Text = "Unidade: UN";
        DefinirQtd(1);
        TxtObs.Clear();
        LimparAdicionais();
        AplicarFiltro();
    }

    private void Busca_Changed(object sender, TextChangedEventArgs e)
    {
        PlaceholderBusca.Visibility = string.IsNullOrWhiteSpace(TxtBusca.Text)
            ? Visibility.Visible
            : Visibility.Collapsed;
        AplicarFiltro();
    }

    private void TxtBusca_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (LstProdutos.Items.Count == 0) return;

        // Down jumps to the first card and Up to the last. The key is copied because the posted
        // action runs after this event has finished.
        if (e.Key == Key.Down || e.Key == Key.Up)
        {
            var key = e.Key;
            e.Handled = true;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (LstProdutos.Items.Count == 0) return;
                LstProdutos.SelectedIndex = key == Key.Down ? 0 : LstProdutos.Items.Count - 1;
                LstProdutos.Focus();
                Keyboard.Focus(LstProdutos);
                if (LstProdutos.SelectedIndex >= 0)
                    LstProdutos.ScrollIntoView(LstProdutos.Items[LstProdutos.SelectedIndex]);
            }), System.Windows.Threading.DispatcherPriority.Input);
        }
    }

    private void LstProdutos_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Enter adds the current product only when one is selected; otherwise the key passes
        // through.
        if (e.Key != Key.Enter || _selecionado == null) return;

        Adicionar_Click(sender, new RoutedEventArgs());
        e.Handled = true;
    }

    private void Concluir_Click(object sender, RoutedEventArgs e) => Close();

    private void Produto_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (LstProdutos.SelectedItem is not ProdutoItem item) return;
        _selecionado = item.Produto;
        // Products with a positive id are re-read from the database, falling back to the card's
        // copy when the lookup returns null.
        if (_selecionado.Id > 0)
        {
            _selecionado = _db.BuscarProdutoPorId(_selecionado.Id) ?? _selecionado;
            _db.PreservarGradeProdutoSeApiVazia(_selecionado);
        }
        LblPreco.Text = item.Preco;
        LblProdutoSel.Text = item.Nome;
        BtnAdicionar.IsEnabled = true;
        var unidade = string.IsNullOrWhiteSpace(item.Unidade) ? "UN" : item.Unidade;
        LblUnidadeQtd.Text = "Unidade: " + unidade;
        DefinirQtd(1);
        // Focus moves to the quantity so it can be typed right after picking.
        TxtQtd.Focus();
        TxtQtd.SelectAll();
        CarregarAdicionais(item.Produto.Id);
    }

    private void CarregarAdicionais(int produtoId)
    {
        LimparAdicionais();
        // Add-ons are skipped when disabled for this window or when ProdutoEhPizza reports the
        // product as a pizza.
        if (!_exibirAdicionais || _db.ProdutoEhPizza(produtoId)) return;

        _painelAdicionais = new AdicionaisPainel(PnlAdicionais, _db.ListarAdicionaisProduto(produtoId));
        // Each change in the panel re-evaluates whether adding is allowed.
        _painelAdicionais.Alterado += AtualizarEstadoAdicionar;
        PnlAdicionaisContainer.Visibility = _painelAdicionais.Vazio ? Visibility.Collapsed : Visibility.Visible;
        AtualizarEstadoAdicionar();
    }

    private void LimparAdicionais()
    {
        _painelAdicionais = null;
        PnlAdicionais.Children.Clear();
        PnlAdicionaisContainer.Visibility = Visibility.Collapsed;
        LblAdicionaisDica.Text = "Marque os complementos desejados";
        LblAdicionaisDica.ClearValue(TextBlock.ForegroundProperty);
    }

    /// <summary>
    /// Adding requires a selection and no pending group. A pending group turns the hint amber and
    /// states its minimum and its name.
    /// </summary>
    private void AtualizarEstadoAdicionar()
    {
        var pendente = _painelAdicionais?.Pendente;
        BtnAdicionar.IsEnabled = _selecionado != null && pendente == null;
        if (pendente != null)
        {
            LblAdicionaisDica.Text = $"Escolha ao menos {pendente.Minimo} em {pendente.Nome} para adicionar.";
            LblAdicionaisDica.Foreground =
                new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(180, 83, 9));
            return;
        }
        LblAdicionaisDica.Text = "Marque os complementos desejados";
        LblAdicionaisDica.ClearValue(TextBlock.ForegroundProperty);
    }

    private List<int> AdicionaisSelecionados() =>
        _painelAdicionais?.Selecionados() ?? new List<int>();

    private void Adicionar_Click(object sender, RoutedEventArgs e)
    {
        if (_selecionado == null) return;

        // A non-null result from Validar means a group is still unmet: the hint is refreshed,
        // focus goes to the panel, and nothing is added.
        if (_painelAdicionais?.Validar() != null)
        {
            AtualizarEstadoAdicionar();
            _painelAdicionais.FocarPrimeiro();
            return;
        }

        try
        {
            // The form resets only after the callback returns; if it throws, the error is shown
            // and the selection stays in place.
            var qtd = LerQtd();
            var obs = string.IsNullOrWhiteSpace(TxtObs.Text) ? null : TxtObs.Text.Trim();
            _onConfirm(_selecionado, qtd, obs, AdicionaisSelecionados());
            DefinirQtd(1);
            TxtObs.Clear();
            LimparAdicionais();
            _selecionado = null;
            BtnAdicionar.IsEnabled = false;
            LblPreco.Text = string.Empty;
            LblProdutoSel.Text = "Selecione um produto acima";
            LblUnidadeQtd.Text = "Unidade: UN";
            LstProdutos.SelectedIndex = -1;
            TxtBusca.Focus();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Erro: " + ex.Message, "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private static bool EhUnidadePesavel(string? unidade)
    {
        if (string.IsNullOrWhiteSpace(unidade)) return false;
        var u = unidade.Trim().ToUpperInvariant();
        return u == "KG" || u == "GR" || u == "LT" || u == "ML" ||
               u == "GRAMA" || u == "KILOS" || u == "GRAMAS" || u == "KILO" ||
               u == "G" || u == "L";
    }

    /// <summary>
    /// Weighable units step by 0.001 and allow 0.001 as the smallest value; every other unit uses
    /// 1.
    /// </summary>
    private decimal PassoQtd() => EhUnidadePesavel(_selecionado?.Unidade) ? 0.001m : 1m;
    private decimal MinQtd() => EhUnidadePesavel(_selecionado?.Unidade) ? 0.001m : 1m;

    private decimal LerQtd()
    {
        // The comma is replaced with a dot, so "1,5" reads as 1.5. Unparsable, zero or negative
        // text yields the minimum for the current unit.
        if (!decimal.TryParse((TxtQtd.Text ?? "1").Replace(",", "."),
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var q) || q <= 0)
            return MinQtd();
        return q;
    }

    /// <summary>
    /// Whole values print without decimals (2 gives "2"), others with up to three (1.25 gives
    /// "1.25").
    /// </summary>
    private static string FormatarQtd(decimal qtd) =>
        qtd == decimal.Truncate(qtd)
            ? qtd.ToString("0", System.Globalization.CultureInfo.InvariantCulture)
            : qtd.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

    private void DefinirQtd(decimal qtd)
    {
        // Example: a unit item at 1 decremented to 0 is raised back to 1.
        if (qtd < MinQtd()) qtd = MinQtd();
        TxtQtd.Text = FormatarQtd(qtd);
    }

    private void AjustarQtd(decimal delta)
    {
        DefinirQtd(LerQtd() + delta);
        TxtQtd.Focus();
        TxtQtd.SelectAll();
    }

    private void QtdMenos_Click(object sender, RoutedEventArgs e) => AjustarQtd(-PassoQtd());
    private void QtdMais_Click(object sender, RoutedEventArgs e) => AjustarQtd(PassoQtd());

    private void TxtQtd_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Up) { AjustarQtd(PassoQtd()); e.Handled = true; }
        else if (e.Key == Key.Down) { AjustarQtd(-PassoQtd()); e.Handled = true; }
    }

    /// <summary>
    /// Normalizes whatever was typed when the box loses focus; for example, "abc" becomes the
    /// minimum.
    /// </summary>
    private void TxtQtd_LostFocus(object sender, RoutedEventArgs e) => DefinirQtd(LerQtd());
}
