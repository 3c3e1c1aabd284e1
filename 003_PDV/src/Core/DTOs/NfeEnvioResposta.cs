/*
 * Immutable send result with init-only properties. PermissaoNegada and NaoEncontrada are derived
 * from StatusCode 403 and 404, and a null StatusCode makes both false.
 */
namespace PDV.Core.DTOs
{
    public sealed class NfeEnvioResposta
    {
        public bool Sucesso { get; init; }
        public string Mensagem { get; init; } = string.Empty;
        public int? StatusCode { get; init; }
        public int? WebId { get; init; }
        public bool PermissaoNegada => StatusCode == 403;
        public bool NaoEncontrada => StatusCode == 404;
    }
}
