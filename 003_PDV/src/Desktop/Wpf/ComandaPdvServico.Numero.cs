using System.Linq;

namespace PDV.Desktop.Wpf
{
    public static partial class ComandaPdvServico
    {
        /// <summary>
        /// Só os dígitos do número da comanda, sem zeros à esquerda: "nº 7", "007" e "7" dão "7";
        /// "000" dá "0". Texto sem dígito dá "".
        /// </summary>
        public static string NormalizarNumero(string? numero)
        {
            var digitos = new string((numero ?? "").Where(char.IsAsciiDigit).ToArray());
            if (digitos.Length == 0) return "";
            var semZeros = digitos.TrimStart('0');
            return semZeros.Length == 0 ? "0" : semZeros;
        }
    }
}
