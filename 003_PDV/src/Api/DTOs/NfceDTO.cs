/*
 * Request and response shapes for an Nfce linked to a sale coupon through CupomId.
 */
using System.ComponentModel.DataAnnotations;

namespace PDV.Api.DTOs;

public class EmitirNfceDTO
{
    public int CupomId { get; set; }
    public string? Observacoes { get; set; }
    /// <summary>
    /// Defaults to true, so a request body that leaves this field out still deserializes as true.
    /// </summary>
    public bool EmitirAutomaticamente { get; set; } = true;
}

public class NfceDTO
{
    public int Id { get; set; }
    public int CupomId { get; set; }
    public int NumeroNfce { get; set; }
    /// <summary>
    /// Nullable, like NumeroProtocolo, so a record can exist without them.
    /// </summary>
    public string? ChaveAcesso { get; set; }
    public string? NumeroProtocolo { get; set; }
    public decimal ValorTotal { get; set; }
    public DateTime DataEmissao { get; set; }
    public DateTime? DataAutorizacao { get; set; }
    public string StatusEnvio { get; set; } = null!;
    public bool Autorizada { get; set; }
    public string? MensagemStatus { get; set; }
}
