using System.Windows;
using System.Windows.Input;

namespace PDV.Desktop.Wpf;

/// <summary>
/// Novidades. Changelog em janela comum.
/// </summary>
public partial class NovidadesWindow : Window
{
    public NovidadesWindow(NovidadesService service)
    {
        InitializeComponent();
        // Nunca além da área útil — mesmo se a nota vier imensa.
        MaxHeight = SystemParameters.WorkArea.Height;

        var notas = service.Carregar();
        // Read state is fetched before Loaded marks everything read, so notes still count as new
        // during this display.
        DataContext = new NovidadesViewModel(notas, service.ObterLidas());

        // Ao abrir, considera tudo como lido — como qualquer changelog. Na próxima
        // abertura a nota aparece já vista. Fechar não marca nada.
        Loaded += (_, _) => service.MarcarComoLidas(notas);
    }

    private void BtnFechar_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>Enter fecha a janela.</summary>
    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            Close();
            // Handled stops Enter from also reaching other handlers after the window closes.
            e.Handled = true;
        }
    }
}
