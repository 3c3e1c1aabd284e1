/*
 * Ingredient line with an amount and a unit, written in declaration order. InsumoBasicoEntrada
 * repeats these members after its therapeutic class instead of deriving from this class.
 */
using System.Xml.Serialization;

namespace SNGPC.Lib.Models.Tipos;

/// <summary>
/// Ingredient identity with the amount moved and its unit.
/// </summary>
public class InsumoBasico
{
    [XmlElement("codigoInsumo")]
    public required string CodigoInsumo { get; set; }

    [XmlElement("numeroLoteInsumo")]
    public required string NumeroLoteInsumo { get; set; }

    [XmlElement("insumoCNPJFornecedor")]
    public required string InsumoCNPJFornecedor { get; set; }

    [XmlElement("quantidadeInsumo")]
    public decimal QuantidadeInsumo { get; set; }

    [XmlElement("tipoUnidade")]
    public TipoUnidadeInsumo TipoUnidade { get; set; }
}
