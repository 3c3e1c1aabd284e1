/*
 * Serializes a loss made of a reason code, one SubstanciaInsumoPerda, a date and a CNPJ string.
 * The reason is written as its XmlEnum code, for example Vencimento as "3". The CNPJ is copied
 * into the XML exactly as given.
 */
using System.Xml.Serialization;

namespace SNGPC.Lib.Models.Operacoes;

public class SaidaInsumoPerda
{
    /// <summary>
    /// Must be assigned, because the default 0 has no TipoMotivoPerda member and XmlSerializer
    /// rejects undefined enum values.
    /// </summary>
    [XmlElement("motivoPerdaInsumo")]
    public TipoMotivoPerda MotivoPerdaInsumo { get; set; }

    [XmlElement("substanciaInsumoPerda")]
    public required Tipos.SubstanciaInsumoPerda SubstanciaInsumoPerda { get; set; }

    [XmlElement("dataPerdaInsumo", DataType = "date")]
    public DateTime DataPerdaInsumo { get; set; }

    [XmlElement("insumoCNPJFornecedor")]
    public required string InsumoCNPJFornecedor { get; set; }
}
