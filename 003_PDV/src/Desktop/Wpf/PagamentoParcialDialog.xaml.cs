using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PDV.Core.Domain.Entities;

namespace PDV.Desktop.Wpf;

/// <summary>
/// Diálogo de recebimento parcial da comanda: registra o pagamento de UMA
/// pessoa de cada vez, deixando a comanda aberta e os demais itens disponíveis para o próximo cliente —
/// ideal pra contas divididas na mesa. Duas modalidades:
///  • Dividir igualmente — escolhe o número de pessoas, restante ÷ qtd (o último registro pode sair
///    diferente por causa dos centavos);
///  • Por item — marca os itens que aquela pessoa está pagando e o valor é a soma deles.
/// Não emite nota fiscal nem fecha a comanda.
/// </summary>
public partial class PagamentoParcialDialog : Window
{
    /// <summary>
    /// Fixed pt-BR culture so currency always shows as R$ with comma decimals, whatever the
    /// machine's regional settings.
    /// </summary>
    private static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>
    /// Nullable only so Recalcular can bail out if it runs before the constructor assigns it; after
    /// construction it is never null.
    /// </summary>
    private readonly Comanda? _comanda;

    /// <summary>
    /// Valor efetivo do pagamento deste registro: o restante ÷ pessoas na divisão igualitária, ou a soma dos
    /// itens marcados na divisão por item. Só vale quando <see cref="DialogResult"/> é true; nunca passa do restante.
    /// </summary>
    public decimal ValorPago { get; private set; }

    // Formas oferecidas no registro.
    private readonly List<FormaPagamentoItem> _formas = new()
    {
        new FormaPagamentoItem { Tipo = "01", Nome = "Dinheiro", Glifo = "\uE8A1" },
        new FormaPagamentoItem { Tipo = "03", Nome = "Crédito",  Glifo = "\uE8C7" },
        new FormaPagamentoItem { Tipo = "04", Nome = "Débito",   Glifo = "\uE8C7" },
        new FormaPagamentoItem { Tipo = "17", Nome = "PIX",      Glifo = "\uE8AB" },
        new FormaPagamentoItem { Tipo = "15", Nome = "Vale",     Glifo = "\uE8EC" }
    };

    /// <summary>Tipo SEFAZ (tPag) do pagamento escolhido (01 dinheiro, 03 crédito, 04 débito, 17 PIX, 15 vale).</summary>
    public string TipoPagamento { get; private set; } = "01";

    /// <summary>Nome da forma escolhida — só para exibição.</summary>
    public string TipoPagamentoNome { get; private set; } = "Dinheiro";

    /// <summary>Como o valor foi calculado: "divisao" (igualmente entre N pessoas) ou "itens" (por item).</summary>
    public string Modalidade { get; private set; } = "divisao";

    /// <summary>
    /// Ids dos itens que esta pessoa está pagando (só na modalidade <see cref="Modalidade"/>="itens"; vazia na
    /// divisão).
    /// </summary>
    public List<int> ItensCobertos { get; private set; } = new();

    /// <summary>
    /// Upper bound for the people count; Pessoas and AjustarPessoas both clamp to 1..MaxPessoas, so
    /// division by zero cannot happen.
    /// </summary>
    private const int MaxPessoas = 99;

    /// <param name="itensJaPagos">ids dos itens que já têm parcial registrada — não aparecem na lista
    /// nem entram no cálculo da seleção.</param>
    public PagamentoParcialDialog(Comanda comanda, IReadOnlyCollection<int>? itensJaPagos = null)
    {
        // InitializeComponent must run first: the labels and lists below are null until the XAML
        // is loaded.
        InitializeComponent();
        // Set before any Recalcular call; Restante dereferences it with the null-forgiving
        // operator.
        _comanda = comanda;

        LblTitulo.Text = $"Comanda {comanda.Comanda_Numero}  ·  {comanda.MesaNome ?? "Avulsa"}";
        LblTotal.Text = comanda.TotalLiquido.ToString("C", Br);
        LblJaPago.Text = comanda.TotalPago.ToString("C", Br);
        LblRestanteComanda.Text = comanda.Restante.ToString("C", Br);

        LstFormas.ItemsSource = _formas;
        LstFormas.SelectedIndex = 0;

        // Items that already have a partial payment are dropped from the list, so the same item
        // cannot be selected and charged twice.
        var itens = comanda.Itens
            .Where(it => itensJaPagos == null || !itensJaPagos.Contains(it.Id))
            .Select(it => new ItemPagamento { Item = it }).ToList();
        LstItens.ItemsSource = itens;
        // The empty-list notice sits in the same grid cell as the list and is shown only when no
        // item is left to choose.
        VazioItens.Visibility = itens.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // Fills the totals and button state once; later changes come through the TextChanged and
        // SelectionChanged handlers.
        Recalcular();
        Loaded += (_, _) =>
        {
            // Focus is deferred to Loaded because the text box cannot take focus before the window
            // is shown.
            TxtPessoas.Focus();
            TxtPessoas.SelectAll();
        };
    }

