/*
 * Shows a progress window with a title and a message that callers can replace from any thread
 * while work runs.
 */
using System.Windows;

namespace PDV.Desktop.Wpf
{
    public partial class ProgressoNFCeDialog : Window
    {
        public ProgressoNFCeDialog()
        {
            InitializeComponent();
        }

        public ProgressoNFCeDialog(string titulo, string texto) : this()
        {
            Title = titulo;
            LblTitulo.Text = titulo;
            LblTexto.Text = texto;
        }

        public void Atualizar(string texto)
        {
            // Blank text is ignored and the previous message stays. Calls from other threads are
            // passed to the window's thread with a blocking Invoke.
            if (string.IsNullOrWhiteSpace(texto)) return;
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => Atualizar(texto));
                return;
            }

            LblTexto.Text = texto;
        }
    }
}
