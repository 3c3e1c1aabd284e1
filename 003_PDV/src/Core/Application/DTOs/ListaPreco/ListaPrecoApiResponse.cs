/*
 * Price list records as the API returns them, with their item rows nested inside. Amounts and
 * percentages such as percentual_alteracao, valor_alteracao, valor and percentual_lucro are kept
 * as nullable strings, so any parsing or culture handling happens wherever they are consumed.
 * Timestamps also stay as raw strings.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace PDV.Core.Application.DTOs.ListaPreco
{
    public class ListaPrecoApiResponse
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("empresa_id")]
        public int EmpresaId { get; set; }

        [JsonProperty("nome")]
        public string? Nome { get; set; }

        [JsonProperty("ajuste_sobre")]
        public string? AjusteSobre { get; set; }

        [JsonProperty("tipo")]
        public string? Tipo { get; set; }

        [JsonProperty("percentual_alteracao")]
        public string? PercentualAlteracao { get; set; }

        [JsonProperty("tipo_pagamento")]
        public string? TipoPagamento { get; set; }

        [JsonProperty("funcionario_id")]
        public int? FuncionarioId { get; set; }

        [JsonProperty("created_at")]
        public string? CreatedAt { get; set; }

        [JsonProperty("updated_at")]
        public string? UpdatedAt { get; set; }

        /// <summary>
        /// Nullable, so a missing status stays null rather than becoming 0.
        /// </summary>
        [JsonProperty("status")]
        public int? Status { get; set; }

        [JsonProperty("valor_alteracao")]
        public string? ValorAlteracao { get; set; }

        /// <summary>
        /// Null when the response has no "itens" key, since no empty list is set as a default.
        /// </summary>
        [JsonProperty("itens")]
        public List<ListaPrecoItemApiResponse>? Itens { get; set; }
    }

    public class ListaPrecoItemApiResponse
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("lista_id")]
        public int ListaId { get; set; }

        [JsonProperty("produto_id")]
        public int ProdutoId { get; set; }

        /// <summary>
        /// Raw text from the API. Nothing in this type checks that it is numeric.
        /// </summary>
        [JsonProperty("valor")]
        public string? Valor { get; set; }

        [JsonProperty("percentual_lucro")]
        public string? PercentualLucro { get; set; }

        [JsonProperty("created_at")]
        public string? CreatedAt { get; set; }

        [JsonProperty("updated_at")]
        public string? UpdatedAt { get; set; }
    }
}
