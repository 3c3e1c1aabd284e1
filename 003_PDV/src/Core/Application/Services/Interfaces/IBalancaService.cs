/*
 * Contract for reading the scale's weight, returned as a string.
 */
namespace PDV.Core.Application.Services.Interfaces
{
    public interface IBalancaService
    {
        string LerPesoBalanca();
    }
}
