/*
 * Cash register repository contract; it declares no members to implement.
 */
namespace PDV.Core.Infrastructure.Data.Repositories.Interfaces;

public interface ICaixaRepository
{
}
