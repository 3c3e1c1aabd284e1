using Microsoft.Extensions.Configuration;
using System;
using System.Drawing;

namespace PDV.Desktop
{
    /// <summary>
    /// Helper para obter cores do tema do appsettings.json
    /// </summary>
    public static class TemaCores
    {
        /// <summary>
        /// Obtém a cor de fundo do login
        /// </summary>
        public static Color GetCorFundoLogin(IConfiguration config)
        {
            // A missing config, a missing key or an unparsable value all fall back to the default
            // colour.
            var corHex = config?["Tema:CorFundoLogin"];
            return ParseCor(corHex, Color.White);
        }

        /// <summary>
        /// Obtém a cor de fundo do painel do login
        /// </summary>
        public static Color GetCorFundoPainelLogin(IConfiguration config)
        {
            var corHex = config?["Tema:CorFundoPainelLogin"];
            return ParseCor(corHex, Color.White);
        }

        /// <summary>
        /// Obtém a cor de fundo do PDV
        /// </summary>
        public static Color GetCorFundoPdv(IConfiguration config)
        {
            var corHex = config?["Tema:CorFundoPdv"];
            return ParseCor(corHex, Color.Teal);
        }

        /// <summary>
        /// Obtém a cor da barra de título do PDV (Número do Caixa)
        /// </summary>
        public static Color GetCorBarraTopoPdv(IConfiguration config)
        {
            var corHex = config?["Tema:CorBarraTopoPdv"];
            // 3,52,83 has luminance of about 0.16, so GetCorContrasteComFundo gives white text on
            // it.
            return ParseCor(corHex, Color.FromArgb(3, 52, 83)); // Padrão: #033453
        }

        /// <summary>
        /// Obtém a cor de fundo do painel do cupom (DataGridView) do PDV
        /// </summary>
        public static Color GetCorFundoPainelCupomPdv(IConfiguration config)
        {
            var corHex = config?["Tema:CorFundoPainelCupomPdv"];
            return ParseCor(corHex, Color.White); // Padrão: #FFFFFF
        }

        /// <summary>
        /// Obtém a cor de fundo do painel do total da venda (lblTotal) do PDV
        /// </summary>
        public static Color GetCorFundoTotalVendaPdv(IConfiguration config)
        {
            var corHex = config?["Tema:CorFundoTotalVendaPdv"];
            return ParseCor(corHex, Color.White); // Padrão: #FFFFFF
        }

        /// <summary>
        /// Obtém a cor de fundo da área de botões e totalizador do PDV
        /// </summary>
        public static Color GetCorFundoBarraBotoesPdv(IConfiguration config)
        {
            var corHex = config?["Tema:CorFundoBarraBotoesPdv"];
            return ParseCor(corHex, Color.FromArgb(55, 55, 60)); // Padrão: #37373C
        }

        /// <summary>
        /// Obtém a cor da fonte do valor total da venda (lblTotal) do PDV
        /// </summary>
        public static Color GetCorFonteValorTotalVendaPdv(IConfiguration config)
        {
            var corHex = config?["Tema:CorFonteValorTotalVendaPdv"];
            // Color.Empty means "not set". The caller is expected to work out a contrasting colour
            // from the background in that case.
            return ParseCor(corHex, Color.Empty); // null = auto-contraste
        }

        /// <summary>
        /// Obtém a cor da fonte da label "TOTAL GERAL" do PDV
        /// </summary>
        public static Color GetCorFonteLabelTotalVendaPdv(IConfiguration config)
        {
            var corHex = config?["Tema:CorFonteLabelTotalVendaPdv"];
            return ParseCor(corHex, Color.Empty); // null = auto-contraste
        }

        /// <summary>
        /// Obtém a cor do contraste baseado na cor de fundo (preto ou branco)
        /// </summary>
        public static Color GetCorContrasteComFundo(Color corFundo)
        {
            // Calcular luminância da cor de fundo
            double luminance = (0.299 * corFundo.R + 0.587 * corFundo.G + 0.114 * corFundo.B) / 255;
            
            // Se fundo é claro, retorna preto; caso contrário, retorna branco
            return luminance > 0.5 ? Color.Black : Color.White;
        }

        /// <summary>
        /// Tenta converter valor de cor para Color. Suporta: #RRGGBB, #AARRGGBB, nome (Blue), "R,G,B" ou "R,G,B,A"
        /// </summary>
        public static Color ParseCor(string value, Color defaultColor)
        {
            // Null, empty or blank values give the default. Anything else is trimmed before
            // parsing.
            if (string.IsNullOrWhiteSpace(value))
            {
                return defaultColor;
            }

            value = value.Trim();

            // Formato hex: #RRGGBB ou #AARRGGBB
            if (value.StartsWith("#", StringComparison.Ordinal))
            {
                try
                {
                    if (value.Length == 7) // #RRGGBB
                    {
                        var r = Convert.ToInt32(value.Substring(1, 2), 16);
                        var g = Convert.ToInt32(value.Substring(3, 2), 16);
                        var b = Convert.ToInt32(value.Substring(5, 2), 16);
                        return Color.FromArgb(255, r, g, b);
                    }
                    if (value.Length == 9) // #AARRGGBB
                    {
                        var a = Convert.ToInt32(value.Substring(1, 2), 16);
                        var r = Convert.ToInt32(value.Substring(3, 2), 16);
                        var g = Convert.ToInt32(value.Substring(5, 2), 16);
                        var b = Convert.ToInt32(value.Substring(7, 2), 16);
                        return Color.FromArgb(a, r, g, b);
                    }
                }
                catch { return defaultColor; }
            }

            // Formato RGB: "255,100,50" ou "255,100,50,200" (R,G,B ou R,G,B,A)
            if (value.Contains(",", StringComparison.Ordinal))
            {
                // Needs at least three integer parts. Each channel is clamped to 0..255, so
                // "300,-5,10" becomes 255,0,10. Extra parts after the fourth are ignored, and a
                // bad alpha keeps 255.
                var parts = value.Split(',');
                if (parts.Length >= 3 && int.TryParse(parts[0].Trim(), out int r) &&
                    int.TryParse(parts[1].Trim(), out int g) && int.TryParse(parts[2].Trim(), out int b))
                {
                    var alpha = 255;
                    if (parts.Length >= 4 && int.TryParse(parts[3].Trim(), out int a))
                    {
                        alpha = Math.Max(0, Math.Min(255, a));
                    }
                    return Color.FromArgb(alpha,
                        Math.Max(0, Math.Min(255, r)),
                        Math.Max(0, Math.Min(255, g)),
                        Math.Max(0, Math.Min(255, b)));
                }
            }

            // Nome de cor (Blue, Red, etc) - case-insensitive
            try
            {
                // An unknown name gives a zero, non-known colour. The check rejects that, so
                // unknown names end at the default.
                var color = Color.FromName(value);
                if (color.IsKnownColor || color.A != 0 || color.R != 0 || color.G != 0 || color.B != 0)
                {
                    return color;
                }
            }
            catch { }

            return defaultColor;
        }

        /// <summary>
        /// Converte uma Color para hex string ("#RRGGBB")
        /// </summary>
        public static string ColorToHex(Color cor)
        {
            // Empty or fully transparent colours give "". Alpha is otherwise dropped, so #80FF0000
            // comes back as #FF0000.
            if (cor == Color.Empty || cor.A == 0)
            {
                return "";
            }
            return $"#{cor.R:X2}{cor.G:X2}{cor.B:X2}";
        }
    }
}
