/*
 * Serializes a substance sale: prescription type, notification number and date, prescriber, use,
 * buyer, patient, substance lines and sale date. Buyer and patient are required here, while both
 * medicamento sale classes let them be null. The Tipos using lets Prescritor and Comprador go
 * unqualified.
 */
using SNGPC.Lib.Models.Tipos;
using System.Xml.Serialization;

namespace SNGPC.Lib.Models.Operacoes;

public class SaidaInsumoVenda
{
    /// <summary>
    /// Receituario and use start at 1, so both must be set. Their default 0 is undefined and fails
    /// serialization.
    /// </summary>
    [XmlElement("tipoReceituarioInsumo")]
    public TipoReceituario TipoReceituarioInsumo { get; set; }

    [XmlElement("numeroNotificacaoInsumo")]
    public required string NumeroNotificacaoInsumo { get; set; }

    [XmlElement("dataPrescricaoInsumo", DataType = "date")]
    public DateTime DataPrescricaoInsumo { get; set; }

    [XmlElement("prescritorInsumo")]
    public required Prescritor PrescritorInsumo { get; set; }

    [XmlElement("usoInsumo")]
    public TipoUsoMedicamento UsoInsumo { get; set; }

    [XmlElement("compradorInsumo")]
    public required Comprador CompradorInsumo { get; set; }

    [XmlElement("pacienteInsumo")]
    public required Tipos.Paciente PacienteInsumo { get; set; }

    /// <summary>
    /// Each array item becomes a separate substanciaInsumoVendaAoConsumidor element, with no
    /// wrapper.
    /// </summary>
    [XmlElement("substanciaInsumoVendaAoConsumidor")]
    public required Tipos.SubstanciaInsumoVendaAoConsumidor[] SubstanciaInsumoVendaAoConsumidor { get; set; }

    [XmlElement("dataVendaInsumo", DataType = "date")]
    public DateTime DataVendaInsumo { get; set; }
}
