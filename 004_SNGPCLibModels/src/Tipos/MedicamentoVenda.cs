using System.Xml.Serialization;

namespace SNGPC.Lib.Models.Tipos;

/// <summary>
/// Medicine line of a consumer sale; prolonged use comes before the Medicamento elements.
/// </summary>
public class MedicamentoVenda
{
    [XmlElement("usoProlongado")]
    public SimNaoNull UsoProlongado { get; set; }

    [XmlElement("registroMSMedicamento")]
    public required string RegistroMSMedicamento { get; set; }

    [XmlElement("numeroLoteMedicamento")]
    public required string NumeroLoteMedicamento { get; set; }

    [XmlElement("quantidadeMedicamento")]
    public int QuantidadeMedicamento { get; set; }

    [XmlElement("unidadeMedidaMedicamento")]
    public UnidadeMedidaMedicamento UnidadeMedidaMedicamento { get; set; }
}
