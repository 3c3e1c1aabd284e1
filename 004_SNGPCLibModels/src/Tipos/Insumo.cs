using System.Xml.Serialization;

namespace SNGPC.Lib.Models.Tipos;

/// <summary>
/// Ingredient identity: DCB code, batch and the supplier's CNPJ.
/// </summary>
public class Insumo
{
    [XmlElement("codigoInsumo")]
    public required string CodigoInsumo { get; set; }

    [XmlElement("numeroLoteInsumo")]
    public required string NumeroLoteInsumo { get; set; }

    [XmlElement("insumoCNPJFornecedor")]
    public required string InsumoCNPJFornecedor { get; set; }
}
