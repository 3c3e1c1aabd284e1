/*
 * Reads the PDV theme, three optional colors and a logo path, from the "Tema" object of the app
 * settings. Each value is checked, and anything missing or invalid becomes null. Aplicar then
 * recolors a PdvWindow's subtotal bar, shortcut buttons and main button with frozen brushes and
 * sealed styles derived from the window's own styles, and swaps in the logo. Parts whose value is
 * null keep their XAML look. Text contrast and hover shades come from a perceived-brightness test.
 * TemaSegmento separately loads a packaged background image chosen by the cached plan theme, but
 * only for a fixed set of segment names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PDV.Core.Application.Services;
using PDV.Core.Shared;

namespace PDV.Desktop.Wpf
{
    /// <summary>
    /// Tema visual do PDV: cores dos botões e do subtotal e a logo, lidos da configuração.
    /// </summary>
    public sealed class TemaPdv
    {
        /// <summary>
        /// Property names looked up inside the "Tema" JSON object.
        /// </summary>
        public const string ChaveCorBotaoPrincipal = "PdvCorBotaoPrincipal";
        public const string ChaveCorBotoes = "PdvCorBotoes";
        public const string ChaveCorSubtotal = "PdvCorSubtotal";
        public const string ChaveLogo = "PdvLogo";
        public const string PadraoBotaoPrincipal = "#8B0068";
        public const string PadraoBotoes = "#FFFFFF";
        public const string PadraoSubtotal = "#8B0068";

        /// <summary>
        /// Null means this item is not customized, and Aplicar leaves the matching control as the
        /// XAML defines it.
        /// </summary>
        public Color? CorBotaoPrincipal { get; init; }

        public Color? CorBotoes { get; init; }

        public Color? CorSubtotal { get; init; }
        public string? CaminhoLogo { get; init; }
        /// <summary>
        /// True as soon as any one item is set.
        /// </summary>
        public bool Personalizado => CorBotaoPrincipal != null || CorBotoes != null || CorSubtotal != null
            || CaminhoLogo != null;

        /// <returns>Tema do PDV.</returns>
        public static TemaPdv Carregar()
        {
            // A "Tema" value that is not a JSON object makes the as cast yield null, and DeJson
            // then returns an all-null theme. Exceptions while loading settings are logged and
            // give the default theme instead.
            try
            {
                return DeJson(PDV.Core.Infrastructure.Configuration.AppSettingsManager.Carregar(null)["Tema"]
                    as Newtonsoft.Json.Linq.JObject);
            }
            catch (Exception ex)
            {
                Logger.Warning("Tema do PDV não carregado, usando o padrão — " + ex.Message, "TemaPdv");
                return new TemaPdv();
            }
        }

        public static TemaPdv DeJson(Newtonsoft.Json.Linq.JObject? tema)
        {
            // A missing key yields null through the ?. chain, and LerCor and ResolverLogo both
            // treat null as "not set".
            return new TemaPdv
            {
                CorBotaoPrincipal = LerCor(tema?[ChaveCorBotaoPrincipal]?.ToString()),
                CorBotoes = LerCor(tema?[ChaveCorBotoes]?.ToString()),
                CorSubtotal = LerCor(tema?[ChaveCorSubtotal]?.ToString()),
                CaminhoLogo = ResolverLogo(tema?[ChaveLogo]?.ToString())
            };
        }

        public static string? ResolverLogo(string? valor)
        {
            if (string.IsNullOrWhiteSpace(valor))
                return null;
            // A relative value such as "logo.png" is resolved under the application data
            // directory. If the file does not exist, the logo counts as unset.
            var caminho = Path.IsPathRooted(valor)
                ? valor
                : Path.Combine(PDV.Core.Shared.Constants.ApplicationConstants.GetDataDirectory(), valor);
            return File.Exists(caminho) ? caminho : null;
        }

        /// <returns>Imagem congelada ou null.</returns>
        public static BitmapImage? CarregarImagem(string? caminho)
        {
            // If the path is blank or the file is missing, the method returns null without logging
            // anything.
            if (string.IsNullOrWhiteSpace(caminho) || !File.Exists(caminho))
                return null;
            try
            {
                var img = new BitmapImage();
                img.BeginInit();
                // OnLoad reads the whole file during EndInit, so the file is not kept open
                // afterwards. IgnoreImageCache makes a replaced file at the same path load fresh.
                img.CacheOption = BitmapCacheOption.OnLoad;
                img.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                img.UriSource = new Uri(caminho, UriKind.Absolute);
                img.EndInit();
                // Freezing makes the image immutable and usable from any thread. A decode or URI
                // failure falls to the catch and returns null.
                img.Freeze();
                return img;
            }
            catch (Exception ex)
            {
                Logger.Warning("Logo do PDV inválida (" + caminho + ") — " + ex.Message, "TemaPdv");
                return null;
            }
        }

        /// <returns>Cor — Color? (vazio = sem tema personalizado nesse item).</returns>
        public static Color? LerCor(string? valor)
        {
            if (string.IsNullOrWhiteSpace(valor))
                return null;
            // Text that cannot be parsed falls back to Color.Empty. That value, and any fully
            // transparent color, count as unset. For any other color the alpha is dropped, so the
            // result is always opaque.
            var cor = TemaCores.ParseCor(valor, System.Drawing.Color.Empty);
            if (cor == System.Drawing.Color.Empty || cor.A == 0)
                return null;
            return Color.FromRgb(cor.R, cor.G, cor.B);
        }

        /// <summary>
        /// Weighted luminance below 0.6 of full brightness counts as dark. For #8B0068: 0.299*139 +
        /// 0.587*0 + 0.114*104 = 53.417, and 53.417/255 ≈ 0.21, so it is dark. White gives 1.0, so
        /// it is light.
        /// </summary>
        public static bool EhEscura(Color cor)
            => (0.299 * cor.R + 0.587 * cor.G + 0.114 * cor.B) / 255d < 0.6;

        /// <summary>
        /// White text goes on dark backgrounds and a fixed very dark text color goes on light ones.
        /// </summary>
        public static Color Contraste(Color fundo)
            => EhEscura(fundo) ? Color.FromRgb(0xFF, 0xFF, 0xFF) : Color.FromRgb(0x2B, 0x1B, 0x28);

        // fator>0 clareia (em direção ao branco) e <0 escurece.
        public static Color Ajustar(Color cor, double fator)
        {
            // Each channel moves toward 255 by the given fraction, or is scaled down by it.
            // Lightening 139 by 0.14 gives 139+116*0.14 = 155.24, so 155. Darkening 255 by -0.12
            // gives 224.4, so 224. Factors between -1 and 1 keep results within 0–255.
            byte Canal(byte c) => (byte)Math.Round(fator >= 0
                ? c + (255 - c) * fator
                : c * (1 + fator));
            return Color.FromRgb(Canal(cor.R), Canal(cor.G), Canal(cor.B));
        }

        /// <summary>
        /// Dark colors get 14% lighter on hover and light ones 5% darker, so white buttons do not
        /// wash out.
        /// </summary>
        private static Color Hover(Color cor)
            => EhEscura(cor) ? Ajustar(cor, 0.14) : Ajustar(cor, -0.05);

        private static SolidColorBrush Pincel(Color cor)
        {
            var pincel = new SolidColorBrush(cor);
            // A frozen brush is immutable and can be shared by the style setters.
            pincel.Freeze();
            return pincel;
        }

        public void Aplicar(PdvWindow janela, Border barraSubtotal, TextBlock rotuloSubtotal,
            TextBlock valorSubtotal, Panel atalhos, Button botaoPrincipal, FrameworkElement marcaPadrao,
            Image logo)
        {
            // Label and value share one contrast brush, so both stay readable on the new bar
            // color.
            if (CorSubtotal is { } subtotal)
            {
                barraSubtotal.Background = Pincel(subtotal);
                var contraste = Pincel(Contraste(subtotal));
                rotuloSubtotal.Foreground = contraste;
                valorSubtotal.Foreground = contraste;
            }

            if (CorBotoes is { } botoes)
            {
                // Both styles must exist in the window's resources, because FindResource throws
                // when a key is not found.
                var baseAtalho = (Style)janela.FindResource("BotaoAtalho");
                var basePerigo = (Style)janela.FindResource("BotaoAtalhoPerigo");
                var estiloAtalho = EstiloBotao(baseAtalho, botoes, Contraste(botoes));
                // The danger variant is also based on the normal shortcut style. It keeps the
                // custom background and only switches to a fixed warning text color, light on dark
                // backgrounds and strong on light ones.
                var estiloPerigo = EstiloBotao(baseAtalho, botoes,
                    EhEscura(botoes) ? Color.FromRgb(0xFE, 0xCD, 0xD3) : Color.FromRgb(0xE1, 0x1D, 0x48));
                foreach (var child in atalhos.Children)
                {
                    // Only direct Button children are changed, and only when their style is
                    // reference-equal to one of the two base styles. Buttons with any other style,
                    // and nested buttons, keep their look.
                    if (child is not Button atalho)
                        continue;
                    if (atalho.Style == baseAtalho)
                        atalho.Style = estiloAtalho;
                    else if (atalho.Style == basePerigo)
                        atalho.Style = estiloPerigo;
                }
            }

            if (CorBotaoPrincipal is { } principal)
                botaoPrincipal.Style = EstiloBotao((Style)janela.FindResource("BotaoAtalho"),
                    principal, Contraste(principal));

            var imagemLogo = CarregarImagem(CaminhoLogo);
            // The default mark is hidden only when the logo actually loaded, so a bad file still
            // leaves a visible brand.
            if (imagemLogo != null)
            {
                logo.Source = imagemLogo;
                logo.Visibility = Visibility.Visible;
                marcaPadrao.Visibility = Visibility.Collapsed;
            }
        }

        private static Style EstiloBotao(Style baseStyle, Color fundo, Color texto)
        {
            // A light background gets a 12% darker border, so a white button keeps a visible edge.
            // For white, 255 becomes 224.
            var borda = EhEscura(fundo) ? fundo : Ajustar(fundo, -0.12);
            var sobreDo = Hover(fundo);

            // BasedOn keeps the base style's template and other setters, and only the colors are
            // overridden.
            var estilo = new Style(typeof(Button), baseStyle);
            estilo.Setters.Add(new Setter(Control.BackgroundProperty, Pincel(fundo)));
            estilo.Setters.Add(new Setter(Control.BorderBrushProperty, Pincel(borda)));
            estilo.Setters.Add(new Setter(Control.ForegroundProperty, Pincel(texto)));

            var sobre = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            sobre.Setters.Add(new Setter(Control.BackgroundProperty, Pincel(sobreDo)));
            sobre.Setters.Add(new Setter(Control.BorderBrushProperty,
                Pincel(EhEscura(fundo) ? sobreDo : Ajustar(fundo, -0.18))));
            estilo.Triggers.Add(sobre);

            // This trigger is added after the hover trigger, so when a button is both hovered and
            // pressed, the pressed background wins.
            var pressionado = new Trigger { Property = ButtonBase.IsPressedProperty, Value = true };
            pressionado.Setters.Add(new Setter(Control.BackgroundProperty, Pincel(Ajustar(fundo, -0.12))));
            estilo.Triggers.Add(pressionado);

            // Sealing freezes the style before it is assigned to buttons.
            estilo.Seal();
            return estilo;
        }
    }

    /// <summary>
    /// Personalização do PDV por segmento de negócio — imagem de fundo conforme o tema do plano.
    /// </summary>
    public static class TemaSegmento
    {
        // Temas que têm imagem de fundo em Imagens/Segmentos — devem casar com os JPGs do projeto.
        private static readonly HashSet<string> TemasComFundo = new(StringComparer.OrdinalIgnoreCase)
        {
            "padaria", "mercado", "restaurante", "sorveteria", "bolos", "papelaria",
            "espetinho", "salao", "barbearia", "pizzaria", "farmacia"
        };

        /// <summary>
        /// Compares the cached plan theme case-insensitively. A null cache value gives false.
        /// </summary>
        public static bool EhFarmacia()
            => string.Equals(VerificacaoPlanoService.ObterTemaPdvDoCache(), "farmacia",
                StringComparison.OrdinalIgnoreCase);

        /// <returns>Fundo do segmento.</returns>
        public static BitmapImage? CarregarFundoDoPlano()
        {
            var tema = VerificacaoPlanoService.ObterTemaPdvDoCache();
            // A null or unlisted theme gives no background. The match ignores case, and the file
            // name uses the theme in lowercase, so "Padaria" loads Imagens/Segmentos/padaria.jpg
            // from the application's resources.
            if (tema == null || !TemasComFundo.Contains(tema))
                return null;
            try
            {
                var fundo = new BitmapImage();
                fundo.BeginInit();
                fundo.CacheOption = BitmapCacheOption.OnLoad;
                fundo.UriSource =
                    new Uri("pack://application:,,,/Imagens/Segmentos/" + tema.ToLowerInvariant() + ".jpg");
                fundo.EndInit();
                fundo.Freeze();
                return fundo;
            }
            catch (Exception ex)
            {
                // A resource that is missing or fails to decode is logged, and the caller gets
                // null and no background.
                Logger.Warning("Fundo do segmento '" + tema + "' não carregado: " + ex.Message, "TemaSegmento");
                return null;
            }
        }
    }
}
