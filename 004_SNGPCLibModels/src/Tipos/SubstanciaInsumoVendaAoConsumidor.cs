/*
 * Serializes one substance line of a sale: an extended-use flag, the Insumo, an amount per dosage
 * unit with its unit, the dosage form and the count of units. Amounts are decimals written in
 * invariant format.
 */
using System.Xml.Serialization;

namespace SNGPC.Lib.Models.Tipos;

public class SubstanciaInsumoVendaAoConsumidor {
    /// <summary>
    /// Left unset, this stays Nulo and is written as an empty usoProlongado element.
    /// </summary>
    [XmlElement("usoProlongado")]
    public SimNaoNull UsoProlongado { get; set; }

    [XmlElement("insumoVendaAoConsumidor")]
    public required Insumo InsumoVendaAoConsumidor { get; set; }

    /// <summary>
    /// Pairs with UnidadeDeMedidaDoInsumo. For example, 0.5 with Grama is written as "0.5" and "1".
    /// </summary>
    [XmlElement("quantidadeDeInsumoPorUnidadeFarmacotecnica")]
    public decimal QuantidadeDeInsumoPorUnidadeFarmacotecnica { get; set; }

    [XmlElement("unidadeDeMedidaDoInsumo")]
    public TipoUnidadeInsumo UnidadeDeMedidaDoInsumo { get; set; }

    [XmlElement("unidadeFarmacotecnica")]
    public TipoUnidadeFarmacotecnica UnidadeFarmacotecnica { get; set; }

    /// <summary>
    /// A decimal, so fractional counts are accepted; 30 units are written as "30".
    /// </summary>
    [XmlElement("quantidadeDeUnidadesFarmacotecnicas")]
    public decimal QuantidadeDeUnidadesFarmacotecnicas { get; set; }
}
