using System.Globalization;

namespace PDV.Desktop.Wpf;

/// <summary>
/// Conversão compartilhada do valor que o usuário digitou em campos monetários de texto
/// para decimal.
/// </summary>
public static class ValorDigitado
{
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>
    /// Sem vírgula, o ponto é lido como separador decimal, então "10.50"
    /// significa R$ 10,50, não R$ 1050. Só interpreta vírgula como decimal quando ela aparece.
    /// </summary>
    public static bool TentarLer(string? texto, out decimal valor)
    {
        valor = 0;
        // Currency and percent signs and every space are stripped, so "R$ 1.234,56" becomes
        // "1.234,56" before parsing.
        var limpo = (texto ?? string.Empty)
            .Replace("R$", "")
            .Replace("%", "")
            .Replace(" ", "")
            .Trim();

        if (limpo.Length == 0) return false;

        // With a comma the text is read as pt-BR, where the dot groups thousands: "1.234,56" gives
        // 1234.56. Without one, invariant culture treats the dot as decimal: "10.50" gives 10.50.
        return limpo.Contains(',')
            ? decimal.TryParse(limpo, NumberStyles.Number, PtBr, out valor)
            : decimal.TryParse(limpo, NumberStyles.Number, CultureInfo.InvariantCulture, out valor);
    }

    /// <summary>
    /// Always two decimals with pt-BR separators, e.g. 1234.5 becomes "1.234,50".
    /// </summary>
    public static string Formatar(decimal valor) => valor.ToString("N2", PtBr);
}
