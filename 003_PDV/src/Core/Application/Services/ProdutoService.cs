/*
 * Looks up products through the injected repository: a barcode search that stops early on blank
 * input, and a full listing passed straight through.
 */
using PDV.Core.Domain.Entities;
using PDV.Core.Application.Services.Interfaces;
using PDV.Core.Infrastructure.Data.Repositories.Interfaces;

namespace PDV.Core.Application.Services
{
    public class ProdutoService : IProdutoService
    {
        private readonly IProdutoRepository _produtoRepository;

        public ProdutoService(IProdutoRepository produtoRepository)
        {
            _produtoRepository = produtoRepository;
        }

        public Produto? BuscarProdutoPorCodigoBarras(string codigo)
        {
            // Null, empty or whitespace-only codes return null before the repository is queried.
            if (string.IsNullOrWhiteSpace(codigo))
                return null;

            return _produtoRepository.BuscarPorCodigoBarras(codigo);
        }

        public List<Produto> BuscarTodosProdutos()
        {
            return _produtoRepository.BuscarTodos();
        }
    }
}
