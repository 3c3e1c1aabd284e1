/*
 * Lists the other open comandas that are in service and lets the operator mark any of them. It
 * previews the combined total with a service fee percentage typed here, starting from the active
 * comanda's fee. Atualizar recomputes the preview whenever the selection or the fee text changes.
 * Juntar builds the result with the active comanda's Id first, then the marked Ids and the parsed
 * percentage, and closes with true.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PDV.Core.Domain.Entities;

namespace PDV.Desktop.Wpf;

/// <summary>
/// F9: junta outras comandas abertas na comanda ativa, com a taxa de serviço da conta conjunta.
/// </summary>
public partial class JuntarMesasDialog : Window
{
    private static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");
    /// <summary>
    /// Kept so its subtotal enters every preview and its Id heads the result list.
    /// </summary>
    private readonly Comanda _ativa;

    /// <summary>A comanda ativa (principal) primeiro, depois as marcadas.</summary>
    public List<int> ComandaIdsSelecionadas { get; private set; } = new();
    public decimal PercentualTaxa { get; private set; }

    public JuntarMesasDialog(Comanda ativa, List<Comanda> comandas)
    {
        InitializeComponent();
        _ativa = ativa;
        LblTitulo.Text = "Principal: " + Descrever(ativa);

        // Leaves out the active comanda itself and any comanda whose EmAtendimento is not 1. With
        // no rows left, LblVazio shows and the join button stays disabled.
        var outras = comandas
            .Where(c => c.Id != ativa.Id && c.EmAtendimento == 1)
            .Select(c => new LinhaComanda(c))
            .ToList();
        LstComandas.ItemsSource = outras;
        LblVazio.Visibility = outras.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // A taxa da comanda principal é o ponto de partida; 0 desliga a taxa na conjunta.
        TxtTaxa.Text = (ativa.TaxaAtiva ? ativa.PercentualTaxa : 0m).ToString("0.##", Br);
        // Runs once so the labels reflect the starting fee before anything is marked.
        Atualizar();
        Loaded += (_, _) => LstComandas.Focus();
    }

    private static string Descrever(Comanda c)
        => NumeracaoComanda.Titulo(c) + (string.IsNullOrWhiteSpace(c.MesaNome) ? " (avulsa)" : " · " + c.MesaNome);

    /// <summary>
    /// Text that does not parse under pt-BR, including an empty box, counts as 0, which shows "sem
    /// taxa".
    /// </summary>
    private decimal Taxa()
        => decimal.TryParse(TxtTaxa.Text, NumberStyles.Number, Br, out var t) ? t : 0m;

    private void Atualizar()
    {
        var marcadas = LstComandas.SelectedItems.Cast<LinhaComanda>().Select(l => l.Comanda).ToList();
        var subtotal = _ativa.Subtotal + marcadas.Sum(c => c.Subtotal);
        var taxa = Taxa();
        // Rounds the fee to cents with halves away from zero. For example, a subtotal of 123,45 at
        // 10% gives 12,345, which rounds to 12,35, for a total of 135,80.
        var valorTaxa = System.Math.Round(subtotal * taxa / 100m, 2, System.MidpointRounding.AwayFromZero);

        LblTaxaValor.Text = taxa > 0 ? "= " + valorTaxa.ToString("C", Br) : "sem taxa";
        LblTotal.Text = $"Total da conjunta: {(subtotal + valorTaxa).ToString("C", Br)}" +
                        (marcadas.Count == 0 ? "" : $"  ({marcadas.Count + 1} comandas)");
        BtnJuntar.IsEnabled = marcadas.Count > 0;
    }

    private void Comandas_Changed(object sender, SelectionChangedEventArgs e) => Atualizar();

    private void Taxa_Changed(object sender, TextChangedEventArgs e) => Atualizar();

    /// <summary>
    /// Accepts only digits and the pt-BR decimal comma as typed input.
    /// </summary>
    private void Taxa_PreviewTextInput(object sender, TextCompositionEventArgs e)
        => e.Handled = !e.Text.All(c => char.IsDigit(c) || c == ',');

    private void Juntar()
    {
        var marcadas = LstComandas.SelectedItems.Cast<LinhaComanda>().Select(l => l.Comanda.Id).ToList();
        // Enter with nothing marked leaves the dialog open and the results unchanged.
        if (marcadas.Count == 0) return;

        ComandaIdsSelecionadas = new List<int> { _ativa.Id };
        ComandaIdsSelecionadas.AddRange(marcadas);
        // The percentage is read again at confirm time, so it matches the last preview shown.
        PercentualTaxa = Taxa();
        DialogResult = true;
    }

    private void Juntar_Click(object sender, RoutedEventArgs e) => Juntar();

    private void Cancelar_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) { DialogResult = false; e.Handled = true; }
        else if (e.Key == Key.Enter) { Juntar(); e.Handled = true; }
    }

    private sealed class LinhaComanda
    {
        public LinhaComanda(Comanda comanda) => Comanda = comanda;

        public Comanda Comanda { get; }
        public string Titulo => Descrever(Comanda);
        public string Detalhe
        {
            get
            {
                // A null Itens list counts as zero items.
                var n = Comanda.Itens?.Count ?? 0;
                var itens = n == 1 ? "1 item" : $"{n} itens";
                return string.IsNullOrWhiteSpace(Comanda.ClienteNome) ? itens : $"{Comanda.ClienteNome.Trim()} · {itens}";
            }
        }
        /// <summary>
        /// Each row shows the comanda's TotalLiquido, while the combined preview sums Subtotal
        /// values and applies the fee typed here.
        /// </summary>
        public string Total => Comanda.TotalLiquido.ToString("C", Br);
    }
}
