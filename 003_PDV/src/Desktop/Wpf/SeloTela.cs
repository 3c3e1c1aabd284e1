using System;
using System.Globalization;
using System.Windows;

namespace PDV.Desktop.Wpf
{
    /// <summary>
    /// Selo “Novo”/“Renovado”/“Melhorias” no cabeçalho das telas (anexado).
    /// O selo de uma tela do registro aparece por até <see cref="DiasVisivel"/>
    /// dias a partir da data da mudança e deixa de aparecer depois que a
    /// máquina o marca como visto.
    /// </summary>
    public static class SeloTela
    {
        public const string Novo = "Novo";
        public const string Renovado = "Renovado";
        public const string Melhorias = "Melhorias";

        /// <summary>
        /// Dias, contados da data da mudança, em que o selo fica visível.
        /// </summary>
        public const int DiasVisivel = 30;

        public static readonly DependencyProperty TipoProperty =
            DependencyProperty.RegisterAttached(
                "Tipo",
                typeof(string),
                typeof(SeloTela),
                new PropertyMetadata(null));

        public static readonly DependencyProperty TemSeloProperty =
            DependencyProperty.RegisterAttached(
                "TemSelo",
                typeof(bool),
                typeof(SeloTela),
                new PropertyMetadata(false));

        // Chave → (tipo, versão da mudança, data "yyyy-MM-dd").
        private static readonly (string Chave, string Tipo, string Compilacao, string Data)[] Registro =
        [
            ("produtos", Renovado, "1.0.68", "2026-10-05"),
            ("clientes", Renovado, "1.0.68", "2026-10-05"),
            ("pedidosDelivery", Melhorias, "1.0.78", "2026-10-07"),
            ("pdv", Renovado, "1.0.78", "2026-10-07"),
            ("mesas", Melhorias, "1.0.89", "2026-10-26"),
            ("caixa", Renovado, "1.0.89", "2026-10-26"),
            ("config", Renovado, "1.0.80", "2026-10-07"),
            ("recebimento", Renovado, "1.0.80", "2026-10-07"),
            ("nfe", Renovado, "1.0.80", "2026-10-07"),
            ("orcamentos", Renovado, "1.0.80", "2026-10-07"),
            ("vendasSF", Renovado, "1.0.80", "2026-10-07"),
            ("historico", Renovado, "1.0.80", "2026-10-07"),
            ("inicio", Renovado, "1.0.80", "2026-10-07"),
            ("auditoria", Novo, "1.0.84", "2026-10-09")
        ];

        public static string GetTipo(DependencyObject d) =>
            (string)d.GetValue(TipoProperty);

        public static void SetTipo(DependencyObject d, string? value) =>
            d.SetValue(TipoProperty, value);

        public static bool GetTemSelo(DependencyObject d) =>
            (bool)d.GetValue(TemSeloProperty);

        public static void SetTemSelo(DependencyObject d, bool value) =>
            d.SetValue(TemSeloProperty, value);

        /// <summary>
        /// Tipo do selo visível para a tela “chave”, ou null. Visível quando a
        /// tela é conhecida pelo registro, a mudança ocorreu há até
        /// <see cref="DiasVisivel"/> dias e a máquina ainda não viu esse selo.
        /// </summary>
        public static string? Ativo(string? chave)
        {
            var info = Buscar(chave);
            if (info == null) return null;
            var (_, tipo, compilacao, data) = info.Value;

            // If the date fails to parse, age never hides the badge. If the change was on day D,
            // then on D+30 TotalDays is 30, which is not > 30, so it still shows. On D+31 it is
            // hidden.
            if (DateTime.TryParseExact(data, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var dataRef)
                && (DateTime.Today - dataRef.Date).TotalDays > DiasVisivel)
                return null;

            // Seen marks are keyed by screen and version, so a new version for the same screen
            // shows the badge again even if the old one was seen.
            return PreferenciasUsuario.SelosVistos.Contains(Identificador(chave!, compilacao))
                ? null
                : tipo;
        }

        /// <summary>
        /// Marca o selo de <paramref name="chave"/> como visto (uma vez por
        /// máquina). Devolve true se chegou a gravar a marca.
        /// </summary>
        public static bool MarcarVisto(string chave)
        {
            // Only an active badge gets marked. Unknown, expired or already-seen badges return
            // false without writing anything.
            if (Ativo(chave) == null) return false;
            var info = Buscar(chave)!.Value;
            // The set is assigned back after Add so the change goes through the property setter.
            var vistos = PreferenciasUsuario.SelosVistos;
            vistos.Add(Identificador(chave, info.Compilacao));
            PreferenciasUsuario.SelosVistos = vistos;
            return true;
        }

        private static (string Chave, string Tipo, string Compilacao, string Data)? Buscar(string? chave)
        {
            // A null or empty key never matches any entry.
            if (string.IsNullOrEmpty(chave)) return null;
            // Linear scan of the registry. If a key appears twice, the first entry wins.
            foreach (var entry in Registro)
                if (entry.Chave == chave) return entry;
            return null;
        }

        private static string Identificador(string chave, string versao) => chave + "@" + versao;
    }
}
