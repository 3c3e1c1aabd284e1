/*
 * Serializes a sale with prescription type, number and date, prescriber, use, an optional buyer
 * and patient, MedicamentoVenda items and a day-only sale date. Every value-typed enum here starts
 * at 1 and must be assigned before serializing.
 */
using System.Xml.Serialization;

namespace SNGPC.Lib.Models.Operacoes;

public class SaidaMedicamentoVendaAoConsumidor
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
    /// The nullable buyer, patient and item array are omitted from the XML when null. The required
    /// notification number and prescriber must be set when constructing in code.
    /// </summary>
    [XmlElement("compradorMedicamento")]
    public Tipos.Comprador? CompradorMedicamento { get; set; }
  
    [XmlElement("pacienteMedicamento")]
    public Tipos.Paciente? PacienteMedicamento { get; set; }

    [XmlElement("medicamentoVenda")]
    public Tipos.MedicamentoVenda[]? MedicamentoVenda { get; set; }

    [XmlElement("dataVendaMedicamento", DataType = "date")]
    public DateTime DataVendaMedicamento { get; set; }
}
