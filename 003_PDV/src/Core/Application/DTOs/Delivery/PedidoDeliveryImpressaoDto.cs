/*
 * Delivery order data for printing as read from the API with Newtonsoft.Json, plus the reply to an
 * order creation. The printing class holds money values, flags, customer and address text and a
 * list of items, each with its extras and flavours as plain strings. The creation reply carries a
 * success flag, an error text and a summary of the order.
 */
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace PDV.Core.Application.DTOs.Delivery;

public class PedidoDeliveryImpressaoPedidoDto
{
    /// <summary>
    /// Nullable, since the payload may carry no sequence number.
    /// </summary>
    [JsonProperty("numero_sequencial")]
    public int? NumeroSequencial { get; set; }
    [JsonProperty("valor_total")]
    public decimal ValorTotal { get; set; }
    [JsonProperty("valor_entrega")]
    public decimal ValorEntrega { get; set; }
    [JsonProperty("desconto")]
    public decimal Desconto { get; set; }
    [JsonProperty("desconto_percentual")]
    public decimal DescontoPercentual { get; set; }
    /// <summary>
    /// Amount the customer will pay with, for working out change at delivery.
    /// </summary>
    [JsonProperty("troco_para")]
    public decimal TrocoPara { get; set; }
    [JsonProperty("agendamento")]
    public bool Agendamento { get; set; }
    /// <summary>
    /// Count as sent by the API, kept apart from the Itens list and not checked against its length.
    /// </summary>
    [JsonProperty("qtd_itens")]
    public int QtdItens { get; set; }
    [JsonProperty("pagamento_aprovado")]
    public bool PagamentoAprovado { get; set; }
    [JsonProperty("retirada")]
    public bool Retirada { get; set; }
    [JsonProperty("cliente_nome")]
    public string ClienteNome { get; set; } = "";
    [JsonProperty("cliente_telefone")]
    public string ClienteTelefone { get; set; } = "";
    [JsonProperty("observacao")]
    public string Observacao { get; set; } = "";
    [JsonProperty("tipo_pagamento")]
    public string TipoPagamento { get; set; } = "";
    [JsonProperty("data_agendamento")]
    public string DataAgendamento { get; set; } = "";
    [JsonProperty("inicio_agendamento")]
    public string InicioAgendamento { get; set; } = "";
    [JsonProperty("fim_agendamento")]
    public string FimAgendamento { get; set; } = "";
    /// <summary>
    /// Full address text sent next to the separate neighbourhood, street, number and reference
    /// fields.
    /// </summary>
    [JsonProperty("endereco")]
    public string Endereco { get; set; } = "";
    [JsonProperty("endereco_bairro")]
    public string EnderecoBairro { get; set; } = "";
    [JsonProperty("endereco_rua")]
    public string EnderecoRua { get; set; } = "";
    [JsonProperty("endereco_numero")]
    public string EnderecoNumero { get; set; } = "";
    [JsonProperty("endereco_referencia")]
    public string EnderecoReferencia { get; set; } = "";
    /// <summary>
    /// Payment status already worded for display, printed as it comes.
    /// </summary>
    [JsonProperty("status_pagamento_exibicao")]
    public string StatusPagamentoExibicao { get; set; } = "";
    /// <summary>
    /// Creation time and hour stay as text, with no date parsing here.
    /// </summary>
    [JsonProperty("created_at")]
    public string CreatedAt { get; set; } = "";
    [JsonProperty("hora")]
    public string Hora { get; set; } = "";
    /// <summary>
    /// Starts empty, so a payload without items leaves a list that can still be walked.
    /// </summary>
    [JsonProperty("itens")]
    public List<PedidoDeliveryImpressaoItemDto> Itens { get; set; } = new();
}

public class PedidoDeliveryImpressaoItemDto
{
    [JsonProperty("nome")]
    public string Nome { get; set; } = "";
    [JsonProperty("quantidade")]
    public decimal Quantidade { get; set; }
    [JsonProperty("valor_unitario")]
    public decimal ValorUnitario { get; set; }
    [JsonProperty("sub_total")]
    public decimal SubTotal { get; set; }
    [JsonProperty("observacao")]
    public string Observacao { get; set; } = "";
    /// <summary>
    /// Extras and flavours arrive as ready text lines, one string per entry.
    /// </summary>
    [JsonProperty("adicionais")]
    public List<string> Adicionais { get; set; } = new();
    [JsonProperty("sabores")]
    public List<string> Sabores { get; set; } = new();
}

/// <summary>
/// Reply to creating a delivery order; Erro holds the message when Ok is false.
/// </summary>
public class PedidoDeliveryCreateResponse
{
    [JsonProperty("ok")]
    public bool Ok { get; set; }
    [JsonProperty("erro")]
    public string Erro { get; set; } = "";
    /// <summary>
    /// Starts as a new instance, so a reply without "pedido" does not leave it null.
    /// </summary>
    [JsonProperty("pedido")]
    public PedidoDeliveryResumoDto Pedido { get; set; } = new();
}
