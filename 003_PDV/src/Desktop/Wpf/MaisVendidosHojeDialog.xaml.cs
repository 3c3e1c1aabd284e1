using System.Windows;
using System.Windows.Input;
using PDV.Core.Infrastructure.Data;

namespace PDV.Desktop.Wpf;

/// <summary>
/// Pódio dos produtos mais vendidos: os do caixa aberto do operador desde a abertura ou, sem
/// caixa aberto, as vendas de hoje de todos os caixas.
/// </summary>
public partial class MaisVendidosHojeDialog : Window
{
    public MaisVendidosHojeDialog(DatabaseHelper db)
    {
        InitializeComponent();
        var (produtos, caixa, abertura) = db.BuscarProdutosVendidosCaixaAtual(Sessao.UsuarioID);
        Ranking = caixa != null
            ? new RankingProdutosViewModel("do caixa", "caixa", "Nenhum produto vendido neste caixa ainda.")
            : new RankingProdutosViewModel("de hoje", "dia", "Nenhum produto vendido hoje ainda.");
        Ranking.Carregar(produtos);
        LblPeriodo.Text = caixa != null && abertura.HasValue
            ? $"Caixa aberto em {abertura.Value:dd/MM/yyyy HH:mm}"
            : "Vendas de hoje, todos os caixas";
        DataContext = this;
    }

    public RankingProdutosViewModel Ranking { get; }

    private void Fechar_Click(object sender, RoutedEventArgs e) => Close();

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape || e.Key == Key.Enter)
        {
            Close();
            e.Handled = true;
        }
    }
}
