/*
 * Consumer-sale line for a transformed medicine, written in declaration order. The prolonged-use
 * flag comes first, then registration and batch, then the ingredient amount per pharmacotechnical
 * unit and its unit, and last the unit type and how many units were sold.
 */
using System.Xml.Serialization;

namespace SNGPC.Lib.Models.Tipos;

/// <summary>
/// Same shape as SubstanciaInsumoVendaAoConsumidor, with registration and batch in place of the
/// ingredient.
/// </summary>
public class MedicamentoTransformacaoVenda
{
    [XmlElement("usoProlongado")]
    public SimNaoNull UsoProlongado { get; set; }

    [XmlElement("registroMSMedicamento")]
    public required string RegistroMSMedicamento { get; set; }

    [XmlElement("numeroLoteMedicamento")]
    public required string NumeroLoteMedicamento { get; set; }

    [XmlElement("quantidadeDeInsumoPorUnidadeFarmacotecnica")]
    public decimal QuantidadeDeInsumoPorUnidadeFarmacotecnica { get; set; }

    [XmlElement("unidadeDeMedidaDoInsumo")]
    public TipoUnidadeInsumo UnidadeDeMedidaDoInsumo { get; set; }

    [XmlElement("unidadeFarmacotecnica")]
    public TipoUnidadeFarmacotecnica UnidadeFarmacotecnica { get; set; }

    /// <summary>
    /// A decimal, unlike the int package count in MedicamentoVenda, so a fractional number of units
    /// can be sent.
    /// </summary>
    [XmlElement("quantidadeDeUnidadesFarmacotecnicas")]
    public decimal QuantidadeDeUnidadesFarmacotecnicas { get; set; }
}
