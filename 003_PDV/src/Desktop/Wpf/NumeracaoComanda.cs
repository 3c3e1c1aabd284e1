/*
 * Parses and classifies the numbers stored on Comanda records. Values that do not parse are
 * treated as absent, which sets how open comandas are matched and how their titles are built.
 */
using PDV.Core.Domain.Entities;

namespace PDV.Desktop.Wpf;

public static class NumeracaoComanda
{
    public const int MaiorNumeroCartao = 1000;
    public const int PrimeiroNumeroMesa = 1001;

    public static int? Numero(string? numero)
    {
        // The text first goes through ComandaPdvServico.NormalizarNumero. Anything int.TryParse
        // then rejects, such as null or letters, becomes null rather than an error.
        return int.TryParse(ComandaPdvServico.NormalizarNumero(numero), out var valor)
            ? valor
            : null;
    }

    public static bool CartaoValido(int numero)
    {
        return numero is >= 1 and <= MaiorNumeroCartao;
    }

    /// <summary>
    /// Only comandas with EmAtendimento equal to 1 match. Those whose number does not parse never
    /// match, because null never equals an int.
    /// </summary>
    public static Comanda? AbertaComNumero(IEnumerable<Comanda> abertas, int numero)
    {
        return abertas.FirstOrDefault(c =>
            c.EmAtendimento == 1 && Numero(c.Comanda_Numero) == numero);
    }

    public static string Titulo(Comanda comanda)
    {
        var numero = Numero(comanda.Comanda_Numero);
        if (numero is int valorNumerico)
        {
            return $"Comanda {valorNumerico}";
        }

        // A non-numeric number shows trimmed, so " A7 " gives "Comanda A7". A blank one falls back
        // to the record id, as in "Comanda #42".
        return string.IsNullOrWhiteSpace(comanda.Comanda_Numero)
            ? $"Comanda #{comanda.Id}"
            : $"Comanda {comanda.Comanda_Numero.Trim()}";
    }
}
