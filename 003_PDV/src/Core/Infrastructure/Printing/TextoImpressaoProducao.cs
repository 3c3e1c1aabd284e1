/*
 * Reduces free text to printable ASCII for kitchen tickets. It trims the text, strips accents and
 * maps a few typographic symbols to ASCII look-alikes. It drops any other character outside space
 * to tilde except CR and LF, and by default uppercases the result. Normalizar is the uppercase
 * shorthand for ParaImpressora.
 */
using System;
using System.Text;

namespace PDV.Core.Infrastructure.Printing
{
    /// <summary>
    /// Textos curtos para ticket de cozinha (impressora térmica 48 colunas).
    /// </summary>
    public static class TextoImpressaoProducao
    {
        /// <summary>
        /// Remove acentos e caracteres fora do ASCII imprimível.
        /// </summary>
        public static string Normalizar(string texto) => ParaImpressora(texto);

        /// <summary>
        /// Null, empty or blank input returns an empty string. For example, "  Pão de Açúcar — 1ª "
        /// becomes "PAO DE ACUCAR - 1A".
        /// </summary>
        public static string ParaImpressora(string texto, bool maiusculas = true)
        {
            if (string.IsNullOrWhiteSpace(texto))
                return string.Empty;

            var s = RemoverAcentos(texto.Trim());
            // These symbols have no accent to strip and lie outside ASCII, so without this mapping
            // the filter below would delete them.
            s = s.Replace('—', '-').Replace('–', '-').Replace('·', ' ').Replace('•', '-')
                 .Replace('…', '.').Replace('º', 'o').Replace('ª', 'a');

            var sb = new StringBuilder(s.Length);
            foreach (var ch in s)
            {
                // Line breaks are kept so multi-line notes survive; tabs and other control
                // characters are dropped.
                if (ch != '\n' && ch != '\r' && (ch < ' ' || ch > '~'))
                    continue;
                sb.Append(ch);
            }

            s = sb.ToString();
            return maiusculas ? s.ToUpperInvariant() : s;
        }

        private static string RemoverAcentos(string texto)
        {
            // FormD splits letters such as ã into a base letter plus a combining mark, so dropping
            // the marks and recomposing leaves the plain letter. Letters with no decomposition,
            // such as ø, stay and are removed later by the ASCII filter in ParaImpressora.
            var normalized = texto.Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder(normalized.Length);
            foreach (var ch in normalized)
            {
                var uc = System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch);
                if (uc != System.Globalization.UnicodeCategory.NonSpacingMark)
                    sb.Append(ch);
            }

            return sb.ToString().Normalize(NormalizationForm.FormC);
        }
    }
}
