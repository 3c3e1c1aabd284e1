/*
 * Prepares text for thermal printers by trimming it, removing accents and upper-casing it. Null or
 * blank input gives an empty string.
 */
using System.Text;
using System.Globalization;

namespace PDV.Garcom;

/// <summary>
/// Normaliza texto para impressoras térmicas: caixa alta e sem acentos.
/// </summary>
public static class TextoImpressaoProducao
{
    public static string Normalizar(string? texto)
    {
        if (string.IsNullOrWhiteSpace(texto))
            return string.Empty;

        var semAcento = RemoverAcentos(texto.Trim());
        return semAcento.ToUpperInvariant();
    }

    private static string RemoverAcentos(string texto)
    {
        // FormD splits an accented letter into its base and a combining mark. The loop drops the
        // marks and FormC recomposes the rest, so "Pão de açúcar" becomes "Pao de acucar" before
        // upper-casing.
        var normalizado = texto.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(normalizado.Length);

        foreach (var c in normalizado)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                sb.Append(c);
        }

        return sb.ToString().Normalize(NormalizationForm.FormC);
    }
}
