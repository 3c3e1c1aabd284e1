/*
 * Asks for a name, pre-filled with the trimmed initial value. Confirmar stores the trimmed text
 * and closes with true, while Escape or cancel close with false and leave ClienteNome empty.
 */
using System.Windows;
using System.Windows.Input;

namespace PDV.Desktop.Wpf;

/// <summary>Nome do cliente da comanda; em branco remove o nome.</summary>
public partial class NomeClienteDialog : Window
{
    /// <summary>Nome informado, sem espaços nas pontas ("" quando removido).</summary>
    public string ClienteNome { get; private set; } = string.Empty;

    public NomeClienteDialog(string titulo, string subtitulo, string textoBotao, string? valorInicial, string dica)
    {
        InitializeComponent();
        Title = titulo;
        LblTitulo.Text = titulo;
        LblSubtitulo.Text = subtitulo;
        BtnConfirmar.Content = textoBotao;
        LblDica.Text = dica;
        TxtNome.Text = valorInicial?.Trim() ?? string.Empty;
        Loaded += (_, _) =>
        {
            TxtNome.Focus();
            // With the whole text selected, typing replaces the old name at once.
            TxtNome.SelectAll();
        };
    }

    private void Confirmar()
    {
        // There is no validation, so Enter confirms even an empty or whitespace-only box.
        ClienteNome = TxtNome.Text.Trim();
        DialogResult = true;
    }

    private void Confirmar_Click(object sender, RoutedEventArgs e) => Confirmar();

    private void Cancelar_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) { DialogResult = false; e.Handled = true; }
        else if (e.Key == Key.Enter) { Confirmar(); e.Handled = true; }
    }
}
