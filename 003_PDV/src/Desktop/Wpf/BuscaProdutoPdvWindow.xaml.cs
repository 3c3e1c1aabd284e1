/*
 * A product search dialog for the point of sale. Typing restarts a 180 ms timer. When the timer
 * fires, AplicarFiltro queries the database and rebuilds the list, the count, the quantity chip
 * and the empty-state text. Each item is priced from the active price list when one is given.
 * Enter, the add button or a double-click on an item all go through Confirmar. Confirmar reloads
 * the product and sets ProdutoEscolhido and Quantidade before returning DialogResult true.
 */
using System.Globalization;
using System.Windows.Input;
using WpfButton = System.Windows.Controls.Button;
using WpfControl = System.Windows.Controls.Control;
using WpfInput = System.Windows.Input;
using WpfListBox = System.Windows.Controls.ListBox;
using WpfStackPanel = System.Windows.Controls.StackPanel;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfWindow = System.Windows.Window;
using PdvDataAccess = PDV.Core.Infrastructure.Data;
using PdvDomain = PDV.Core.Domain.Entities;

namespace PDV.Desktop.Wpf;

public partial class BuscaProdutoPdvWindow : WpfWindow
{
    /// <summary>
    /// Row cap passed to BuscarProdutos; a count that reaches it is shown as "500+" because more
    /// rows may exist.
    /// </summary>
    private const int Limite = 500;
    private static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");

    private readonly PdvDataAccess.DatabaseHelper _db;
    /// <summary>
    /// When null, each item keeps the product's own ValorUnitario.
    /// </summary>
    private readonly int? _listaPrecoAtivaId;
    /// <summary>
    /// Quantity restored on every filter run whose text lacks a valid prefix.
    /// </summary>
    private readonly decimal _quantidadeInicial;
    private readonly System.Windows.Threading.DispatcherTimer _espera;
    /// <summary>
    /// Quantity parsed from the current text; copied to Quantidade only on confirm.
    /// </summary>
    private decimal _quantidade;
    private List<ProdutoItem> _itens = [];

    public PdvDomain.Produto? ProdutoEscolhido { get; private set; }
    public decimal Quantidade { get; private set; } = 1m;

