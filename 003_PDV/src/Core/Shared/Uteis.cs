/*
 * Produces the next cupom number, zero-padded to six digits, from the last number that
 * DatabaseHelper reports.
 */
using System;
using PDV.Core.Infrastructure.Data;

namespace PDV.Core.Shared
{
    public static class Uteis
    {
        public static string GerarNumeroCupom(DatabaseHelper dbHelper)
        {
            try
            {
                int numeroAtual = dbHelper.GetUltimoNumeroCupom();
                // D6 sets a minimum width: 41 yields "000042", and values past 999999 just get
                // more digits.
                int numeroProximo = numeroAtual + 1;

                // Formato: 000001, 000002, 000003, ... (6 dígitos)
                return numeroProximo.ToString("D6");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Erro ao gerar número do cupom: {ex.Message}");
                throw;
            }
        }
    }
}
