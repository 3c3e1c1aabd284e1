/*
 * Local-storage form of an orçamento with its items and faturas, mapped to snake_case JSON keys
 * through Newtonsoft. Besides the stored columns, it holds payment fields, the Status and
 * Sincronizado flags, and Cliente and Produto objects that carry no JsonProperty key. The get-only
 * helpers expose member names used by Orcamento, ItemOrcamento and FaturaOrcamento, such as
 * NumeroFormatado, TotalFormatado, ClienteNome, ValorUnitario and Valor, and derive them from
 * these fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;

namespace PDV.Core.Domain.Entities
{
    public class OrcamentoLocal
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("empresa_id")]
        public int EmpresaId { get; set; }

        [JsonProperty("cliente_id")]
        public int? ClienteId { get; set; }

        [JsonProperty("usuario_id")]
        public int? UsuarioId { get; set; }

        [JsonProperty("funcionario_id")]
        public int? FuncionarioId { get; set; }

        [JsonProperty("natureza_id")]
        public int? NaturezaId { get; set; }

        /// <summary>
        /// This amount is named ValorTotal here, not Total; TotalFormatado below gives it the
        /// Orcamento name.
        /// </summary>
        [JsonProperty("valor_total")]
        public decimal ValorTotal { get; set; }

        [JsonProperty("desconto")]
        public decimal Desconto { get; set; }

        [JsonProperty("acrescimo")]
        public decimal Acrescimo { get; set; }

        [JsonProperty("forma_pagamento")]
        public string? FormaPagamento { get; set; }

        [JsonProperty("tipo_pagamento")]
        public string? TipoPagamento { get; set; }

        [JsonProperty("observacao")]
        public string? Observacao { get; set; }

        [JsonProperty("pedido_delivery_id")]
        public int? PedidoDeliveryId { get; set; }

        [JsonProperty("tipo_finalizado")]
        public string? TipoFinalizado { get; set; }

        [JsonProperty("venda_id")]
        public int? VendaId { get; set; }

        [JsonProperty("codigo")]
        public string? Codigo { get; set; }

        [JsonProperty("bandeira_cartao")]
        public string? BandeiraCartao { get; set; }

        [JsonProperty("cnpj_cartao")]
        public string? CnpjCartao { get; set; }

        [JsonProperty("cAut_cartao")]
        public string? CAutCartao { get; set; }

        [JsonProperty("descricao_pag_outros")]
        public string? DescricaoPagOutros { get; set; }

        /// <summary>
        /// Rascunho, Status and Sincronizado are plain ints, so an absent key leaves them at 0.
        /// </summary>
        [JsonProperty("rascunho")]
        public int Rascunho { get; set; }

        [JsonProperty("status")]
        public int Status { get; set; }

        [JsonProperty("local_id")]
        public int? LocalId { get; set; }

        [JsonProperty("sincronizado")]
        public int Sincronizado { get; set; }

        [JsonProperty("created_at")]
        public DateTime? CreatedAt { get; set; }

        [JsonProperty("updated_at")]
        public DateTime? UpdatedAt { get; set; }

        /// <summary>
        /// Neither Cliente nor the two lists carry a JsonProperty attribute; ClienteNome reads
        /// RazaoSocial from this object when it is set.
        /// </summary>
        public Cliente? Cliente { get; set; }
        public List<ItemOrcamentoLocal> Itens { get; set; } = new();
        /// <summary>
        /// The fatura list is named Faturas here, while Orcamento calls it Fatura.
        /// </summary>
        public List<FaturaOrcamentoLocal> Faturas { get; set; } = new();

        // Helpers para compatibilidade com código existente
        public string CodigoFormatado => Codigo ?? $"#{Id.ToString().PadLeft(6, '0')}";
        /// <summary>
        /// A null CreatedAt shows as "-".
        /// </summary>
        public string DataFormatada => CreatedAt.HasValue ? CreatedAt.Value.ToString("dd/MM/yyyy HH:mm") : "-";
        /// <summary>
        /// Gives pt-BR currency text, so 99.9 reads like "R$ 99,90" whatever the machine culture
        /// is.
        /// </summary>
        public string ValorTotalFormatado => ValorTotal.ToString("C2", new CultureInfo("pt-BR"));
        /// <summary>
        /// Resolves through CodigoFormatado: any non-null Codigo is used as is, and otherwise Id 42
        /// gives "#000042". Unlike Orcamento, the number comes from Id, not a sequential number.
        /// </summary>
        public string NumeroFormatado => CodigoFormatado;
        /// <summary>
        /// Falls back to "Consumidor Final" when Cliente is null or its RazaoSocial is null.
        /// </summary>
        public string ClienteNome => Cliente?.RazaoSocial ?? "Consumidor Final";
        public string TotalFormatado => ValorTotalFormatado;
    }

    public class ItemOrcamentoLocal
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("orcamento_id")]
        public int OrcamentoId { get; set; }

        [JsonProperty("produto_id")]
        public int ProdutoId { get; set; }

        [JsonProperty("variacao_id")]
        public int? VariacaoId { get; set; }

        [JsonProperty("quantidade")]
        public decimal Quantidade { get; set; }

        [JsonProperty("valor")]
        public decimal Valor { get; set; }

        [JsonProperty("desconto")]
        public decimal Desconto { get; set; }

        [JsonProperty("observacao")]
        public string? Observacao { get; set; }

        [JsonProperty("cfop")]
        public int Cfop { get; set; }

        [JsonProperty("created_at")]
        public DateTime? CreatedAt { get; set; }

        [JsonProperty("updated_at")]
        public DateTime? UpdatedAt { get; set; }

        /// <summary>
        /// Produto may be null; ProdutoNome and ProdutoUnidade then fall back to "Produto não
        /// encontrado" and "UN".
        /// </summary>
        public Produto? Produto { get; set; }

        // Helpers para compatibilidade
        public decimal ValorUnitario => Valor;
        public string ProdutoNome => Produto?.Nome ?? "Produto não encontrado";
        public string ProdutoUnidade => Produto?.Unidade ?? "UN";
        /// <summary>
        /// Computed from quantity and unit value instead of read from JSON: Quantidade 2, Valor 10
        /// and Desconto 3 give 17. Desconto is one amount for the whole line, not per unit.
        /// </summary>
        public decimal Subtotal => Quantidade * Valor - Desconto;
        public string SubtotalFormatado => Subtotal.ToString("C2", new CultureInfo("pt-BR"));
    }

    public class FaturaOrcamentoLocal
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("orcamento_id")]
        public int OrcamentoId { get; set; }

        /// <summary>
        /// ValorParcela is the stored amount; Valor below exposes it under the FaturaOrcamento
        /// name.
        /// </summary>
        [JsonProperty("valor_parcela")]
        public decimal ValorParcela { get; set; }

        [JsonProperty("tipo_pagamento")]
        public string? TipoPagamento { get; set; }

        [JsonProperty("vencimento")]
        public string? Vencimento { get; set; }

        [JsonProperty("created_at")]
        public DateTime? CreatedAt { get; set; }

        [JsonProperty("updated_at")]
        public DateTime? UpdatedAt { get; set; }

        // Helpers para compatibilidade
        public string? DataVencimento => Vencimento;
        public decimal Valor => ValorParcela;

        /// <summary>
        /// Uses the same code-to-label map as FaturaOrcamento; unknown codes and null pass through
        /// unchanged.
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

        public string? VencimentoFormatado
        {
            get
            {
                // Vencimento is parsed with the current culture and shown as dd/MM/yyyy; text that
                // does not parse, or null, is returned untouched.
                if (DateTime.TryParse(Vencimento, out var dt))
                    return dt.ToString("dd/MM/yyyy");
                return Vencimento;
            }
        }
        public string ValorParcelaFormatado => ValorParcela.ToString("C2", new CultureInfo("pt-BR"));
    }
}
