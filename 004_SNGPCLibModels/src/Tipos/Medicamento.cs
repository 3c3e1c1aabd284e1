using System.Xml.Serialization;

namespace SNGPC.Lib.Models.Tipos;

/// <summary>
/// Industrial medicine line: MS registration, batch, quantity and the unit it is counted in.
/// </summary>
public class Medicamento
{
    [XmlElement("registroMSMedicamento")]
    public required string RegistroMSMedicamento { get; set; }

    [XmlElement("numeroLoteMedicamento")]
    public required string NumeroLoteMedicamento { get; set; }

    [XmlElement("quantidadeMedicamento")]
    public int QuantidadeMedicamento { get; set; }

    [XmlElement("unidadeMedidaMedicamento")]
    public UnidadeMedidaMedicamento UnidadeMedidaMedicamento { get; set; }
}
