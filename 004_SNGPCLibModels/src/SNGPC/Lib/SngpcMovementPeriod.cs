namespace SNGPC.Lib;

public static class SngpcMovementPeriod
{
    /// <summary>
    /// Dias, contando o início, que um arquivo de movimentação pode cobrir: o SNGPC pede a
    /// transmissão ao menos a cada 7 dias.
    /// </summary>
    private const int DiasMaximosPeriodo = 7;

    /// <summary>
    /// A data fim permitida para um período que começa em start: a pedida, mas não antes do
    /// início, não além do prazo de 7 dias nem depois de hoje. Null quando o período começaria no
    /// futuro (ainda não há o que enviar).
    /// </summary>
    public static DateTime? NormalizeEndDate(DateTime start, DateTime end)
    {
        var inicio = start.Date;
        var hoje = DateTime.Today;
        if (inicio > hoje) return null;
        var limite = inicio.AddDays(DiasMaximosPeriodo - 1);
        if (limite > hoje) limite = hoje;
        var fim = end.Date;
        return fim < inicio ? inicio : fim > limite ? limite : fim;
    }
}
