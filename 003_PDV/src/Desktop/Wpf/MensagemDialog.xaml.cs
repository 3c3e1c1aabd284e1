using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace PDV.Desktop.Wpf;

/// <summary>
/// Mensagem com um só botão (OK): informação, aviso (<paramref name="aviso"/>) ou erro
/// (<paramref name="temErro"/>), no visual do <see cref="ConfirmacaoDialog"/>.
/// </summary>
public partial class MensagemDialog : Window
{
    public MensagemDialog(string titulo, string mensagem, bool aviso = false, bool temErro = false)
    {
        InitializeComponent();

        Title = titulo;
        LblTitulo.Text = titulo;
        LblMensagem.Text = MensagemDialogUtil.Preparar(mensagem);

        // Erro prevalece sobre aviso quando os dois vêm marcados.
        if (temErro)
            Tom("ErrorSoft", "Error", "\uE783");
        else if (aviso)
            Tom("AvisoSoft", "Aviso", "\uE7BA");

        Loaded += (_, _) => BtnOk.Focus();
    }

    private void Tom(string fundo, string cor, string glifo)
    {
        CirculoIcone.Background = (Brush)FindResource(fundo);
        Icone.Foreground = (Brush)FindResource(cor);
        Icone.Text = glifo;
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key is Key.Enter or Key.Escape)
        {
            e.Handled = true;
            DialogResult = true;
        }
    }

    private void BtnOk_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
