/*
 * Wraps the upload request as the body element EnviaArquivoSNGPC, the same name as its SoapAction
 * member.
 */
using System.Xml.Serialization;

namespace SNGPC.Lib.Models.Envelopes;

public class BodyEnviarArquivoSNGPC
{
    [XmlElement("EnviaArquivoSNGPC", Namespace="http://tempuri.org/")]
    public required EnviaArquivoSNGPC EnviaArquivoSNGPC { get; set; }
}