    // ---------------------------------------------------------- cálculo e estado da UI

    /// <summary>Pessoas na divisão igualitária: inteiro válido, entre 1 e <see cref="MaxPessoas"/>.</summary>
    private int Pessoas()
    {
        // Non-numeric or empty text leaves n at 0, which the clamp turns into 1; "150" becomes 99.
        _ = int.TryParse(TxtPessoas.Text, out var n);
        return Math.Clamp(n, 1, MaxPessoas);
    }

    /// <summary>Quanto ainda falta cobrar (nunca negativo) — nenhum pagamento pode estourar isso.</summary>
    private decimal Restante => Math.Max(0m, Math.Round(_comanda!.Restante, 2));

    /// <summary>Valor do pagamento pela modalidade selecionada, já limitado ao restante (centavos contam).</summary>
    private decimal ValorAtual()
    {
        // Equal split of the remaining amount, e.g. 100.00 / 3 = 33.333..., rounded below to
        // 33.33, leaving 66.67.
        var v = Tabs.SelectedIndex == 0
            ? Restante / Pessoas()                                                   // divide o que falta
            : LstItens.SelectedItems.Cast<ItemPagamento>().Sum(x => x.Item.SubTotal); // soma dos itens marcados
        // Midpoint rounds away from zero (0.125 -> 0.13), and the cap at Restante keeps a
        // selection of items from exceeding what is still owed.
        return Math.Min(Restante, Math.Round(v, 2, MidpointRounding.AwayFromZero));
    }

    /// <summary>Atualiza o rodapé de cada modalidade e os botões de valor/confirmar. Chamado a cada mudança.</summary>
    private void Recalcular()
    {
        // Guards against TextChanged or SelectionChanged firing during InitializeComponent, before
        // the tab is bound.
        if (_comanda == null) return;
        var v = ValorAtual();
        if (Tabs.SelectedIndex == 0)
        {
            LblValorPessoa.Text = v.ToString("C", Br);
            // Clamped at zero so the "will remain" figure never shows a negative value.
            LblRestante.Text = Math.Max(0m, Restante - v).ToString("C", Br);
        }
        else
        {
            var qtd = LstItens.SelectedItems.Count;
            LblSelQtd.Text = qtd == 0 ? "Nenhum item selecionado"
                : qtd == 1 ? "1 item selecionado" : $"{qtd} itens selecionados";
            LblSelTotal.Text = v.ToString("C", Br);
            BtnTodos.Content = qtd > 0 && qtd == LstItens.Items.Count ? "Desmarcar todos" : "Marcar todos";
        }
        // A zero value, such as no items marked or nothing remaining, disables registering.
        BtnRegistrar.IsEnabled = v > 0;
        TxtBtnRegistrar.Text = v > 0 ? "[Enter] Registrar " + v.ToString("C", Br) : "[Enter] Registrar pagamento";
    }

    private void AjustarPessoas(int delta)
    {
        // Writing Text triggers Pessoas_Changed, which recalculates; the caret is moved to the end
        // so typing continues after the digits.
        TxtPessoas.Text = Math.Clamp(Pessoas() + delta, 1, MaxPessoas).ToString();
        TxtPessoas.CaretIndex = TxtPessoas.Text.Length;
    }

    // ---------------------------------------------------------- eventos

    /// <summary>Diminuir pessoas (nunca menos de 1; o TextChanged recalcula).</summary>
    private void Menos_Click(object sender, RoutedEventArgs e) => AjustarPessoas(-1);

    /// <summary>Aumentar pessoas (no máximo <see cref="MaxPessoas"/>; o TextChanged recalcula).</summary>
    private void Mais_Click(object sender, RoutedEventArgs e) => AjustarPessoas(1);

    /// <summary>Alterna entre marcar todos os itens e desmarcar todos (o SelectionChanged recalcula).</summary>
    private void Todos_Click(object sender, RoutedEventArgs e)
    {
        // When every item is selected this unselects them all; any partial selection becomes a
        // full selection.
        if (LstItens.SelectedItems.Count == LstItens.Items.Count) LstItens.UnselectAll();
        else LstItens.SelectAll();
    }

