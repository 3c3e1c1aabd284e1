using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PDV.Desktop.Wpf;

/// <summary>
/// Diálogo de parcelamento de venda em crediário: escolhe a quantidade de parcelas
/// e o vencimento da primeira; a cada parcela seguinte soma um mês. O rateio conta centavos — cada parcela é
/// <c>total ÷ qtd</c> arredondado para baixo em 2 casas e a ÚLTIMA leva a diferença (assim a soma fecha com
/// o total).
/// </summary>
public partial class ParcelamentoCrediarioDialog : Window
{
    private static readonly CultureInfo PtBR = new("pt-BR");

    private readonly decimal _valorTotal;
    private bool _inicializado;

    /// <summary>Quantidade máxima de parcelas aceita.</summary>
    private const int MaxParcelas = 120;

    /// <summary>Resultado: uma entrada por parcela — vencimento e valor (soma = valor total da venda, em reais).</summary>
    public List<(DateTime Vencimento, decimal Valor)> Parcelas { get; private set; } = new();

    public ParcelamentoCrediarioDialog(decimal valorTotal)
    {
        _valorTotal = valorTotal;
        InitializeComponent();
        LblTotal.Text = "Total da venda: " + valorTotal.ToString("C", PtBR);
        DtpPrimeiroVencimento.SelectedDate = DateTime.Today;
        _inicializado = true;
        Recalcular();
    }

    /// <summary>
    /// Text and date events can fire while the XAML loads; the _inicializado flag ignores them
    /// until the constructor is done.
    /// </summary>
    private void TxtParcelas_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!_inicializado) return;
        Recalcular();
    }

    private void DtpVencimento_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_inicializado) return;
        Recalcular();
    }

    /// <summary>Lê a qtd de parcelas do campo — entre 1 e <see cref="MaxParcelas"/>.</summary>
    private int LerParcelas()
    {
        // Blank, non-numeric, zero or negative input becomes 1 instalment; values above
        // MaxParcelas are capped.
        if (!int.TryParse(TxtParcelas.Text, out var n) || n < 1) return 1;
        return Math.Min(n, MaxParcelas);
    }

    /// <summary>Prévia do rateio (mesma conta de <see cref="Confirmar"/>) a cada mudança de qtd ou vencimento.</summary>
    private void Recalcular()
    {
        int n = LerParcelas();
        DateTime primeiro = DtpPrimeiroVencimento.SelectedDate ?? DateTime.Today;
        decimal basePorParcela = Math.Floor(_valorTotal / n * 100m) / 100m;
        decimal ultima = basePorParcela + (_valorTotal - basePorParcela * n);

        LblRotuloParcela.Text = n == 1 ? "Parcela única" : $"{n} parcelas de";
        LblValorParcela.Text = basePorParcela.ToString("C", PtBR);
        LblUltimaParcela.Text = n > 1
            ? (ultima != basePorParcela ? $"Última parcela: {ultima.ToString("C", PtBR)} · " : "Última parcela ")
              + $"vence em {primeiro.AddMonths(n - 1):dd/MM/yyyy}"
            : $"Vence em {primeiro:dd/MM/yyyy}";
        LblTotalParcelado.Text = _valorTotal.ToString("C", PtBR);
    }

    private void TxtParcelas_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) { e.Handled = true; Confirmar(); }
    }

    private void Confirmar_Click(object sender, RoutedEventArgs e) => Confirmar();
    private void Cancelar_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) { e.Handled = true; Confirmar(); }
        else if (e.Key == Key.Escape) { e.Handled = true; DialogResult = false; }
    }

    private void Confirmar()
    {
        int n = LerParcelas();
        // If no date is picked, the first instalment falls due today.
        DateTime primeiro = DtpPrimeiroVencimento.SelectedDate ?? DateTime.Today;

        // Rateio em centavos: base = total/qtd truncado em 2 casas; última parcela = base + resíduo.
        decimal basePorParcela = Math.Floor(_valorTotal / n * 100m) / 100m;
        // Example: 100.00 over 3 gives a base of 33.33 and a remainder of 0.01, so the instalments
        // are 33.33, 33.33 and 33.34.
        decimal residuo = _valorTotal - basePorParcela * n; // resíduo dos centavos (só da última)

        var lista = new List<(DateTime, decimal)>();
        for (int i = 0; i < n; i++)
        {
            decimal valor = (i == n - 1) ? basePorParcela + residuo : basePorParcela;
            // AddMonths clamps to the end of the month: a first due date of Jan 31 gives Feb 28 or
            // 29, then Mar 31.
            lista.Add((primeiro.AddMonths(i), valor));
        }

        Parcelas = lista;
        DialogResult = true;
    }
}
