/*
 * Store-credit sale payloads. The request side carries decimals for totals, item values and
 * installments. The response side returns Total, Quantidade, ValorUnitario and Valor as strings,
 * so callers must parse them before doing arithmetic. Each installment in Fatura has its own
 * payment code, which defaults to the same value as the sale. ClienteCrediarioItem is a plain
 * client entry whose text form joins the name and CPF/CNPJ.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace PDV.Core.Application.DTOs.Vendas
{
    public class VendaCrediarioRequest
    {
        [JsonProperty("empresa_id")]
        public int EmpresaId { get; set; }
        
        /// <summary>
        /// Nullable so a sale can be sent with no client ID, alongside the name and document
        /// fields.
        /// </summary>
        [JsonProperty("cliente_id")]
        public int? ClienteId { get; set; }
        
        [JsonProperty("cliente_nome")]
        public string ClienteNome { get; set; } = string.Empty;
        
        [JsonProperty("cliente_cpf_cnpj")]
        public string ClienteCpfCnpj { get; set; } = string.Empty;
        
        /// <summary>
        /// Total, Desconto and Acrescimo are sent as given. Nothing here checks them against the
        /// items or the installments.
        /// </summary>
        [JsonProperty("total")]
        public decimal Total { get; set; }
        
        [JsonProperty("desconto")]
        public decimal Desconto { get; set; }
        
        [JsonProperty("acrescimo")]
        public decimal Acrescimo { get; set; }
        
        [JsonProperty("observacao")]
        public string Observacao { get; set; } = string.Empty;
        
        [JsonProperty("usuario_id")]
        public int UsuarioId { get; set; }
        
        [JsonProperty("tipo_pagamento")]
        public string TipoPagamento { get; set; } = "05"; // 05 = Crédito Loja
        
        [JsonProperty("itens")]
        public List<VendaCrediarioItemRequest> Itens { get; set; } = new List<VendaCrediarioItemRequest>();
        
        /// <summary>
        /// Installment list. It starts empty, so a request with no installments serializes "fatura"
        /// as an empty array.
        /// </summary>
        [JsonProperty("fatura")]
        public List<VendaCrediarioFaturaRequest> Fatura { get; set; } = new List<VendaCrediarioFaturaRequest>();
    }

    public class VendaCrediarioItemRequest
    {
        [JsonProperty("produto_id")]
        public int ProdutoId { get; set; }
        
        [JsonProperty("quantidade")]
        public decimal Quantidade { get; set; }
        
        [JsonProperty("valor_unitario")]
        public decimal ValorUnitario { get; set; }
        
        /// <summary>
        /// Sent as set by the caller. It is not computed from Quantidade and ValorUnitario here.
        /// </summary>
        [JsonProperty("subtotal")]
        public decimal Subtotal { get; set; }
    }

    public class VendaCrediarioFaturaRequest
    {
        [JsonProperty("valor")]
        public decimal Valor { get; set; }
        
        /// <summary>
        /// Due date as plain text. Its format is up to whoever fills the request.
        /// </summary>
        [JsonProperty("vencimento")]
        public string Vencimento { get; set; } = string.Empty;
        
        [JsonProperty("tipo_pagamento")]
        public string TipoPagamento { get; set; } = "05"; // 05 = Crédito Loja
    }

    public class VendaCrediarioResponse
    {
        [JsonProperty("id")]
        public int Id { get; set; }
        
        [JsonProperty("cliente_nome")]
        public string ClienteNome { get; set; } = string.Empty;
        
        /// <summary>
        /// String, unlike the decimal Total on the request, so it must be parsed before use.
        /// </summary>
        [JsonProperty("total")]
        public string Total { get; set; } = string.Empty;
        
        [JsonProperty("itens")]
        public List<VendaCrediarioItemResponse> Itens { get; set; } = new List<VendaCrediarioItemResponse>();
        
        [JsonProperty("fatura")]
        public List<VendaCrediarioFaturaResponse> Fatura { get; set; } = new List<VendaCrediarioFaturaResponse>();
    }

    public class VendaCrediarioItemResponse
    {
        [JsonProperty("id")]
        public int Id { get; set; }
        
        [JsonProperty("produto_id")]
        public int ProdutoId { get; set; }
        
        [JsonProperty("quantidade")]
        public string Quantidade { get; set; } = string.Empty;
        
        [JsonProperty("valor_unitario")]
        public string ValorUnitario { get; set; } = string.Empty;
    }

    public class VendaCrediarioFaturaResponse
    {
        [JsonProperty("id")]
        public int Id { get; set; }
        
        [JsonProperty("tipo_pagamento")]
        public string TipoPagamento { get; set; } = string.Empty;
        
        [JsonProperty("data_vencimento")]
        public string DataVencimento { get; set; } = string.Empty;
        
        [JsonProperty("valor")]
        public string Valor { get; set; } = string.Empty;
    }

    public class ClienteCrediarioItem
    {
        public int Id { get; set; }
        public string Nome { get; set; } = string.Empty;
        public string CpfCnpj { get; set; } = string.Empty;
        
        /// <summary>
        /// Produces "Nome - CpfCnpj", with the separator kept even when either part is empty.
        /// </summary>
        public override string ToString()
        {
            return $"{Nome} - {CpfCnpj}";
        }
    }
}
