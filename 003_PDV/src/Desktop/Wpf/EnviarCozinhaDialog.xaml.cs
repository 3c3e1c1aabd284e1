/*
 * Shows every item of the comanda as a row and pre-selects only the items not yet sent to the
 * kitchen. When the operator confirms, it stores the Ids of the selected rows in ItemIds and
 * closes with true. Each selection change runs AtualizarSelecao, which keeps the counter label and
 * the send button in step. Enter and the send button both go through Enviar, while Escape and
 * cancel close with false.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PDV.Core.Domain.Entities;

namespace PDV.Desktop.Wpf;

/// <summary>F4: escolhe os itens da comanda que vão para a produção (reenvio permitido).</summary>
public partial class EnviarCozinhaDialog : Window
{
    private static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>Ids dos itens marcados.</summary>
    public List<int> ItemIds { get; private set; } = new();

    public EnviarCozinhaDialog(Comanda comanda)
    {
        InitializeComponent();
        LblTitulo.Text = NumeracaoComanda.Titulo(comanda) +
                         (string.IsNullOrWhiteSpace(comanda.MesaNome) ? "" : "  ·  " + comanda.MesaNome);

        // Each row wraps the original ComandaItem, so selected rows map straight back to item Ids.
        // Already-sent items show "já enviado" but can still be picked, which makes a resend a
        // manual choice.
        var linhas = comanda.Itens.Select(i => new LinhaCozinha(i)).ToList();
        LstItens.ItemsSource = linhas;
        // For example, three items with one already sent start with two rows selected.
        foreach (var linha in linhas.Where(l => !l.Item.EnviadoCozinha))
            LstItens.SelectedItems.Add(linha);
        // Sets the label and button once for the initial selection. When nothing is pending, this
        // leaves the button disabled from the start.
        AtualizarSelecao();
        Loaded += (_, _) => LstItens.Focus();
    }

    private void AtualizarSelecao()
    {
        var n = LstItens.SelectedItems.Count;
        LblSelecao.Text = n == 1 ? "1 item marcado" : $"{n} itens marcados";
        BtnEnviar.IsEnabled = n > 0;
    }

    private void Itens_Changed(object sender, SelectionChangedEventArgs e) => AtualizarSelecao();

    private void Todos_Click(object sender, RoutedEventArgs e)
    {
        // Acts as a toggle: with every row selected the click clears them all, and any partial or
        // empty selection becomes all rows.
        if (LstItens.SelectedItems.Count == LstItens.Items.Count) LstItens.UnselectAll();
        else LstItens.SelectAll();
    }

    private void Enviar()
    {
        ItemIds = LstItens.SelectedItems.Cast<LinhaCozinha>().Select(l => l.Item.Id).ToList();
        // Pressing Enter with nothing selected reaches this guard, because the keyboard path does
        // not pass through the disabled button. The dialog stays open and ItemIds stays empty.
        if (ItemIds.Count == 0) return;
        DialogResult = true;
    }

    private void Enviar_Click(object sender, RoutedEventArgs e) => Enviar();

    private void Cancelar_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) { DialogResult = false; e.Handled = true; }
        else if (e.Key == Key.Enter) { Enviar(); e.Handled = true; }
    }

    private sealed class LinhaCozinha
    {
        public LinhaCozinha(ComandaItem item) => Item = item;

        public ComandaItem Item { get; }
        /// <summary>
        /// Shows up to three decimals with the pt-BR comma: 1.5 shows as "1,5 x ..." and 2 as "2 x
        /// ...".
        /// </summary>
        public string Texto => $"{Item.Quantidade.ToString("0.###", Br)} x {Item.ProdutoNome}";
        public string Observacao => Item.Observacao ?? string.Empty;
        public string Situacao => Item.EnviadoCozinha ? "já enviado" : "pendente";
    }
}
