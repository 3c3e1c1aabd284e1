/*
 * Lists the PDV shortcuts in four groups, and the same dialog also works as a picker. Clicking a
 * row that carries a key, or pressing F2 to F12, stores that key in TeclaEscolhida and closes with
 * DialogResult true. Esc, F1 or the close button close with false and leave TeclaEscolhida null.
 * The caller reads TeclaEscolhida after the dialog returns.
 */
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace PDV.Desktop.Wpf;

/// <summary>
/// Lista os atalhos do PDV. Pode ser só uma "cola" (F1) ou, além disso, acionar
/// uma tecla — útil no touch, onde gravar a tecla certa é impossível.
/// </summary>
public partial class AtalhosPdvDialog : Window
{
    /// <summary>Tecla para executar ao fechar. <c>null</c> = abriu só a cola.</summary>
    public Key? TeclaEscolhida { get; private set; }

    /// <summary>
    /// caixaAberto switches the F2 row between opening and closing the till, and usaComandas false
    /// drops the order-number row from the code-field list.
    /// </summary>
    public AtalhosPdvDialog(bool caixaAberto, bool usaComandas = true)
    {
        InitializeComponent();

        LstVenda.ItemsSource = new Atalho?[]
        {
            new("F2", caixaAberto ? "Fechar caixa" : "Abrir caixa", caixaAberto ? "Encerra o caixa atual." : "Libera as vendas.", Key.F2),
            new("F3", "Identificar consumidor", "CPF/CNPJ na nota.", Key.F3),
            new("F5", "Consultar preços", "Preço, categoria e estoque.", Key.F5),
            new("F6", "Pesquisar produtos", "Por nome ou código.", Key.F6),
            new("F7", "Cancelar venda", "Descarta a venda atual.", Key.F7),
            new("F8", "Concluir venda", "Abre o pagamento.", Key.F8),
            new("F9", "Cancelar item", "Remove o item selecionado.", Key.F9)
        }.Where(a => a is not null).ToArray();

        LstSistema.ItemsSource = new[]
        {
            new Atalho("F1", "Ajuda", "Esta tela de atalhos."),
            new("F4", "Controle de DAV", "Vendas sem nota emitida.", Key.F4),
            new("F10", "Sangria", "Retirada de dinheiro.", Key.F10),
            new("F11", "Suprimento", "Entrada de dinheiro.", Key.F11),
            new("F12", "Sair do sistema", "Pede confirmação.", Key.F12),
            new("Esc", "Fechar o PDV", "Fecha a tela de venda.")
        };

        // When usaComandas is false this slot holds null and the Where below removes it, so the
        // list shows four rows instead of five.
        LstCodigo.ItemsSource = new Atalho?[]
        {
            new("Enter", "Lançar o produto", "Código, referência ou ID."),
            new("Enter", "Concluir venda", "Com o campo vazio."),
            new("2*CÓDIGO", "Lançar com quantidade", "Ex.: 2*7891 ou 0,5*24."),
            usaComandas ? new Atalho("Nº + Enter", "Carregar comanda", "Número da comanda.") : null!,
            new("Etiqueta", "Balança", "Leia a etiqueta pesável.")
        }.Where(a => a is not null).ToArray();

        LstBusca.ItemsSource = new[]
        {
            new Atalho("↑  ↓", "Escolher o produto", "Sem sair da busca."),
            new("PgUp  PgDn", "Pular uma página"),
            new("Enter", "Lançar o produto", "Ou duplo clique."),
            new("3*NOME", "Já com a quantidade", "3*coca = 3 unidades."),
            new("Esc", "Limpar a busca", "Vazia, fecha a pesquisa.")
        };
    }

    /// <summary>
    /// Setting DialogResult closes a window shown with ShowDialog, so the key is stored first and
    /// can be read once the dialog returns.
    /// </summary>
    private void Escolher(Key tecla)
    {
        TeclaEscolhida = tecla;
        DialogResult = true;
    }

    /// <summary>Clique numa linha com atalho — executa a tela/ação pelo mouse (touch).</summary>
    private void Atalho_Click(object sender, MouseButtonEventArgs e)
    {
        // Only rows built with a key react to a click; rows such as F1, Esc or the Enter entries
        // have no Acao, so clicking them does nothing.
        if ((sender as FrameworkElement)?.DataContext is Atalho { Acao: { } tecla })
            Escolher(tecla);
    }

    private void Fechar_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        Key tecla = TeclaAtalho.De(e);
        if (tecla is Key.Escape or Key.F1)
        {
            // Esc ou a tecla desta própria tela: não escolhe nada.
            e.Handled = true;
            DialogResult = false;
            return;
        }

        // Keys that are neither Esc, F1 nor in F2 to F12 are left unhandled and keep routing to
        // the focused control.
        if (tecla is >= Key.F2 and <= Key.F12)
        {
            e.Handled = true;
            Escolher(tecla);
        }
    }

    /// <summary>
    /// Row model shared by all four lists; Acao is the key a click triggers, and Executavel is true
    /// exactly when there is one.
    /// </summary>
    private sealed class Atalho(string tecla, string titulo, string? detalhe = null, Key? acao = null)
    {
        public string Tecla { get; } = tecla;
        public string Titulo { get; } = titulo;
        /// <summary>
        /// DetalheSeparado puts a spaced middle dot before the detail, so "Por nome ou código."
        /// becomes "  ·  Por nome ou código.". It gives an empty string when there is no detail, as
        /// on the PgUp PgDn row.
        /// </summary>
        public string? Detalhe { get; } = detalhe;

        /// <summary>Todas as colunas alinham no texto cheio (TERMINAL-011).</summary>
        public string DetalheSeparado => string.IsNullOrEmpty(Detalhe) ? string.Empty : $"  ·  {Detalhe}";
        public Key? Acao { get; } = acao;
        public bool Executavel => Acao.HasValue;
    }
}
