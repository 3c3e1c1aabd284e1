using System.Windows;
using System.Windows.Input;
using PDV.Core.Infrastructure.Data;

namespace PDV.Desktop.Wpf;

/// <summary>
/// Auditoria local: cancelamentos, caixa, valores e mesas do período, com busca e envio manual
/// dos eventos pendentes à retaguarda.
/// </summary>
public partial class AuditoriaWindow : Window
{
    private readonly AuditoriaViewModel _vm;

    private AuditoriaWindow(DatabaseHelper db)
    {
        InitializeComponent();
        _vm = new AuditoriaViewModel(db);
        _vm.Mensagem += (titulo, texto, erro) =>
        {
            if (erro) DialogHelper.Aviso(this, titulo, texto);
            else DialogHelper.Informacao(this, titulo, texto);
        };
        DataContext = _vm;
        Loaded += (_, _) =>
        {
            _vm.Carregar();
            TxtBusca.Focus();
        };
    }

    public static void Abrir(Window owner, DatabaseHelper db)
    {
        new AuditoriaWindow(db) { Owner = owner }.ShowDialog();
    }

    private void Atualizar_Click(object sender, RoutedEventArgs e) => _vm.Carregar();

    private void LimparBusca_Click(object sender, RoutedEventArgs e)
    {
        _vm.LimparBusca();
        _vm.AplicarAgora();
        TxtBusca.Focus();
    }

    private async void EnviarPendentes_Click(object sender, RoutedEventArgs e) => await _vm.EnviarPendentesAsync();

    private void Fechar_Click(object sender, RoutedEventArgs e) => Close();

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.F5)
        {
            _vm.Carregar();
            e.Handled = true;
        }
        else if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control)
        {
            TxtBusca.Focus();
            TxtBusca.SelectAll();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            // Esc limpa a busca primeiro; com a busca vazia, fecha.
            if (_vm.TemBusca) LimparBusca_Click(sender, e);
            else Close();
            e.Handled = true;
        }
    }
}
