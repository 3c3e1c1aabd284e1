/*
 * Product service contract; it declares no members to implement.
 */
namespace PDV.Core.Application.Services.Interfaces
{
    public interface IProdutoService
    {
    }
}
