/*
 * Forwards status text to a callback and a progress dialog, running each update on the thread that
 * created the object. Both text overloads take the same path, and the colour argument is ignored.
 */
using System;
using PDV.Core.Application.Services.Interfaces;

namespace PDV.Desktop.Wpf
{
    public class PdvStatusUpdater : IStatusUpdater
    {
        private readonly Action<string> _atualizar;
        private readonly ProgressoNFCeDialog _dialog;
        private readonly System.Windows.Threading.Dispatcher _dispatcher;

        public PdvStatusUpdater(Action<string> atualizar, ProgressoNFCeDialog dialog)
        {
            _atualizar = atualizar;
            _dialog = dialog;
            // Captures the dispatcher of the constructing thread, so construction must happen on
            // the UI thread.
            _dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
        }

        public void AtualizarTexto(string texto)
        {
            Postar(texto);
        }

        public void AtualizarTexto(string texto, string cor)
        {
            Postar(texto);
        }

        public void ProcessarEventosUI()
        {
            // Vazio - WPF processa eventos automaticamente
        }

        private void Postar(string texto)
        {
            if (!_dispatcher.CheckAccess())
            {
                // Invoke blocks the worker until the UI thread has run the update; the nested call
                // then passes CheckAccess.
                _dispatcher.Invoke(() => Postar(texto));
                return;
            }

            _atualizar(texto);
            _dialog.Atualizar(texto);
        }
    }
}
