/*
 * Implements IProdutoRepository on top of DatabaseHelper, routing reads to its product queries and
 * every write, single or bulk, through SalvarProdutos.
 */
using System.Collections.Generic;
using PDV.Core.Domain.Entities;
using PDV.Core.Infrastructure.Data.Repositories.Interfaces;

namespace PDV.Core.Infrastructure.Data.Repositories;

/// <summary>
/// Implementação do repositório de Produto usando DatabaseHelper
/// </summary>
public class ProdutoRepository : IProdutoRepository
{
    private readonly DatabaseHelper _dbHelper;

    public ProdutoRepository(DatabaseHelper dbHelper)
    {
        _dbHelper = dbHelper;
    }

    public Produto? GetById(int id)
    {
        // Loads the full product list and searches it in memory; Find returns the first product
        // with that Id, or null if none matches.
        var produtos = _dbHelper.BuscarTodosProdutos();
        return produtos.Find(p => p.Id == id);
    }

    public Produto? BuscarPorCodigoBarras(string codigoBarras)
    {
        return _dbHelper.BuscarProdutoPorCodigoBarras(codigoBarras);
    }

    public List<Produto> BuscarTodos()
    {
        return _dbHelper.BuscarTodosProdutos();
    }

    public void Save(Produto produto)
    {
        // A single product is wrapped in a one-element list so it takes the same save path as
        // SaveAll.
        var lista = new List<Produto> { produto };
        _dbHelper.SalvarProdutos(lista);
    }

    public void SaveAll(List<Produto> produtos)
    {
        _dbHelper.SalvarProdutos(produtos);
    }
}
