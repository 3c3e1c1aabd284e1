using System;
using System.Drawing;
using System.Globalization;

namespace PDV.Desktop.Forms.Mesas;

/// <summary>
/// Cores dos cartões de mesa/comanda (livre, ocupada, pediu a conta) e o texto do tempo
/// decorrido desde a abertura da comanda (<c>Comanda.AbertoEm</c>, data ISO gravada em UTC).
/// </summary>
public static class MesasDashboardTema
{
    public static readonly Color VerdeDisponivel = Color.FromArgb(22, 163, 74);
    public static readonly Color VermelhoOcupada = Color.FromArgb(220, 38, 38);
    public static readonly Color AmareloConta    = Color.FromArgb(217, 119, 6);
    public static readonly Color FundoCard       = Color.White;
    public static readonly Color TextoEscuro     = Color.FromArgb(30, 41, 59);
    public static readonly Color TextoMedio      = Color.FromArgb(100, 116, 139);
    public static readonly Color TextoClaro      = Color.FromArgb(148, 163, 184);

    /// <summary>Largura inicial do painel da comanda (lado direito do split).</summary>
    public const int LarguraFixaAbaComanda = 460;

    /// <summary>Forma curta para a etiqueta do cartão: "5 min", "1h05", "2d 3h".</summary>
    public static string FormatarDecorrido(string? abertoEm)
    {
        if (!TentarDecorrido(abertoEm, out var t)) return "—";
        if (t.TotalMinutes < 1) return "agora";
        if (t.TotalHours < 1) return $"{(int)t.TotalMinutes} min";
        if (t.TotalDays < 1) return $"{(int)t.TotalHours}h{t.Minutes:00}";
        return $"{(int)t.TotalDays}d {t.Hours}h";
    }

    /// <summary>Forma longa para o painel da comanda: "Aberta há 1h 05min".</summary>
    public static string FormatarDecorridoLongo(string? abertoEm)
    {
        if (!TentarDecorrido(abertoEm, out var t)) return "Abertura não informada";
        if (t.TotalMinutes < 1) return "Aberta agora";
        if (t.TotalHours < 1) return $"Aberta há {(int)t.TotalMinutes} min";
        if (t.TotalDays < 1) return $"Aberta há {(int)t.TotalHours}h {t.Minutes:00}min";
        return $"Aberta há {(int)t.TotalDays}d {t.Hours}h {t.Minutes:00}min";
    }

    private static bool TentarDecorrido(string? abertoEm, out TimeSpan decorrido)
    {
        decorrido = TimeSpan.Zero;
        if (string.IsNullOrWhiteSpace(abertoEm)) return false;
        // Sem fuso no texto, a data é tomada como hora local (AssumeLocal).
        if (!DateTime.TryParse(abertoEm, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeLocal, out var aberto))
            return false;
        decorrido = DateTime.UtcNow - aberto;
        if (decorrido < TimeSpan.Zero) decorrido = TimeSpan.Zero;
        return true;
    }
}
