/*
 * Serializes a transfer: the invoice, one insumoTransferencia element per InsumoBasico item, and
 * the transfer date as xs:date. An empty array writes no item elements.
 */
using System.Xml.Serialization;

namespace SNGPC.Lib.Models.Operacoes;

public class SaidaInsumoTransferencia
{
    [XmlElement("notaFiscalTransferenciaInsumo")]
    public required Tipos.NotaFiscal NotaFiscalTransferenciaInsumo { get; set; }

    [XmlElement("insumoTransferencia")]
    public required Tipos.InsumoBasico[] InsumoTransferencia { get; set; }

    [XmlElement("dataTransferenciaInsumo", DataType = "date")]
    public DateTime DataTransferenciaInsumo { get; set; }
}
