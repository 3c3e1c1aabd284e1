/*
 * Data shapes for orçamentos exchanged as JSON through Newtonsoft, with each property bound to a
 * snake_case key by JsonProperty. Orcamento, ItemOrcamento and FaturaOrcamento are the read side.
 * They add get-only display properties computed from the mapped values, and deserialization cannot
 * set those because they are read-only. OrcamentoRequest and its item and fatura classes form the
 * request side, with no ids or display members. GerarVendaOrcamentoResponse holds a success flag,
 * a message, nfe_id and numero_sequencial.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;

namespace PDV.Core.Domain.Entities
{
    public class Orcamento
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("numero_sequencial")]
        public int NumeroSequencial { get; set; }

        [JsonProperty("cliente_id")]
        public int? ClienteId { get; set; }

        [JsonProperty("cliente_nome")]
        public string? ClienteNome { get; set; }

        [JsonProperty("cliente_cpf_cnpj")]
        public string? ClienteCpfCnpj { get; set; }

        [JsonProperty("cliente_telefone")]
        public string? ClienteTelefone { get; set; }

        [JsonProperty("observacao")]
        public string? Observacao { get; set; }

        [JsonProperty("total")]
        public decimal Total { get; set; }

        [JsonProperty("desconto")]
        public decimal Desconto { get; set; }

        [JsonProperty("acrescimo")]
        public decimal Acrescimo { get; set; }

        [JsonProperty("funcionario_id")]
        public int? FuncionarioId { get; set; }

        /// <summary>
        /// Both lists start empty, so a payload that omits itens or fatura still leaves an empty
        /// list instead of null.
        /// </summary>
        [JsonProperty("itens")]
        public List<ItemOrcamento> Itens { get; set; } = new();

        [JsonProperty("fatura")]
        public List<FaturaOrcamento> Fatura { get; set; } = new();

        [JsonProperty("created_at")]
        public DateTime? CreatedAt { get; set; }

        /// <summary>
        /// PadLeft only widens and never cuts: NumeroSequencial 42 gives "#000042", while 1234567
        /// gives "#1234567".
        /// </summary>
        public string NumeroFormatado => "#" + NumeroSequencial.ToString().PadLeft(6, '0');

        /// <summary>
        /// A missing CreatedAt shows as "-" instead of throwing on .Value.
        /// </summary>
        public string DataFormatada => CreatedAt.HasValue ? CreatedAt.Value.ToString("dd/MM/yyyy HH:mm") : "-";

        /// <summary>
        /// Formats with the pt-BR culture whatever the machine culture is, so 1234.5 reads like "R$
        /// 1.234,50"; a new CultureInfo is built on each read.
        /// </summary>
        public string TotalFormatado => Total.ToString("C2", new CultureInfo("pt-BR"));
    }

    public class ItemOrcamento
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("produto_id")]
        public int ProdutoId { get; set; }

        [JsonProperty("produto_nome")]
        public string? ProdutoNome { get; set; }

        [JsonProperty("produto_codigo")]
        public string? ProdutoCodigo { get; set; }

        [JsonProperty("produto_unidade")]
        public string? ProdutoUnidade { get; set; }

        [JsonProperty("quantidade")]
        public decimal Quantidade { get; set; }

        [JsonProperty("valor_unitario")]
        public decimal ValorUnitario { get; set; }

        [JsonProperty("sub_total")]
        public decimal SubTotal { get; set; }

        [JsonProperty("desconto")]
        public decimal Desconto { get; set; }

        /// <summary>
        /// Subtracts the line discount from the mapped SubTotal without clamping: SubTotal 50 and
        /// Desconto 5 give 45, and a discount above the subtotal gives a negative value.
        /// </summary>
        public decimal SubTotalLiquido => SubTotal - Desconto;
    }

    public class FaturaOrcamento
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("tipo_pagamento")]
        public string? TipoPagamento { get; set; }

        [JsonProperty("data_vencimento")]
        public string? DataVencimento { get; set; }

        [JsonProperty("valor")]
        public decimal Valor { get; set; }

        /// <summary>
        /// Maps the two-digit payment codes to labels; any other code, null included, is returned
        /// unchanged, so "42" stays "42".
        /// </summary>
        public string? TipoPagamentoDescricao => TipoPagamento switch
        {
            "01" => "Dinheiro",
            "02" => "Cheque",
            "03" => "Cartão Crédito",
            "04" => "Cartão Débito",
            "05" => "Crediário",
            "10" => "Vale Alimentação",
            "11" => "Vale Refeição",
            "15" => "Boleto",
            "17" => "PIX",
            "99" => "Outros",
            _ => TipoPagamento
        };

        public string? DataVencimentoFormatada
        {
            get
            {
                // DataVencimento is a string, so it is parsed with the current culture; text that
                // does not parse, or null, is returned as it came.
                if (DateTime.TryParse(DataVencimento, out var dt))
                    return dt.ToString("dd/MM/yyyy");
                return DataVencimento;
            }
        }

        /// <summary>
        /// Uses the same pt-BR currency formatting as TotalFormatado on Orcamento.
        /// </summary>
        public string ValorFormatado => Valor.ToString("C2", new CultureInfo("pt-BR"));
    }

    /// <summary>
    /// Request counterpart of Orcamento: it adds empresa_id, usuario_id and natureza_id, and leaves
    /// out id, numero_sequencial, the cliente text fields and created_at.
    /// </summary>
    public class OrcamentoRequest
    {
        [JsonProperty("empresa_id")]
        public int EmpresaId { get; set; }

        [JsonProperty("cliente_id")]
        public int? ClienteId { get; set; }

        [JsonProperty("usuario_id")]
        public int? UsuarioId { get; set; }

        [JsonProperty("natureza_id")]
        public int? NaturezaId { get; set; }

        [JsonProperty("observacao")]
        public string? Observacao { get; set; }

        [JsonProperty("total")]
        public decimal Total { get; set; }

        [JsonProperty("desconto")]
        public decimal Desconto { get; set; }

        [JsonProperty("acrescimo")]
        public decimal Acrescimo { get; set; }

        [JsonProperty("funcionario_id")]
        public int? FuncionarioId { get; set; }

        [JsonProperty("itens")]
        public List<ItemOrcamentoRequest> Itens { get; set; } = new();

        [JsonProperty("fatura")]
        public List<FaturaOrcamentoRequest> Fatura { get; set; } = new();
    }

    /// <summary>
    /// Carries only produto_id, quantidade, valor_unitario and desconto, with no sub_total key,
    /// unlike ItemOrcamento.
    /// </summary>
    public class ItemOrcamentoRequest
    {
        [JsonProperty("produto_id")]
        public int ProdutoId { get; set; }

        [JsonProperty("quantidade")]
        public decimal Quantidade { get; set; }

        [JsonProperty("valor_unitario")]
        public decimal ValorUnitario { get; set; }

        [JsonProperty("desconto")]
        public decimal Desconto { get; set; }
    }

    /// <summary>
    /// Has the same keys as FaturaOrcamento except id, and data_vencimento stays a string.
    /// </summary>
    public class FaturaOrcamentoRequest
    {
        [JsonProperty("tipo_pagamento")]
        public string? TipoPagamento { get; set; }

        [JsonProperty("data_vencimento")]
        public string? DataVencimento { get; set; }

        [JsonProperty("valor")]
        public decimal Valor { get; set; }
    }

    /// <summary>
    /// NfeId and NumeroSequencial are plain ints, so a reply without those keys leaves them at 0.
    /// </summary>
    public class GerarVendaOrcamentoResponse
    {
        [JsonProperty("success")]
        public bool Success { get; set; }

        [JsonProperty("message")]
        public string? Message { get; set; }

        [JsonProperty("nfe_id")]
        public int NfeId { get; set; }

        [JsonProperty("numero_sequencial")]
        public int NumeroSequencial { get; set; }
    }
}
