/*
 * Shows a modal confirm or cancel dialog whose answer is its DialogResult. Danger mode restyles
 * the confirm button and icon, starts focus on Cancel and drops the Enter hint from the confirm
 * button.
 */
using System.Windows;
using System.Windows.Input;

namespace PDV.Desktop.Wpf;

public partial class ConfirmacaoDialog : Window
{
    private readonly bool _perigo;

    public ConfirmacaoDialog(string titulo, string mensagem,
        string textoConfirmar = "Confirmar", bool perigo = false, string textoCancelar = "Cancelar")
    {
        InitializeComponent();

        _perigo = perigo;
        LblTitulo.Text = titulo;
        LblMensagem.Text = mensagem;
        // The Enter hint is left off in danger mode, because there Enter alone does not confirm.
        BtnConfirmar.Content = perigo ? textoConfirmar : "[Enter] " + textoConfirmar;
        BtnCancelar.Content = "[Esc] " + textoCancelar;

        if (perigo)
        {
            BtnConfirmar.Style = (Style)FindResource("DangerSolidButton");
            CirculoIcone.Background = (System.Windows.Media.Brush)FindResource("ErrorSoft");
            Icone.Foreground = (System.Windows.Media.Brush)FindResource("Error");
            Icone.Text = "\uE7BA"; // Warning
        }

        PreviewKeyDown += ConfirmacaoDialog_PreviewKeyDown;
        Loaded += (_, _) => (perigo ? (UIElement)BtnCancelar : BtnConfirmar).Focus();
    }

    private void ConfirmacaoDialog_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            // In danger mode Enter confirms only when the confirm button has focus. Since focus
            // starts on Cancel, a stray Enter cancels.
            DialogResult = !_perigo || ReferenceEquals(Keyboard.FocusedElement, BtnConfirmar);
        }
        else if (e.Key == Key.Escape)
        {
            e.Handled = true;
            DialogResult = false;
        }
    }

    private void BtnConfirmar_Click(object sender, RoutedEventArgs e) => DialogResult = true;
    private void BtnCancelar_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