    /// <summary>Teclas + e − ajustam o número de pessoas na divisão (como os botões − +).</summary>
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Outside the split tab, + and − reach the other controls untouched.
        if (Tabs.SelectedIndex != 0) return;
        if (e.Key == Key.Add || e.Key == Key.OemPlus) { AjustarPessoas(1);  e.Handled = true; }
        else if (e.Key == Key.Subtract || e.Key == Key.OemMinus) { AjustarPessoas(-1); e.Handled = true; }
    }

    /// <summary>Trocar de modalidade muda o valor — recalcula.</summary>
    private void Tabs_Changed(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles up from the inner ListBoxes too; without this check every item
        // click would also arrive here as a tab change.
        if (!ReferenceEquals(e.Source, Tabs)) return; // ignora bolhas de outros controles internos
        Recalcular();
    }

    /// <summary>Na caixa de pessoas só entram dígitos.</summary>
    private void Pessoas_PreviewTextInput(object sender, TextCompositionEventArgs e)
        => e.Handled = !e.Text.All(char.IsDigit);

    /// <summary>Número de pessoas mudou: divisão igualitária recalcula.</summary>
    private void Pessoas_Changed(object sender, TextChangedEventArgs e) => Recalcular();

    /// <summary>Seleção de itens mudou: modalidade por item recalcula.</summary>
    private void Itens_Changed(object sender, SelectionChangedEventArgs e) => Recalcular();

    /// <summary>Valida a modalidade (quantidade de pessoas ou itens marcados), o restante e o valor antes de fechar.</summary>
    private void Registrar_Click(object sender, RoutedEventArgs e)
    {
        // Falls back to the first payment method if nothing is selected.
        var i = LstFormas.SelectedIndex >= 0 ? LstFormas.SelectedIndex : 0;
        TipoPagamento = _formas[i].Tipo;
        TipoPagamentoNome = _formas[i].Nome;

        // Anything below one cent counts as settled; payment is refused and the tab must be closed
        // instead.
        if (Restante <= 0.009m)
        {
            _ = new MensagemDialog("Aviso", "A comanda já está quitada. Use Fechar conta.", true, false) { Owner = this }.ShowDialog();
            return;
        }
        if (Tabs.SelectedIndex == 0)
        {
            Modalidade = "divisao";
            // A fresh empty list, so a split never reports items left over from an earlier item
            // selection.
            ItensCobertos = new List<int>(); // divisão igualitária não amarra itens
        }
        else
        {
            var marcados = LstItens.SelectedItems.Cast<ItemPagamento>().ToList();
            if (marcados.Count == 0)
            {
                _ = new MensagemDialog("Aviso", "Selecione ao menos um item.", true, false) { Owner = this }.ShowDialog();
                return;
            }
            ItensCobertos = marcados.Select(x => x.Item.Id).ToList();
            Modalidade = "itens";
        }
        // Recomputed here instead of read from a label, so the value returned is the same capped,
        // rounded number used everywhere else.
        ValorPago = ValorAtual(); // limitado ao restante — o último pagamento não passa do que resta
        if (ValorPago <= 0)
        {
            _ = new MensagemDialog("Aviso", "Valor inválido.", true, false) { Owner = this }.ShowDialog();
            return;
        }
        // Setting DialogResult closes the modal dialog; ValorPago, TipoPagamento, Modalidade and
        // ItensCobertos are meant to be read only after this.
        DialogResult = true;
    }

    /// <summary>Cancela o pagamento parcial (nada é gravado).</summary>
    private void Cancelar_Click(object sender, RoutedEventArgs e)
        => DialogResult = false;
}

/// <summary>
/// Item da lista de seleção local. A lista é lida direto do <c>ComandaItem</c> (ProdutoNome/Quantidade/SubTotal).
/// <see cref="Detalhe"/> é a observação registrada no item.
/// </summary>
public class ItemPagamento
{
    private static readonly System.Globalization.CultureInfo Br = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");

    public ComandaItem Item { get; set; } = new();

    public string Nome => Item.ProdutoNome;

    /// <summary>Quantidade formatada ("2x").</summary>
    public string QuantidadeTexto => Item.Quantidade.ToString("0.###", Br) + "x";

    /// <summary>Subtotal do item formatado em reais.</summary>
    public string ValorTexto => Item.SubTotal.ToString("C", Br);

    /// <summary>Observação do item, eventualmente vazia.</summary>
    public string Detalhe => Item.Observacao?.Trim() ?? string.Empty;

    /// <summary>Indica se existe observação para exibir no card.</summary>
    public bool TemDetalhe => Detalhe.Length > 0;

    public override string ToString() => $"{QuantidadeTexto} {Nome} — {ValorTexto}";
}

/// <summary>Forma de pagamento da lista (tipo SEFAZ + nome + glifo de ícone).</summary>
public class FormaPagamentoItem
{
    public string Tipo { get; set; } = string.Empty;
    public string Nome { get; set; } = string.Empty;
    public string Glifo { get; set; } = string.Empty;
    public override string ToString() => Nome;
}
