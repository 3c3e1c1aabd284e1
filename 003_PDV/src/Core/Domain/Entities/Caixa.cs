using Newtonsoft.Json;

namespace PDV.Core.Domain.Entities
{
    /// <summary>
    /// Entidade que representa um caixa de abertura/fechamento de sessão de vendas.
    /// Mapeada automaticamente do retorno da API.
    /// </summary>
    public class Caixa
    {
        /// <summary>
        /// Property names follow the API's snake_case fields; renaming a JsonProperty breaks
        /// mapping of the API response.
        /// </summary>
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("empresa_id")]
        public int EmpresaId { get; set; }

        [JsonProperty("usuario_id")]
        public int UsuarioId { get; set; }

        [JsonProperty("conta_empresa_id")]
        public int? ContaEmpresaId { get; set; }

        /// <summary>
        /// Amounts arrive as decimal strings; parsing is left to the caller.
        /// </summary>
        [JsonProperty("valor_abertura")]
        public string ValorAbertura { get; set; } = "0.00";

        [JsonProperty("observacao")]
        public string Observacao { get; set; }

        /// <summary>
        /// Defaults to open, so a Caixa built without a status reports EstaAberto as true.
        /// </summary>
        [JsonProperty("status")]
        public int Status { get; set; } = 1; // 0 = fechado, 1 = aberto

        [JsonProperty("data_fechamento")]
        public string DataFechamento { get; set; }

        [JsonProperty("valor_fechamento")]
        public string ValorFechamento { get; set; } = "0.00";

        [JsonProperty("valor_dinheiro")]
        public string ValorDinheiro { get; set; }

        [JsonProperty("valor_cheque")]
        public string ValorCheque { get; set; }

        [JsonProperty("valor_outros")]
        public string ValorOutros { get; set; }

        [JsonProperty("local_id")]
        public int? LocalId { get; set; }

        [JsonProperty("created_at")]
        public string CreatedAt { get; set; }

        [JsonProperty("updated_at")]
        public string UpdatedAt { get; set; }

        /// <summary>
        /// Propriedade helper para verificar se o caixa está aberto
        /// </summary>
        public bool EstaAberto => Status == 1;
    }
}
