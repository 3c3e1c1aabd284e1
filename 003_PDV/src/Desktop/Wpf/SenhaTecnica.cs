using System;
using System.Security.Cryptography;
using System.Text;
using System.Windows;

namespace PDV.Desktop.Wpf
{
    public static class SenhaTecnica
    {
        /// <summary>
        /// Exibe o diálogo de senha técnica. Retorna <c>true</c> quando o operador informa a senha correta.
        /// Em compilações de depuração (DEBUG), com um depurador anexado sempre retorna <c>true</c>.
        /// </summary>
        public static bool Verificar(Window? owner = null)
        {
#if DEBUG
            if (System.Diagnostics.Debugger.IsAttached) return true;
#endif

            var dlg = new SenhaTecnicaDialog
            {
                Owner = owner ?? Application.Current?.MainWindow,
                ShowInTaskbar = false
            };
            return dlg.ShowDialog() == true;
        }

        public static string GerarHash(string senha)
        {
            if (string.IsNullOrEmpty(senha)) return string.Empty;
            var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(senha));
            return Convert.ToHexString(bytes).ToLowerInvariant();
        }
    }
}