    public BuscaProdutoPdvWindow(
        PdvDataAccess.DatabaseHelper db,
        string? filtroInicial = null,
        int? listaPrecoAtivaId = null,
        decimal quantidadeInicial = 1m)
    {
        InitializeComponent();
        _db = db;
        _listaPrecoAtivaId = listaPrecoAtivaId;
        // Zero or negative values fall back to 1, so -2 becomes 1.
        _quantidadeInicial = quantidadeInicial > 0 ? quantidadeInicial : 1m;
        _quantidade = _quantidadeInicial;
        _espera = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(180) };
        _espera.Tick += (_, _) =>
        {
            // Stopping inside the tick makes each run one-shot; only TextChanged restarts it.
            _espera.Stop();
            AplicarFiltro();
        };
        PreviewKeyDown += Janela_PreviewKeyDown;
        Loaded += (_, _) =>
        {
            AjustarTamanho();
            TxtBusca.Text = filtroInicial?.Trim() ?? string.Empty;
            // Setting the text raises TextChanged and starts the timer, so the timer is stopped
            // and the first filter runs at once, without the delay.
            _espera.Stop();
            AplicarFiltro();
            TxtBusca.Focus();
            // Puts the caret at the end so typing appends to the initial filter.
            TxtBusca.CaretIndex = TxtBusca.Text.Length;
        };
    }

    /// <summary>Maior, mas nunca maior que a tela (e mantendo margens confortáveis).</summary>
    private void AjustarTamanho()
    {
        // Widens to 72% of an owner wider than 400, kept between MinWidth and 92% of the work
        // area; an owner 1600 wide gives 1152.
        var wa = System.Windows.SystemParameters.WorkArea;
        var owner = Owner;
        if (owner != null && owner.ActualWidth > 400)
            Width = Math.Clamp(owner.ActualWidth * 0.72, MinWidth, wa.Width * 0.92);
        Height = Math.Clamp(Height, MinHeight, wa.Height * 0.88);
        // Centers over the owner only while it is in Normal state, otherwise over the work area;
        // Math.Max keeps the top-left corner on screen.
        var area = owner != null && owner.WindowState == System.Windows.WindowState.Normal
            ? new System.Windows.Rect(owner.Left, owner.Top, owner.ActualWidth, owner.ActualHeight)
            : wa;
        Left = Math.Max(wa.Left, area.Left + (area.Width - Width) / 2);
        Top = Math.Max(wa.Top, area.Top + (area.Height - Height) / 2);
    }

    private void AplicarFiltro()
    {
        var texto = (TxtBusca.Text ?? string.Empty).Trim();
        _quantidade = _quantidadeInicial;

        // Quantity prefix: "3*arroz" gives quantity 3 and searches "arroz", and "1,5*x" gives 1.5
        // because the comma becomes a dot. A leading "*", a failed parse or a value of 0 or less
        // leaves the whole text as the search.
        var sep = texto.IndexOf('*');
        if (sep > 0
            && decimal.TryParse(texto[..sep].Trim().Replace(',', '.'),
                NumberStyles.Any, CultureInfo.InvariantCulture, out var qtd)
            && qtd > 0)
        {
            _quantidade = qtd;
            texto = texto[(sep + 1)..].Trim();
        }

        // With a price list active, CriarItem resolves the price once per returned row.
        _itens = _db.BuscarProdutos(texto, Limite).Select(CriarItem).ToList();
        LstProdutos.ItemsSource = _itens;

        if (_itens.Count > 0)
        {
            // Preselects the first row so Enter confirms it directly.
            LstProdutos.SelectedIndex = 0;
            LstProdutos.ScrollIntoView(_itens[0]);
        }

        LblContagem.Text = _itens.Count switch
        {
            0 => "Nenhum produto",
            1 => "1 produto",
            _ when _itens.Count >= Limite => $"{Limite}+ produtos",
            _ => $"{_itens.Count} produtos"
        };

        // The chip shows only when the quantity differs from 1.
        ChipQtd.Visibility = _quantidade != 1m ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        LblQtd.Text = "Quantidade: " + _quantidade.ToString("0.###", Br);
        PnlVazio.Visibility = _itens.Count == 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        LblVazio.Text = string.IsNullOrEmpty(texto)
            ? "Digite o nome, o código ou o código de barras do produto."
            : $"Nenhum produto encontrado para \"{texto}\".";
        // Keeps the add button in step with the selection after the list is replaced.
        BtnAdicionar.IsEnabled = LstProdutos.SelectedItem != null;
    }

    /// <summary>Preço da lista ativa correspondente ao produto (se houver lista ativa).</summary>
    private ProdutoItem CriarItem(PdvDomain.Produto p) =>
        new(
            p,
            Br,
            _listaPrecoAtivaId != null
                ? _db.ResolverValorUnitarioVenda(_listaPrecoAtivaId, p.Id, p.ValorUnitario ?? "")
                : p.ValorUnitario);

    private void Janela_PreviewKeyDown(object sender, WpfInput.KeyEventArgs e)
    {
        switch (e.Key)
        {
            // The first Escape clears the search text and the second closes the dialog.
            case WpfInput.Key.Escape:
                if (!string.IsNullOrEmpty(TxtBusca.Text))
                {
                    TxtBusca.Clear();
                    TxtBusca.Focus();
                }
                else
                    Close();
                e.Handled = true;
                break;
            case WpfInput.Key.Enter:
                // Garante que o resultado reflete exatamente o que está digitado.
                if (_espera.IsEnabled)
                {
                    _espera.Stop();
                    AplicarFiltro();
                }
                Confirmar();
                e.Handled = true;
                break;
            case WpfInput.Key.Up:
            case WpfInput.Key.Down:
            case WpfInput.Key.PageUp:
            case WpfInput.Key.PageDown:
                // Only while the search box has focus; PageUp and PageDown move 8 rows.
                if (TxtBusca.IsKeyboardFocused && _itens.Count > 0)
                {
                    var passo = e.Key switch
                    {
                        WpfInput.Key.Up => -1,
                        WpfInput.Key.Down => 1,
                        WpfInput.Key.PageUp => -8,
                        _ => 8
                    };
                    MoverSelecao(passo);
                    e.Handled = true;
                }
                break;
        }
    }

    private void MoverSelecao(int passo)
    {
        // Clamping keeps the index in range, so Up or Down with no selection (-1) lands on row 0.
        var idx = Math.Clamp(LstProdutos.SelectedIndex + passo, 0, _itens.Count - 1);
        LstProdutos.SelectedIndex = idx;
        LstProdutos.ScrollIntoView(_itens[idx]);
    }

    private void Confirmar()
    {
        // With no selection nothing happens and the dialog stays open.
        if (LstProdutos.SelectedItem is not ProdutoItem item)
            return;

        var p = item.Produto;
        // A positive id reloads the full record, keeping the list's copy if the lookup returns
        // null; other ids skip the reload.
        if (p.Id > 0)
        {
            p = _db.BuscarProdutoPorId(p.Id) ?? p;
            _db.PreservarGradeProdutoSeApiVazia(p);
        }

        ProdutoEscolhido = p;
        Quantidade = _quantidade;
        // Setting DialogResult closes the modal dialog and reports success to the caller.
        DialogResult = true;
    }

    private void TxtBusca_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // Espera curta: consultar a cada tecla trava a janela.
        _espera.Stop();
        _espera.Start();
    }

    private void LstProdutos_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) =>
        BtnAdicionar.IsEnabled = LstProdutos.SelectedItem != null;

    private void LstProdutos_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Confirma apenas com duplo clique em cima de um item (não na área vazia da lista).
        if (e.OriginalSource is System.Windows.DependencyObject dep
            && System.Windows.Controls.ItemsControl.ContainerFromElement(LstProdutos, dep)
                is System.Windows.Controls.ListBoxItem)
            Confirmar();
    }

    private void LimparBusca_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Clear raises TextChanged, so the list refreshes after the usual delay.
        TxtBusca.Clear();
        TxtBusca.Focus();
    }

    private void Adicionar_Click(object sender, System.Windows.RoutedEventArgs e) => Confirmar();

    private void Fechar_Click(object sender, System.Windows.RoutedEventArgs e) => Close();
}
