/*
 * Wraps a ConsultarArquivoSNGPC as the SOAP body element ConsultaDadosArquivoSNGPC, the same name
 * as the matching SoapAction member.
 */
using System.Xml.Serialization;

namespace SNGPC.Lib.Models.Envelopes;

public class BodyConsultarArquivoSNGPC
{
    [XmlElement("ConsultaDadosArquivoSNGPC", Namespace="http://tempuri.org/")]
    public required ConsultarArquivoSNGPC ConsultarArquivoSNGPC { get; set; }
}
