namespace SNGPC.Lib.Models.Envelopes;

/// <summary>
/// Query of an uploaded file by its identification hash, for the CNPJ that sent it.
/// </summary>
public class ConsultarArquivoSNGPC
{
    public required string Email { get; set; }

    public required string Senha { get; set; }

    public required string CNPJ { get; set; }

    public required string Hash { get; set; }
}
