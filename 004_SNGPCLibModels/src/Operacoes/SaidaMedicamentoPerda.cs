/*
 * Serializes a loss of exactly one Medicamento, unlike the transfer class, which takes an array.
 * It holds a reason code, the item and a day-only date.
 */
using System.Xml.Serialization;

namespace SNGPC.Lib.Models.Operacoes;

public class SaidaMedicamentoPerda
{
    [XmlElement("motivoPerdaMedicamento")]
    public TipoMotivoPerda MotivoPerdaMedicamento { get; set; }

    [XmlElement("medicamentoPerda")]
    public required Tipos.Medicamento MedicamentoPerda { get; set; }

    [XmlElement("dataPerdaMedicamento", DataType = "date")]
    public DateTime DataPerdaMedicamento { get; set; }
}
