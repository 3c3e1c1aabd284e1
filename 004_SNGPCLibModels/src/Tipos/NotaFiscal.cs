/*
 * Serializes an invoice header: number, operation code, day-only date, and origin and destination
 * CNPJ strings. The operation type must be set, because 0 is not a TipoOperacaoNotaFiscal member;
 * Compra writes "1".
 */
using System.Xml.Serialization;

namespace SNGPC.Lib.Models.Tipos;

public class NotaFiscal
{
    /// <summary>
    /// An int, so a leading zero in a printed number is lost; for example, 00123 becomes 123.
    /// </summary>
    [XmlElement("numeroNotaFiscal")]
    public int NumeroNotaFiscal { get; set; }

    [XmlElement("tipoOperacaoNotaFiscal")]
    public TipoOperacaoNotaFiscal TipoOperacaoNotaFiscal { get; set; }

    [XmlElement("dataNotaFiscal", DataType = "date")]
    public DateTime DataNotaFiscal { get; set; }

    [XmlElement("cnpjOrigem")]
    public required string CnpjOrigem { get; set; }

    [XmlElement("cnpjDestino")]
    public required string CnpjDestino { get; set; }
}
