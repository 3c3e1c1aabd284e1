/*
 * Uses the same element names as SaidaMedicamentoTransferencia, with MedicamentoSaidaTransformacao
 * items instead. Each item repeats as medicamentoTransferencia without a wrapper, followed by the
 * day-only date.
 */
using System.Xml.Serialization;

namespace SNGPC.Lib.Models.Operacoes;

public class SaidaMedicamentoTransformacaoTransferencia
{
    [XmlElement("notaFiscalTransferenciaMedicamento")]
    public required Tipos.NotaFiscal NotaFiscalTransferenciaMedicamento { get; set; }

    [XmlElement("medicamentoTransferencia")]
    public required Tipos.MedicamentoSaidaTransformacao[] MedicamentoTransferencia { get; set; }

    [XmlElement("dataTransferenciaMedicamento", DataType = "date")]
    public DateTime DataTransferenciaMedicamento { get; set; }
}
