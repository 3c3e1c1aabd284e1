/*
 * Serializes patient data. The age, age unit and sex are value types that are always written, and
 * the unit and sex must be set because 0 is undefined for both.
 */
using System.Xml.Serialization;

namespace SNGPC.Lib.Models.Tipos;

public class Paciente
{
    [XmlElement("nome")]
    public required string Nome { get; set; }

    [XmlElement("idade")]
    public int Idade { get; set; }

    [XmlElement("unidadeIdade")]
    public UnidadeIdade UnidadeIdade { get; set; }

    [XmlElement("sexo")]
    public Sexo Sexo { get; set; }

    /// <summary>
    /// Defaults to "", so an unset cid is written as an empty element rather than omitted.
    /// </summary>
    [XmlElement("cid")]
    public string Cid { get; set; } = "";
}
