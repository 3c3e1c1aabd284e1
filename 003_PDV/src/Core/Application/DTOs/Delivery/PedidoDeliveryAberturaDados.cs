/*
 * Values gathered to open a delivery order: customer, pickup or delivery address, discounts and
 * optional scheduling.
 */
namespace PDV.Core.Application.DTOs.Delivery;

public class PedidoDeliveryAberturaDados
{
    public int? ClienteId { get; set; }
    public string ClienteNome { get; set; } = "";
    public string ClienteFone { get; set; } = "";
    /// <summary>
    /// When true the order is picked up, and the address fields are not needed.
    /// </summary>
    public bool Retirada { get; set; }
    public int? EnderecoId { get; set; }
    public int? BairroId { get; set; }
    public string Rua { get; set; } = "";
    public string Numero { get; set; } = "";
    public string Referencia { get; set; } = "";
    public string TipoEndereco { get; set; } = "casa";
    public string Observacao { get; set; } = "";
    public decimal Desconto { get; set; }
    public decimal DescontoPercentual { get; set; }
    /// <summary>
    /// Scheduling date and time window are kept as plain strings, not checked in this class.
    /// </summary>
    public bool Agendamento { get; set; }
    public string DataAgendamento { get; set; } = "";
    public string InicioAgendamento { get; set; } = "";
    public string FimAgendamento { get; set; } = "";
}
