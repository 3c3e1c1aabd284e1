/*
 * Wraps a client entity so a WPF list can show it, deriving a display name, trimmed contact
 * fields, an address summary, a sync status label and a colored avatar. Every property is
 * recomputed on each read from the current Cliente, so editing or replacing it changes what is
 * shown. Nome feeds both the initials and the palette index, so equal names always get the same
 * color pair.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace PDV.Desktop.Wpf
{
    // Item da lista de clientes
    public class ClienteItem
    {
        public Core.Domain.Entities.Cliente Cliente { get; set; } = new Core.Domain.Entities.Cliente();
        public bool PendenteEnvio { get; set; }

        /// <summary>
        /// RazaoSocial wins when it has text; otherwise NomeFantasia is used as is, or empty when
        /// null.
        /// </summary>
        public string Nome =>
            !string.IsNullOrWhiteSpace(Cliente.RazaoSocial) ? Cliente.RazaoSocial : (Cliente.NomeFantasia ?? string.Empty);

        public string Email => Cliente.Email?.Trim() ?? string.Empty;
        public bool TemEmail => Email.Length > 0;

        public string CpfCnpj => Cliente.CpfCnpj?.Trim() ?? string.Empty;
        /// <summary>
        /// Trimming '0' from both ends means a SomenteDigitos result made only of zeros, such as
        /// "0000", counts as no document.
        /// </summary>
        public bool TemDocumento => Core.Shared.ClienteFormatacao.SomenteDigitos(Cliente.CpfCnpj).Trim('0').Length > 0;

        public string Telefone => Core.Shared.ClienteFormatacao.FormatarTelefone(Cliente.Telefone);

        /// <summary>
        /// A stored Endereco with text is shown unchanged; only when it is blank is a summary built
        /// from the separate parts.
        /// </summary>
        public string EnderecoResumo =>
            string.IsNullOrWhiteSpace(Cliente.Endereco)
                ? Core.Shared.ClienteFormatacao.MontarEnderecoCompleto(
                    Cliente.Rua,
                    Cliente.Numero,
                    Cliente.Bairro,
                    Cliente.Cep,
                    complemento: Cliente.Complemento?.ToString())
                : Cliente.Endereco;

        /// <summary>
        /// Only Rua is checked, so a client with just Endereco filled reports false here even
        /// though EnderecoResumo shows text.
        /// </summary>
        public bool TemEndereco => !string.IsNullOrWhiteSpace(Cliente.Rua);
        public string Situacao => PendenteEnvio ? "Pendente" : "Sincronizado";

        // Avatar
        public string Iniciais => ObterIniciais(Nome);

        public Brush AvatarFundo => Paleta[IndiceCor].Fundo;
        public Brush AvatarTexto => Paleta[IndiceCor].Texto;

        private int IndiceCor
        {
            get
            {
                // Example: "Ana" becomes "ANA", 65+78+65 = 208, and 208 % 6 = 4 picks the fifth
                // pair; an empty name sums to 0 and gets the first pair.
                var soma = Nome.ToUpperInvariant().Sum(ch => (int)ch);
                return soma % Paleta.Length;
            }
        }

        public static string ObterIniciais(string nome)
        {
            if (string.IsNullOrWhiteSpace(nome)) return "--";

            // Splitting is on spaces only and uses the first two words, so "Maria da Silva" gives
            // "MD".
            var partes = nome.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (partes.Length == 1)
                return partes[0].Substring(0, 1).ToUpper();

            return (partes[0].Substring(0, 1) + partes[1].Substring(0, 1)).ToUpper();
        }

        /// <summary>
        /// IndiceCor takes its modulo from Paleta.Length, so pairs can be added or removed without
        /// changing it.
        /// </summary>
        private static readonly (Brush Fundo, Brush Texto)[] Paleta =
        {
            (Pincel("#F6E7F2"), Pincel("#8B0068")),
            (Pincel("#E8F0FE"), Pincel("#1D4ED8")),
            (Pincel("#E7F7EE"), Pincel("#15803D")),
            (Pincel("#FFF4E0"), Pincel("#B45309")),
            (Pincel("#EDE9FE"), Pincel("#6D28D9")),
            (Pincel("#E0F2F1"), Pincel("#0F766E")),
        };

        private static Brush Pincel(string hex)
        {
            // Freezing makes the brush read-only, so one instance can be shared by every item and
            // across threads.
            var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            b.Freeze();
            return b;
        }
    }
}
