/*
 * Wraps the credential check as the body element ValidarUsuario, so the property name
 * ValidarUsuarioSNGPC never appears in the XML.
 */
using System.Xml.Serialization;

namespace SNGPC.Lib.Models.Envelopes;

public class BodyValidarUsuarioSNGPC
{
    [XmlElement("ValidarUsuario", Namespace="http://tempuri.org/")]
    public required ValidarUsuarioSNGPC ValidarUsuarioSNGPC { get; set; }
}
