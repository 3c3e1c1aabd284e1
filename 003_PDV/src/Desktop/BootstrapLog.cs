/*
 * Appends one line per exception to Logs\startup-bootstrap.log under the application folder, in
 * the form timestamp | step | exception type: message. Calls without an exception write nothing.
 * The path is built on first use and then cached, writes are serialized by a lock, and any failure
 * is swallowed.
 */
using System;
using System.IO;
using System.Text;

namespace PDV.Desktop;

/// <summary>
/// Diagnóstico do Program.Main antes do Logger existir: registra falhas da
/// inicialização em Logs/startup-bootstrap.log.
/// </summary>
internal static class BootstrapLog
{
    private static readonly object Lock = new();
    /// <summary>
    /// Set by the first call that carries an exception; the Logs folder is created at that point.
    /// </summary>
    private static string? _caminho;

    internal static void Escrever(string etapa, Exception? ex = null)
    {
        if (ex == null)
        {
            return;
        }

        try
        {
            if (_caminho == null)
            {
                var pasta = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");
                Directory.CreateDirectory(pasta);
                _caminho = Path.Combine(pasta, "startup-bootstrap.log");
            }

            var sb = new StringBuilder();
            // Uses local time with milliseconds. Only the exception's type name and message are
            // written, not its stack trace.
            sb.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
            sb.Append(" | ");
            sb.Append(etapa);

            if (ex != null)
            {
                sb.Append(" | ");
                sb.Append(ex.GetType().Name);
                sb.Append(": ");
                sb.Append(ex.Message);
            }

            lock (Lock)
            {
                File.AppendAllText(_caminho, sb + Environment.NewLine, Encoding.UTF8);
            }
        }
        catch
        {
            // nunca derruba o startup
        }
    }
}
