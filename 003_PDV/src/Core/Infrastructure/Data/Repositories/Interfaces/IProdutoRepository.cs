/*
 * Product lookups: a barcode search with a nullable result, and the full product list.
 */
using System.Collections.Generic;
using PDV.Core.Domain.Entities;

namespace PDV.Core.Infrastructure.Data.Repositories.Interfaces;

public interface IProdutoRepository
{
    Produto? BuscarPorCodigoBarras(string codigoBarras);

    List<Produto> BuscarTodos();
}
