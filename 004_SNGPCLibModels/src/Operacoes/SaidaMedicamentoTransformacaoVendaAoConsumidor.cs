/*
 * Serializes a sale with prescription details, prescriber, use, an optional buyer, patient and
 * items, and the sale date. Its element names match SaidaMedicamentoVendaAoConsumidor exactly;
 * only the item type MedicamentoTransformacaoVenda differs.
 */
using System.Xml.Serialization;

namespace SNGPC.Lib.Models.Operacoes;

public class SaidaMedicamentoTransformacaoVendaAoConsumidor
{
    [XmlElement("tipoReceituarioMedicamento")]
    public TipoReceituario TipoReceituarioMedicamento { get; set; }

    [XmlElement("numeroNotificacaoMedicamento")]
    public required string NumeroNotificacaoMedicamento { get; set; }

    [XmlElement("dataPrescricaoMedicamento", DataType = "date")]
    public DateTime DataPrescricaoMedicamento { get; set; }

    [XmlElement("prescritorMedicamento")]
    public required Tipos.Prescritor PrescritorMedicamento { get; set; }

    [XmlElement("usoMedicamento")]
    public TipoUsoMedicamento UsoMedicamento { get; set; }

    /// <summary>
    /// A null buyer or patient is left out of the XML rather than written as an empty element.
    /// </summary>
    [XmlElement("compradorMedicamento")]
    public Tipos.Comprador? CompradorMedicamento { get; set; }
  
    [XmlElement("pacienteMedicamento")]
    public Tipos.Paciente? PacienteMedicamento { get; set; }

    /// <summary>
    /// A null array writes no medicamentoVenda elements. Otherwise each item repeats directly, with
    /// no wrapper.
    /// </summary>
    [XmlElement("medicamentoVenda")]
    public Tipos.MedicamentoTransformacaoVenda[]? MedicamentoVenda { get; set; }

    [XmlElement("dataVendaMedicamento", DataType = "date")]
    public DateTime DataVendaMedicamento { get; set; }
}
