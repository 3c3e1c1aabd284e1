/*
 * Holds the upload fields. With no XmlElement attributes, each one is written under its property
 * name, so renaming a property changes the XML.
 */
namespace SNGPC.Lib.Models.Envelopes;

public class EnviaArquivoSNGPC
{
    public required string Email { get; set; }

    public required string Senha { get; set; }

    public required string Arq { get; set; }

    public required string HashIdentificacao { get; set; }
}
