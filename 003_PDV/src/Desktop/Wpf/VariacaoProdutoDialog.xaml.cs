/*
 * Lets the user pick a product variant and returns it in ProdutoSelecionado when DialogResult is
 * true. The constructor builds the rows from the first available of three sources: the product's
 * manual variations for the active price list, then products sharing its grid reference, then the
 * product alone. Enter, a double-click on an item or the button confirms the selection. Escape or
 * the close button cancels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PDV.Core.Domain.Entities;
using PDV.Core.Infrastructure.Data;

namespace PDV.Desktop.Wpf;

/// <summary>
/// Diálogo de escolha de variação de preço para um produto que as possui.
/// Lista as variações do produto e devolve a variação escolhida em ProdutoSelecionado.
/// </summary>
public partial class VariacaoProdutoDialog : Window
{
    /// <summary>
    /// This is only meaningful after DialogResult is true, and it is not assigned otherwise.
    /// </summary>
    public Produto ProdutoSelecionado { get; private set; } = null!;

    public VariacaoProdutoDialog(DatabaseHelper db, Produto produto, int? listaPrecoAtivaId)
    {
        InitializeComponent();

        List<VariacaoItemLinha> linhas;

        var variacoesManuais = db.ListarVariacoesProduto(produto.Id, listaPrecoAtivaId);
        if (variacoesManuais.Count > 0)
        {
            linhas = variacoesManuais
                .Select(v => new VariacaoItemLinha(produto, v))
                .ToList();
        }
        else if (produto.Grade != 0 && !string.IsNullOrWhiteSpace(produto.ReferenciaGrade))
        {
            // Sem variações manuais: usa os produtos da mesma referência de grade.
            var irmaos = db.ListarVariacoesGrade(produto.ReferenciaGrade, listaPrecoAtivaId);
            // If the grid lookup returns nothing, the product itself is used, so the list is never
            // empty.
            if (irmaos.Count == 0) irmaos = new List<Produto> { produto };

            linhas = irmaos
                .Select(p => new VariacaoItemLinha(p))
                .ToList();
        }
        else
        {
            linhas = new List<VariacaoItemLinha> { new(produto) };
        }

        LblProduto.Text = produto.Nome ?? string.Empty;
        LstVariacoes.ItemsSource = linhas;
        // The list grows with the screen but never below 200. For example, a work area of 900
        // gives 640, and a work area of 400 gives 140, which is raised to 200.
        LstVariacoes.MaxHeight = Math.Max(200, SystemParameters.WorkArea.Height - 260);

        Loaded += (_, _) => FocarPrimeira();
    }

    private void FocarPrimeira()
    {
        if (LstVariacoes.Items.Count == 0) return;

        LstVariacoes.SelectedIndex = 0;
        // UpdateLayout makes the item containers exist before ContainerFromIndex is called.
        // Without it the call can return null and focus stays off the list.
        LstVariacoes.UpdateLayout();
        (LstVariacoes.ItemContainerGenerator.ContainerFromIndex(0) as UIElement)?.Focus();
    }

    private void Selecionar()
    {
        // With nothing selected, the dialog simply stays open.
        if (LstVariacoes.SelectedItem is not VariacaoItemLinha linha) return;

        ProdutoSelecionado = linha.Produto;
        DialogResult = true;
    }

    private void Selecionar_Click(object sender, RoutedEventArgs e) => Selecionar();

    private void LstVariacoes_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is DependencyObject src &&
            ItemsControl.ContainerFromElement(LstVariacoes, src) is ListBoxItem)
        {
            Selecionar();
        }
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Enter is marked handled before selecting, so the list does not process the key
            // itself.
            e.Handled = true;
            Selecionar();
        }
        else if (e.Key == Key.Escape)
        {
            e.Handled = true;
            DialogResult = false;
        }
    }

    private void Fechar_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
