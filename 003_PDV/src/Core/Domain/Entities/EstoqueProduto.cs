/*
 * Holds the JSON shape of a product's stock record: a decimal quantity plus an optional location
 * id that is null when absent.
 */
using Newtonsoft.Json;


namespace PDV.Core.Domain.Entities
{
    public class EstoqueProduto
    {
        [JsonProperty("id")] public int Id { get; set; }
        [JsonProperty("produto_id")] public int ProdutoId { get; set; }
        [JsonProperty("quantidade")] public decimal Quantidade { get; set; }
        [JsonProperty("local_id")] public int? LocalId { get; set; }
    }
}
