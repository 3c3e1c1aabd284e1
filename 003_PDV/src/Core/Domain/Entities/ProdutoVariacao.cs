using Newtonsoft.Json;

namespace PDV.Core.Domain.Entities
{
    /// <summary>
    /// Variação de um produto: uma apresentação específica (ex.: pizza
    /// "broto"/"tradicional"/"grande", chopp "copo"/"caneca"). Cada uma carrega
    /// seu próprio preço, código de barras e imagem.
    /// </summary>
    public class ProdutoVariacao
    {
        [JsonProperty("id")] public int Id { get; set; }
        [JsonProperty("produto_id")] public int ProdutoId { get; set; }
        /// <summary>"descricao" é o nome do tipo da variação (Broto/Médio/Família).</summary>
        [JsonProperty("descricao")] public string Descricao { get; set; } = "";
        [JsonProperty("codigo_barras")] public string CodigoBarras { get; set; } = "";
        [JsonProperty("referencia")] public string Referencia { get; set; } = "";
        [JsonProperty("valor")] public decimal Valor { get; set; }
        /// <summary>
        /// Stock of this variation by itself, apart from the product's EstoqueProduto.
        /// </summary>
        [JsonProperty("estoque_quantidade")] public decimal EstoqueQuantidade { get; set; }
        /// <summary>
        /// String properties default to "" rather than null, so an absent field reads as empty.
        /// </summary>
        [JsonProperty("imagem")] public string Imagem { get; set; } = "";
    }
}
