using System.Xml.Serialization;

namespace SNGPC.Lib.Models.Tipos;

/// <summary>
/// Medicine received to be transformed: the medicine line plus the ingredient amount it holds.
/// </summary>
public class MedicamentoTransformacao
{
    [XmlElement("registroMSMedicamento")]
    public required string RegistroMSMedicamento { get; set; }

    [XmlElement("numeroLoteMedicamento")]
    public required string NumeroLoteMedicamento { get; set; }

    [XmlElement("quantidadeMedicamento")]
    public int QuantidadeMedicamento { get; set; }

    [XmlElement("unidadeMedidaMedicamento")]
    public UnidadeMedidaMedicamento UnidadeMedidaMedicamento { get; set; }

    [XmlElement("quantidadeInsumo")]
    public decimal QuantidadeInsumo { get; set; }

    [XmlElement("unidadeDeMedidaDoInsumo")]
    public TipoUnidadeInsumo UnidadeDeMedidaDoInsumo { get; set; }
}
