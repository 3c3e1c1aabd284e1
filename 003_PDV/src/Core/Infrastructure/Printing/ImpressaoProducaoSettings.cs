/*
 * Holds kitchen-ticket print preferences read from the ImpressaoProducao section of the app
 * settings and applies them to an EscPos builder. FromValores clamps every numeric value to its
 * allowed range. Carregar falls back to defaults on any error. AplicarFonteItem and
 * EspacarAposItem emit the item font and the spacing after each item. LinhasSabores turns pizza
 * flavour names into the labels printed under an item.
 */
using System;
using System.Collections.Generic;
using PDV.Core.Infrastructure.Configuration;

namespace PDV.Core.Infrastructure.Printing
{
    /// <summary>
    /// Preferências do ticket de cozinha (tamanho das letras dos itens).
    /// </summary>
    public sealed class ImpressaoProducaoSettings
    {
        /// <summary>
        /// Values stored in TamanhoFonteItens; AplicarFonteItem maps each one to a single EscPos
        /// font call.
        /// </summary>
        public const int TamanhoNormal = 0;
        public const int TamanhoDuplaAltura = 1;
        public const int TamanhoDupla = 2;
        public const int TamanhoPequena = 3;

        /// <summary>0 = um sabor inteiro (INTEIRA), 1 = fração 1/1, 2 = só nome do produto.</summary>
        public const int PizzaUmSaborInteira = 0;
        public const int PizzaUmSaborFracao = 1;
        public const int PizzaUmSaborNomeProduto = 2;

        /// <summary>Tamanho da letra das linhas de item no ticket (0–3).</summary>
        public int TamanhoFonteItens { get; set; }

        /// <summary>Linhas em branco após cada item do pedido.</summary>
        public int EspacamentoEntreItens { get; set; }

        /// <summary>Como rotular a pizza meio a meio quando há um único sabor.</summary>
        public int PizzaUmSabor { get; set; }

        public bool ImprimirCliente { get; set; }

        /// <summary>
        /// Builds a new instance on each access, so callers can change it freely. All its values
        /// are zero or false: normal font, no spacing, INTEIRA labels and no customer line.
        /// </summary>
        public static ImpressaoProducaoSettings Padrao => new ImpressaoProducaoSettings();

        public static ImpressaoProducaoSettings Carregar()
        {
            try
            {
                var raiz = AppSettingsManager.Carregar(null);
                return FromValores(
                    AppSettingsManager.ObterValor(raiz, "ImpressaoProducao", "TamanhoFonteItens", TamanhoNormal),
                    AppSettingsManager.ObterValor(raiz, "ImpressaoProducao", "EspacamentoEntreItens", 0),
                    AppSettingsManager.ObterValor(raiz, "ImpressaoProducao", "PizzaUmSabor", PizzaUmSaborInteira),
                    AppSettingsManager.ObterValor(raiz, "ImpressaoProducao", "ImprimirCliente", false));
            }
            catch
            {
                // Any exception while reading the settings yields the defaults, so printing
                // continues with the standard layout.
                return Padrao;
            }
        }

        public static ImpressaoProducaoSettings FromValores(
            int tamanhoFonteItens,
            int espacamentoEntreItens,
            int pizzaUmSabor = PizzaUmSaborInteira,
            bool imprimirCliente = false)
        {
            // Out-of-range values are pulled to the nearest limit: a font of 7 becomes 3 (small),
            // a spacing of 5 becomes 3 and a spacing of -1 becomes 0.
            return new ImpressaoProducaoSettings
            {
                TamanhoFonteItens = Math.Clamp(tamanhoFonteItens, TamanhoNormal, TamanhoPequena),
                EspacamentoEntreItens = Math.Clamp(espacamentoEntreItens, 0, 3),
                PizzaUmSabor = Math.Clamp(pizzaUmSabor, PizzaUmSaborInteira, PizzaUmSaborNomeProduto),
                ImprimirCliente = imprimirCliente
            };
        }

        /// <summary>Rótulos dos sabores na impressão da produção (ex.: 1/2 MUSSARELA, 1/2 CALABRESA, ou INTEIRA).</summary>
        public static List<string> LinhasSabores(IReadOnlyList<string> nomesCurtos, int pizzaUmSabor)
        {
            var linhas = new List<string>();
            int n = nomesCurtos.Count;
            // No names, or a single flavour with the product-name option, produces no labels.
            if (n == 0 || (n == 1 && pizzaUmSabor == PizzaUmSaborNomeProduto))
                return linhas;

            foreach (var nome in nomesCurtos)
            {
                // A single flavour gets INTEIRA only under PizzaUmSaborInteira; otherwise the
                // prefix is 1/n. So one flavour with the fraction option prints "1/1 MUSSARELA",
                // and two flavours print "1/2 ..." each. pizzaUmSabor is not clamped here, so
                // values outside 0–2 behave like the fraction option.
                string prefixo = n == 1 && pizzaUmSabor == PizzaUmSaborInteira
                    ? "INTEIRA"
                    : $"1/{n}";
                linhas.Add(prefixo + " " + nome.ToUpperInvariant());
            }

            return linhas;
        }

        public void AplicarFonteItem(EscPos esc)
        {
            // The default branch covers TamanhoNormal and any out-of-range value assigned directly
            // to the property.
            switch (TamanhoFonteItens)
            {
                case TamanhoDuplaAltura:
                    esc.FonteDuplaAltura();
                    break;
                case TamanhoDupla:
                    esc.FonteDupla();
                    break;
                case TamanhoPequena:
                    esc.FontePequena();
                    break;
                default:
                    esc.FonteNormal();
                    break;
            }
        }

        public void EspacarAposItem(EscPos esc)
        {
            // Zero or negative spacing adds no lines.
            if (EspacamentoEntreItens > 0)
                esc.LinhaEmBranco(EspacamentoEntreItens);
        }
    }
}
