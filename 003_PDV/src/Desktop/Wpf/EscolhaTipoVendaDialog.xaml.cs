using System.Windows;
using System.Windows.Input;

namespace PDV.Desktop.Wpf;

/// <summary>
/// Escolha do documento da venda: NFC-e (F7/Enter) ou pedido não fiscal (F10). Mesmo papel do
/// FormEscolhaTipoVenda das telas Windows Forms.
/// </summary>
public partial class EscolhaTipoVendaDialog : Window
{
    /// <summary>true = NFC-e. Só vale quando <c>ShowDialog()</c> devolveu true.</summary>
    public bool EmitirNFCe { get; private set; }

    /// <param name="permitirNfceTef">Pagamento TEF já aprovado (ou prestes a rodar): o aviso
    /// lembra que a transação do cartão segue com o documento escolhido.</param>
    public EscolhaTipoVendaDialog(bool permitirNfceTef)
    {
        InitializeComponent();
        LblDescricao.Text = permitirNfceTef
            ? "Pagamento no cartão (TEF): a transação acompanha o documento escolhido."
            : "Escolha o documento desta venda.";
        Loaded += (_, _) => BtnNfce.Focus();
    }

    private void Escolher(bool nfce)
    {
        EmitirNFCe = nfce;
        DialogResult = true;
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Com Alt, o WPF manda a tecla em SystemKey (F10 é a tecla de menu do Windows).
        var tecla = e.Key == Key.System ? e.SystemKey : e.Key;
        switch (tecla)
        {
            case Key.F7:
            case Key.Enter when !ReferenceEquals(Keyboard.FocusedElement, BtnNaoFiscal):
                Escolher(true);
                break;
            case Key.F10:
            case Key.Enter:
                Escolher(false);
                break;
            case Key.Escape:
                DialogResult = false;
                break;
            default:
                return;
        }
        e.Handled = true;
    }

    private void Nfce_Click(object sender, RoutedEventArgs e) => Escolher(true);
    private void NaoFiscal_Click(object sender, RoutedEventArgs e) => Escolher(false);
    private void Cancelar_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
