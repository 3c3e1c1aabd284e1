using System.Xml.Serialization;

namespace SNGPC.Lib.Models.Tipos;

/// <summary>
/// Not derived from InsumoBasico: the serializer writes base members first, and the therapeutic
/// class must come first here.
/// </summary>
public class InsumoBasicoEntrada
{
    [XmlElement("classeTerapeutica")]
    public ClasseTerapeutica ClasseTerapeutica { get; set; }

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
