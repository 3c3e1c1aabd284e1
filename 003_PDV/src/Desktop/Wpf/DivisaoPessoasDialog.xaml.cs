/*
 * Splits a total among 1 to 50 people and returns the checked person's share. ValoresPorPessoa
 * holds the shares, and _linhas holds one radio button and value box per share at the same index.
 * Changing the people count rebuilds both lists from an equal split. Editing a box updates its
 * share when the box loses focus, and Apply is enabled only while the shares add up to the total.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace PDV.Desktop.Wpf;

/// <summary>
/// Divide o total entre pessoas (as mesmas regras do FormDivisaoPessoas das telas Windows
/// Forms): partes iguais com os centavos que sobram na primeira, cada parte editável, e o
/// valor da pessoa marcada é o que será cobrado agora.
/// </summary>
public partial class DivisaoPessoasDialog : Window
{
    private const int MaxPessoas = 50;
    private static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");

    private readonly decimal _total;
    private readonly List<(RadioButton Pessoa, TextBox Valor)> _linhas = new();

    /// <summary>Valor da pessoa marcada.</summary>
    public decimal ValorSelecionado { get; private set; }

    public List<decimal> ValoresPorPessoa { get; } = new();

    public DivisaoPessoasDialog(decimal total)
    {
        InitializeComponent();
        _total = total;
        LblTotal.Text = "Total a receber: " + total.ToString("C", Br);
        Dividir(2);
        Loaded += (_, _) => { TxtPessoas.Focus(); TxtPessoas.SelectAll(); };
    }

    /// <summary>
    /// Text that is empty or not a number counts as 1, and numbers are clamped, so 0 becomes 1 and
    /// 80 becomes 50.
    /// </summary>
    private int Pessoas => int.TryParse(TxtPessoas.Text, out var n) ? Math.Clamp(n, 1, MaxPessoas) : 1;

    /// <summary>Partes iguais; a diferença dos centavos fica com a primeira pessoa.</summary>
    private void Dividir(int pessoas)
    {
        // Rounding can push the shares over the total, so the first share absorbs the leftover of
        // either sign. For example, 1.00 among 6 rounds to 0.17 each, which sums to 1.02, so the
        // first person gets 0.15.
        var porPessoa = Math.Round(_total / pessoas, 2);
        var diferenca = _total - porPessoa * pessoas;
        ValoresPorPessoa.Clear();
        for (var i = 0; i < pessoas; i++)
            ValoresPorPessoa.Add(i == 0 ? porPessoa + diferenca : porPessoa);
        MontarLinhas();
    }

    private void MontarLinhas()
    {
        PnlPessoas.Children.Clear();
        _linhas.Clear();
        for (var i = 0; i < ValoresPorPessoa.Count; i++)
        {
            // The for variable is shared by every iteration, so each LostFocus handler needs its
            // own copy of the row index.
            var indice = i;
            var pessoa = new RadioButton
            {
                Content = $"Pessoa {i + 1}", GroupName = "Pessoa", IsChecked = i == 0,
                FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center
            };
            var valor = new TextBox
            {
                Text = ValoresPorPessoa[i].ToString("F2", Br), Width = 120, FontSize = 14,
                HorizontalContentAlignment = HorizontalAlignment.Right
            };
            valor.GotFocus += (_, _) => valor.SelectAll();
            valor.LostFocus += (_, _) => LerValor(indice);
            var linha = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
            DockPanel.SetDock(valor, Dock.Right);
            linha.Children.Add(valor);
            linha.Children.Add(pessoa);
            PnlPessoas.Children.Add(linha);
            _linhas.Add((pessoa, valor));
        }
        AtualizarRestante();
    }

    /// <summary>Valor inválido volta ao anterior; negativo vira zero.</summary>
    private void LerValor(int indice)
    {
        var caixa = _linhas[indice].Valor;
        // Unreadable text restores the previous share, and a readable value is rounded to cents
        // with negatives raised to zero.
        var valor = ValorDigitado.TentarLer(caixa.Text, out var v) ? Math.Max(0, Math.Round(v, 2)) : ValoresPorPessoa[indice];
        ValoresPorPessoa[indice] = valor;
        caixa.Text = valor.ToString("F2", Br);
        AtualizarRestante();
    }

    /// <summary>Só aplica quando as partes somam o total (diferença abaixo de meio centavo).</summary>
    private void AtualizarRestante()
    {
        var diferenca = _total - ValoresPorPessoa.Sum();
        // A gap under half a cent counts as closed and is shown as zero.
        var fecha = Math.Abs(diferenca) < 0.005m;
        LblRestante.Text = (fecha ? 0m : diferenca).ToString("C", Br);
        // A positive gap means money is still unassigned and a negative gap means the shares
        // exceed the total, and each case gets its own colour.
        LblRestante.Foreground = (Brush)FindResource(fecha ? "Sucesso" : diferenca > 0 ? "Aviso" : "Error");
        BtnAplicar.IsEnabled = fecha;
    }

    private void Aplicar()
    {
        // O valor em edição ainda não passou pelo LostFocus.
        for (var i = 0; i < _linhas.Count; i++)
            if (_linhas[i].Valor.IsKeyboardFocused) LerValor(i);
        // Reading the focused box may have reopened the gap, so the enabled state is checked
        // again.
        if (!BtnAplicar.IsEnabled) return;

        var marcada = _linhas.FindIndex(l => l.Pessoa.IsChecked == true);
        // If no person is checked, the index is -1 and the first share is used.
        ValorSelecionado = ValoresPorPessoa[Math.Max(0, marcada)];
        DialogResult = true;
    }

    private void TxtPessoas_TextChanged(object sender, TextChangedEventArgs e)
    {
        // The check skips events before the window has loaded, when the constructor has already
        // split in two. It also avoids rebuilding, and so losing edited shares, when the clamped
        // count is unchanged.
        if (IsLoaded && Pessoas != ValoresPorPessoa.Count) Dividir(Pessoas);
    }

    private void Menos_Click(object sender, RoutedEventArgs e) => TxtPessoas.Text = Math.Max(1, Pessoas - 1).ToString();
    private void Mais_Click(object sender, RoutedEventArgs e) => TxtPessoas.Text = Math.Min(MaxPessoas, Pessoas + 1).ToString();
    private void DividirIgual_Click(object sender, RoutedEventArgs e) => Dividir(Pessoas);

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Enter is caught in the preview phase, so it applies the split even while a value box has
        // focus.
        if (e.Key == Key.Enter) { e.Handled = true; Aplicar(); }
        else if (e.Key == Key.Escape) { e.Handled = true; DialogResult = false; }
    }

    private void Aplicar_Click(object sender, RoutedEventArgs e) => Aplicar();
    private void Cancelar_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
