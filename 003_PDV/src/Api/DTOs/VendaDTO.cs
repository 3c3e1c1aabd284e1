/*
 * Request and result shapes for recording a sale, with its items and payment form in and its
 * coupon, total and outcome out.
 */
using System.ComponentModel.DataAnnotations;

namespace PDV.Api.DTOs;

public class CriarVendaDTO
{
    /// <summary>
    /// Required rejects only null, and the list starts empty, so an empty item list still passes
    /// validation.
    /// </summary>
    [Required(ErrorMessage = "Itens da venda são obrigatórios")]
    public List<ItemVendaDTO> Itens { get; set; } = new();
    public string? FormaPagamento { get; set; }
    public bool EmitirNfce { get; set; }
    public int UsuarioId { get; set; }
}

public class ResultadoVendaDTO
{
    public int CupomId { get; set; }
    public string? NumeroCupom { get; set; }
    public DateTime DataVenda { get; set; }
    public decimal Total { get; set; }
    public bool NfceEmitida { get; set; }
    public string? Mensagem { get; set; }
    public bool Sucesso { get; set; }
}

public class ItemVendaDTO
{
}
