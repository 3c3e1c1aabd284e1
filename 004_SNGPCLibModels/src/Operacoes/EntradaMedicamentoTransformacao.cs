/*
 * Holds optional items and a date. A null array writes no medicamentoTransformacaoEntrada
 * elements, but the date is always written, even when it was never set.
 */
using System.Xml.Serialization;

namespace SNGPC.Lib.Models.Operacoes;

public class EntradaMedicamentoTransformacao
{
    [XmlElement("medicamentoTransformacaoEntrada")]
    public Tipos.MedicamentoTransformacao[]? MedicamentoTransformacaoEntrada { get; set; }

    [XmlElement("dataTransformacaoEntrada", DataType = "date")]
    public DateTime DataTransformacaoEntrada { get; set; }
}
