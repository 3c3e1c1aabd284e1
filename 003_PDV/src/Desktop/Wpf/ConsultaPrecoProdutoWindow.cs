/*
 * Implements a price-lookup window: a typed or scanned code triggers BuscarProduto from Enter or
 * the search button, and Escape closes the window. BuscarProduto asks DatabaseHelper for up to 20
 * candidates and keeps the first whose barcode, sequential number or Id equals the trimmed input,
 * ignoring case. On a match, the labels show the product and the box is cleared for the next scan.
 * With no match, the labels are reset and the typed code stays selected. The stored price text is
 * converted to a number by NormalizarValorExibicao before display.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using PDV.Core.Domain.Entities;
using PDV.Core.Infrastructure.Data;

namespace PDV.Desktop.Wpf;

public partial class ConsultaPrecoProdutoWindow : Window
{
    /// <summary>
    /// The pt-BR culture is used to parse comma-decimal prices and to format the stock quantity.
    /// </summary>
    private static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");
    private readonly DatabaseHelper _dbHelper;

    public ConsultaPrecoProdutoWindow(DatabaseHelper dbHelper)
    {
        InitializeComponent();

        _dbHelper = dbHelper ?? throw new ArgumentNullException(nameof(dbHelper));

        // Focus moves to the input once the window loads, so the first scan lands there without a
        // click.
        Loaded += (_, _) =>
        {
            TxtCodigoBarras.Focus();
            TxtCodigoBarras.SelectAll();
        };

        PreviewKeyDown += OnPreviewKeyDown;
    }

    /// <summary>
    /// The window handles PreviewKeyDown, so Enter and Escape are caught before the focused
    /// control; marking them handled stops further routing of the key.
    /// </summary>
    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Enter)
        {
            BuscarProduto();
            e.Handled = true;
        }
    }

    private void Buscar_Click(object sender, RoutedEventArgs e) => BuscarProduto();

    private void Fechar_Click(object sender, RoutedEventArgs e) => Close();

    private void BuscarProduto()
    {
        var codigo = (TxtCodigoBarras.Text ?? string.Empty).Trim();

        if (string.IsNullOrWhiteSpace(codigo))
        {
            MessageBox.Show(
                this,
                "Digite o código de barras para consultar o produto.",
                "Consulta de preço",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            TxtCodigoBarras.Focus();
            return;
        }

        // Any exception from the query is shown as an error, and the labels keep whatever they
        // held before.
        try
        {
            var produto = BuscarProdutoPorCodigo(codigo);

            if (produto == null)
            {
                LimparDetalhes();
                MessageBox.Show(
                    this,
                    $"Nenhum produto encontrado para o código de barras: {codigo}",
                    "Consulta de preço",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                TxtCodigoBarras.Focus();
                TxtCodigoBarras.SelectAll();
                return;
            }

            ExibirProduto(produto);
            // The box is cleared after a hit so the next scanned code does not append to the old
            // one.
            PrepararProximoScan();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                this,
                $"Não foi possível consultar o produto:\n{ex.Message}",
                "Consulta de preço",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private void PrepararProximoScan()
    {
        TxtCodigoBarras.Clear();
        TxtCodigoBarras.Focus();
        TxtCodigoBarras.SelectAll();
    }

    private Produto? BuscarProdutoPorCodigo(string codigo)
    {
        // Only the first 20 rows returned are checked, and a row matches only if one of the three
        // fields equals the whole input.
        var produtos = _dbHelper.BuscarProdutos(codigo, limite: 20, offset: 0);

        return produtos.FirstOrDefault(p =>
            string.Equals((p.CodigoBarras ?? string.Empty).Trim(), codigo, StringComparison.OrdinalIgnoreCase) ||
            string.Equals((p.NumeroSequencial ?? string.Empty).Trim(), codigo, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(p.Id.ToString(), codigo, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The separator decides the culture. "1.234,56" has its last comma after the dot, so pt-BR
    /// gives 1234.56. "114,5" also uses pt-BR. Without a separator, large integers are read as
    /// scaled: 11400 → 114, 1500000 → 150, and 999 stays 999. If parsing fails, dots become commas
    /// and pt-BR is tried; otherwise the result is 0.
    /// </summary>
    public static decimal NormalizarValorExibicao(string? valor)
    {
        if (string.IsNullOrWhiteSpace(valor))
            return 0m;

        var bruto = valor.Trim();
        var temVirgula = bruto.Contains(',');
        var temPonto = bruto.Contains('.');
        CultureInfo culture = CultureInfo.InvariantCulture;

        if (temVirgula && !temPonto)
            culture = Br;
        else if (temVirgula && temPonto)
            culture = bruto.LastIndexOf(',') > bruto.LastIndexOf('.') ? Br : CultureInfo.InvariantCulture;
        else if (!temVirgula && temPonto)
            culture = CultureInfo.InvariantCulture;
        else
            culture = CultureInfo.InvariantCulture;

        if (decimal.TryParse(bruto, NumberStyles.Any, culture, out var parsed))
        {
            if (temVirgula || temPonto)
                return parsed;

            // sem separador: pode estar em centavos (11400 -> 114,00)
            if (parsed >= 1000000m)
                return parsed / 10000m;
            if (parsed >= 10000m)
                return parsed / 100m;
            return parsed;
        }

        if (decimal.TryParse(bruto.Replace('.', ','), NumberStyles.Any, Br, out parsed))
            return parsed;

        return 0m;
    }

    private void ExibirProduto(Produto produto)
    {
        var nome = string.IsNullOrWhiteSpace(produto.Nome) ? "Produto não identificado" : produto.Nome;
        var categoria = string.IsNullOrWhiteSpace(produto.Categoria) ? "Sem categoria" : produto.Categoria!;
        var codigo = string.IsNullOrWhiteSpace(produto.CodigoBarras) ? "—" : produto.CodigoBarras!;
        // The stock quantity drops trailing zeros, up to three decimals: 2.5 → "2,5".
        var estoque = produto.Estoque != null ? produto.Estoque.Quantidade.ToString("0.###", Br) : "N/A";
        var preco = NormalizarValorExibicao(produto.ValorUnitario);

        LblNomeProduto.Text = nome;
        LblCodigo.Text = codigo;
        LblCategoria.Text = categoria;
        LblEstoque.Text = estoque;
        // The price always has two decimals, with the dot swapped for a comma and no thousands
        // grouping: 1234.5 → "1234,50".
        LblPreco.Text = preco.ToString("0.00", CultureInfo.InvariantCulture).Replace('.', ',');
    }

    private void LimparDetalhes()
    {
        // Placeholders replace the previous product so a failed lookup never shows stale data.
        LblNomeProduto.Text = "--";
        LblCodigo.Text = "--";
        LblCategoria.Text = "--";
        LblEstoque.Text = "--";
        LblPreco.Text = "0,00";
    }
}
