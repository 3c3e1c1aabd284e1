/*
 * Reads the version text from a versao.txt file in the application's base directory. It falls back
 * to "0.0.0" when the file is missing, blank or unreadable. Both methods swallow every exception,
 * so callers never see I/O errors.
 */
using System;
using System.IO;

namespace PDV.Desktop
{
    /// <summary>Leitura simples da versão publicada junto com o executável.</summary>
    public static class VersaoApp
    {
        public static bool ArquivoVersaoExiste()
        {
            try
            {
                return File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "versao.txt"));
            }
            catch
            {
                return false;
            }
        }

        public static string Obter()
        {
            try
            {
                var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "versao.txt");
                if (File.Exists(path))
                {
                    // Surrounding whitespace and newlines are trimmed, so a file holding only
                    // blanks also ends in the fallback.
                    var conteudo = File.ReadAllText(path).Trim();
                    if (!string.IsNullOrWhiteSpace(conteudo))
                        return conteudo;
                }
            }
            catch
            {
            }

            return "0.0.0";
        }
    }
}
