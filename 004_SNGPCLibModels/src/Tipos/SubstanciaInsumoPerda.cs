/*
 * Pairs one Insumo with a lost quantity and its unit. The unit must be set, since
 * TipoUnidadeInsumo starts at 1.
 */
using System.Xml.Serialization;

namespace SNGPC.Lib.Models.Tipos;

public class SubstanciaInsumoPerda
{
    [XmlElement("insumoPerda")]
    public required Insumo InsumoPerda { get; set; }

    /// <summary>
    /// A decimal is written in invariant format, so 2.5 becomes "2.5" whatever the machine's
    /// culture.
    /// </summary>
    [XmlElement("quantidadeInsumoPerda")]
    public decimal QuantidadeInsumoPerda { get; set; }

    [XmlElement("tipoUnidadePerda")]
    public TipoUnidadeInsumo TipoUnidadePerda { get; set; }
}
