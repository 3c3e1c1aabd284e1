/*
 * Serializes one invoice, then one medicamentoEntrada element per MedicamentoEntrada item, then
 * the receipt date. The date is written as xs:date, without a time.
 */
using System.Xml.Serialization;

namespace SNGPC.Lib.Models.Operacoes;

public class EntradaMedicamento
{
    [XmlElement("notaFiscalEntradaMedicamento")]
    public required Tipos.NotaFiscal NotaFiscalEntradaMedicamento { get; set; }

    [XmlElement("medicamentoEntrada")]
    public required Tipos.MedicamentoEntrada[] MedicamentoEntrada { get; set; }

    [XmlElement("dataRecebimentoMedicamento", DataType = "date")]
    public DateTime DataRecebimentoMedicamento { get; set; }
}
