/*
 * Uses exactly the same element names as SaidaMedicamentoPerda, but medicamentoPerda holds a
 * MedicamentoSaidaTransformacao. The XML names alone do not tell the two records apart.
 */
using System.Xml.Serialization;

namespace SNGPC.Lib.Models.Operacoes;

public class SaidaMedicamentoTransformacaoPerda
{
    [XmlElement("motivoPerdaMedicamento")]
    public TipoMotivoPerda MotivoPerdaMedicamento { get; set; }

    [XmlElement("medicamentoPerda")]
    public required Tipos.MedicamentoSaidaTransformacao MedicamentoPerda { get; set; }

    [XmlElement("dataPerdaMedicamento", DataType = "date")]
    public DateTime DataPerdaMedicamento { get; set; }
}
