/*
 * Modal notice shown when access is blocked; the message text passes through
 * MensagemDialogUtil.Preparar before display. Exibir first ensures a WPF application is available
 * and activates the window on load so it comes to the front. It then blocks until the user closes
 * it with OK, Enter or Escape, each of which sets DialogResult true.
 */
using System.Windows;
using System.Windows.Input;

namespace PDV.Desktop.Wpf
{
    /// <summary>Aviso visual de acesso bloqueado, sem som de sistema.</summary>
    public partial class AcessoBloqueadoDialog : Window
    {
        public AcessoBloqueadoDialog(string mensagem)
        {
            InitializeComponent();
            LblMensagem.Text = MensagemDialogUtil.Preparar(mensagem);
        }

        public static void Exibir(string mensagem)
        {
            AppNavigationHelper.GarantirAplicacaoWpf();

            var dlg = new AcessoBloqueadoDialog(mensagem);
            dlg.Loaded += (_, _) => dlg.Activate();
            dlg.ShowDialog();
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key is Key.Enter or Key.Escape)
            {
                DialogResult = true;
                e.Handled = true;
            }
        }
    }
}
