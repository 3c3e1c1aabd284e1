/*
 * Serializes a transfer: the invoice, one medicamentoTransferencia element per Medicamento, and
 * the date as xs:date.
 */
using System.Xml.Serialization;

namespace SNGPC.Lib.Models.Operacoes;

public class SaidaMedicamentoTransferencia
{
    [XmlElement("notaFiscalTransferenciaMedicamento")]
    public required Tipos.NotaFiscal NotaFiscalTransferenciaMedicamento { get; set; }

    [XmlElement("medicamentoTransferencia")]
    public required Tipos.Medicamento[] MedicamentoTransferencia { get; set; }

    [XmlElement("dataTransferenciaMedicamento", DataType = "date")]
    public DateTime DataTransferenciaMedicamento { get; set; }
}
