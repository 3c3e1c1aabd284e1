using System.Xml.Serialization;

namespace SNGPC.Lib.Models.Tipos;

/// <summary>
/// Buyer identity: name and the document shown at the counter.
/// </summary>
public class Comprador
{
    [XmlElement("nomeComprador")]
    public required string NomeComprador { get; set; }

    [XmlElement("tipoDocumento")]
    public TipoDocumento TipoDocumento { get; set; }

    [XmlElement("numeroDocumento")]
    public required string NumeroDocumento { get; set; }

    [XmlElement("orgaoExpedidor")]
    public OrgaoExpedidor OrgaoExpedidor { get; set; }

    [XmlElement("UFEmissaoDocumento")]
    public UF UFEmissaoDocumento { get; set; }
}
