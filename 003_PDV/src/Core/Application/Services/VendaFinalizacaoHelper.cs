namespace PDV.Core.Application.Services;

/// <summary>
/// Regras de acréscimo do cupom (acréscimo manual + taxa de comandas quando ativa).
/// </summary>
public static class VendaFinalizacaoHelper
{
    /// <summary>
    /// The comanda fee is added on top of the manual surcharge only when the fee is active, e.g.
    /// manual 2.00 + fee 5.00 gives 7.00 active or 2.00 inactive.
    /// </summary>
    public static decimal CalcularAcrescimoAplicado(decimal acrescimoManual, decimal taxaComandas, bool taxaComandasAtiva)
    {
        if (!taxaComandasAtiva)
            return acrescimoManual;

        return acrescimoManual + taxaComandas;
    }

    public static decimal CalcularTotalComAcrescimo(decimal subtotal, decimal acrescimoManual, decimal taxaComandas, bool taxaComandasAtiva)
    {
        return subtotal + CalcularAcrescimoAplicado(acrescimoManual, taxaComandas, taxaComandasAtiva);
    }
}
