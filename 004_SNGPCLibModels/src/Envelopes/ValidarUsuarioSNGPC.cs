/*
 * Holds the credential pair, which is written as elements named Email and Senha after the
 * properties.
 */
namespace SNGPC.Lib.Models.Envelopes;

public class ValidarUsuarioSNGPC
{
    public required string Email { get; set; }

    public required string Senha { get; set; }
}
