using Newtonsoft.Json;
using System.Collections.Generic;

namespace PDV.Core.Domain.Entities
{
    /// <summary>
    /// Sale payload posted to the back office; lowercase property names match the JSON keys
    /// directly.
    /// </summary>
    public class Venda
    {
        public decimal total { get; set; }
        public decimal desconto { get; set; }
        public decimal acrescimo { get; set; }
        public string? observacao { get; set; }
        public int usuario_id { get; set; }
        
        [JsonProperty("cliente_nome")] 
        public string? cliente_nome { get; set; }

        /// <summary>
        /// Fiscal fields are left out of the JSON when null, so a non-fiscal sale sends none of
        /// them.
        /// </summary>
        [JsonProperty("ambiente", NullValueHandling = NullValueHandling.Ignore)]
        public int? ambiente { get; set; }

        [JsonProperty("chave_nfce", NullValueHandling = NullValueHandling.Ignore)]
        public string? chave_nfce { get; set; }

        [JsonProperty("xml_nfce", NullValueHandling = NullValueHandling.Ignore)]
        public string? xml_nfce { get; set; }

        [JsonProperty("numero_nfce", NullValueHandling = NullValueHandling.Ignore)]
        public int? numero_nfce { get; set; }

        [JsonProperty("data_emissao", NullValueHandling = NullValueHandling.Ignore)]
        public string? data_emissao { get; set; }

        [JsonProperty("numero_serie", NullValueHandling = NullValueHandling.Ignore)]
        public int? numero_serie { get; set; }

        [JsonProperty("estado", NullValueHandling = NullValueHandling.Ignore)]
        public string? estado { get; set; }

        /// <summary>
        /// The key is spelled "contigencia" and must match the back office exactly.
        /// </summary>
        [JsonProperty("contigencia", NullValueHandling = NullValueHandling.Ignore)]
        public bool? contigencia { get; set; }

        [JsonProperty("total_produtos", NullValueHandling = NullValueHandling.Ignore)]
        public decimal? total_produtos { get; set; }

        /// <summary>
        /// Both lists have no default; serializing with them null sends JSON null.
        /// </summary>
        public List<ItemVendaAPI> itens { get; set; }
        public List<Fatura> fatura { get; set; }

        /// <summary>
        /// ID do pedido delivery que originou esta venda.
        /// Null em vendas do PDV comum.
        /// </summary>
        [JsonProperty("pedido_delivery_id", NullValueHandling = NullValueHandling.Ignore)]
        public int? pedido_delivery_id { get; set; }

        /// <summary>
        /// ID do cliente cadastrado.
        /// </summary>
        [JsonProperty("cliente_id", NullValueHandling = NullValueHandling.Ignore)]
        public int? cliente_id { get; set; }
    }

    public class ItemVendaAPI
    {
        public int produto_id { get; set; }
        /// <summary>
        /// Decimal, like the crediário item posted to the same endpoint: weighed goods (0.5 kg).
        /// </summary>
        public decimal quantidade { get; set; }
        public decimal valor_unitario { get; set; }

        [JsonProperty("sub_total", NullValueHandling = NullValueHandling.Ignore)]
        public decimal? sub_total { get; set; }

        [JsonProperty("descricao", NullValueHandling = NullValueHandling.Ignore)]
        public string? descricao { get; set; }

        // ------------ pizza (opcional) ------------
        // Quando o item eh uma pizza, o cupom traz o tamanho e os sabores
        // escolhidos. Itens normais ignoram.

        /// <summary>ID do tamanho/variacao escolhido quando o item eh pizza.</summary>
        [JsonProperty("tamanho_id", NullValueHandling = NullValueHandling.Ignore)]
        public int? tamanho_id { get; set; }

        /// <summary>
        /// Lista de produto_ids dos sabores escolhidos quando o item eh pizza.
        /// </summary>
        [JsonProperty("sabores", NullValueHandling = NullValueHandling.Ignore)]
        public List<int>? sabores { get; set; }
    }

    public class Fatura
    {
        public string? tipo_pagamento { get; set; }
        public string? vencimento { get; set; }
        public decimal valor { get; set; }
    }

    /// <summary>
    /// Summary row; defaults give a non-fiscal sale to "Consumidor Final" when nothing else is set.
    /// </summary>
    public class VendaResumo
    {
        public DateTime DataVenda { get; set; }
        public string ClienteNome { get; set; } = "Consumidor Final";
        public string TipoVenda { get; set; } = "NAO_FISCAL";
        public decimal Total { get; set; }
        public string NumeroCupom { get; set; } = string.Empty;
        
        // 💳 Dados para análise de formas de pagamento
        public class FormaPagamentoResumo
        {
            public string Nome { get; set; } = string.Empty;
            public decimal Total { get; set; }
            public int Quantidade { get; set; }
        }
    }
    
    public class VendaSemFiscal
    {
        public int Id { get; set; }
        public string? NumeroCupom { get; set; }
        public DateTime DataVenda { get; set; }
        public decimal Subtotal { get; set; }
        public decimal Total { get; set; }
        public string? TipoVenda { get; set; }
        public string? Status { get; set; }
        public int QuantidadeItens { get; set; }
    }
}
