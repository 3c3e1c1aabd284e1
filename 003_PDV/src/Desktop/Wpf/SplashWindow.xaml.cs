/*
 * Code-behind for a startup window that shows the app version, a main message and an optional
 * detail line. Atualizar replaces the message and shows or hides the detail.
 * ConfigurarModoSincronizacao switches the texts to the initial-sync wording. AtualizarDetalhe
 * only changes the detail line and can mark it with an error color.
 */
using System.Windows;
using System.Windows.Media;

namespace PDV.Desktop.Wpf;

/// <summary>
/// Tela de abertura com mensagem e detalhe do andamento da inicialização.
/// </summary>
public partial class SplashWindow : Window
{
    public SplashWindow()
    {
        InitializeComponent();
        // The version text is shown with a "v" prefix.
        LblVersao.Text = "v" + VersaoApp.Obter();
    }

    public void Atualizar(string mensagem, string? detalhe = null)
    {
        LblMensagem.Text = mensagem;
        // A null, empty or whitespace detail collapses the label, so no blank row takes space.
        if (string.IsNullOrWhiteSpace(detalhe))
        {
            LblDetalhe.Visibility = Visibility.Collapsed;
            LblDetalhe.Text = string.Empty;
            return;
        }
        LblDetalhe.Text = detalhe;
        LblDetalhe.Visibility = Visibility.Visible;
    }

    public void ConfigurarModoSincronizacao()
    {
        LblTitulo.Text = "PDV";
        LblSubtitulo.Text = "Configuração inicial";
        LblMensagem.Text = "Aguarde, sincronizando dados com o servidor...";
        LblDetalhe.Visibility = Visibility.Visible;
        LblDetalhe.Text = "Preparando...";
    }

    public void AtualizarDetalhe(string detalhe, bool erro = false)
    {
        LblDetalhe.Text = detalhe;
        LblDetalhe.Visibility = Visibility.Visible;
        // The error color is only ever set and never reset here, so later details in the same
        // window keep it.
        if (erro)
            LblDetalhe.Foreground = new SolidColorBrush(Color.FromRgb(0xFB, 0x71, 0x85));
    }
}
