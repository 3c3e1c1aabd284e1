/*
 * Product search filters and the search result, which pairs an optional product with a found flag
 * and a message.
 */
using System.ComponentModel.DataAnnotations;

namespace PDV.Api.DTOs;

public class BuscarProdutoDTO
{
    /// <summary>
    /// Every filter is nullable, so any criterion can be left unset.
    /// </summary>
    public string? CodigoBarras { get; set; }
    public string? Nome { get; set; }
    public int? CategoriaId { get; set; }
    public int? MarcaId { get; set; }
    public bool? Ativo { get; set; }
}

public class ResultadoBuscaProdutoDTO
{
    public ProdutoDTO? Produto { get; set; }
    public bool Encontrado { get; set; }
    public string? Mensagem { get; set; }
}

public class ProdutoDTO
{
}
