/*
 * Serializes a prescriber's name, registration number, council and state.
 */
using System.Xml.Serialization;

namespace SNGPC.Lib.Models.Tipos;

public class Prescritor
{
    [XmlElement("nomePrescritor")]
    public required string NomePrescritor { get; set; }

    [XmlElement("numeroRegistroProfissional")]
    public required string NumeroRegistroProfissional { get; set; }

    /// <summary>
    /// The council and state enums have no XmlEnum codes and are written by name. Left unset, they
    /// emit CRM and AC.
    /// </summary>
    [XmlElement("conselhoProfissional")]
    public ConselhoProfissional ConselhoProfissional { get; set; }

    [XmlElement("UFConselho")]
    public UF UFConselho { get; set; }
}
