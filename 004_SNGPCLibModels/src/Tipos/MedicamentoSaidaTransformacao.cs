using System.Xml.Serialization;

namespace SNGPC.Lib.Models.Tipos;

/// <summary>
/// Transformed medicine leaving stock, counted as ingredient amount rather than packages.
/// </summary>
public class MedicamentoSaidaTransformacao
{
    [XmlElement("registroMSMedicamento")]
    public required string RegistroMSMedicamento { get; set; }

    [XmlElement("numeroLoteMedicamento")]
    public required string NumeroLoteMedicamento { get; set; }

    [XmlElement("quantidadeInsumo")]
    public decimal QuantidadeInsumo { get; set; }

    [XmlElement("unidadeDeMedidaDoInsumo")]
    public TipoUnidadeInsumo UnidadeDeMedidaDoInsumo { get; set; }
}
