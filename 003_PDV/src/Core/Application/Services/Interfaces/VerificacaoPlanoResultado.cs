/*
 * Result of a plan check: permission to open, optional message, offline-cache use.
 */
namespace PDV.Core.Application.Services.Interfaces
{
    public class VerificacaoPlanoResultado
    {
        public bool PermitirAbrir { get; set; }

        public string? Mensagem { get; set; }

        public bool UsouCacheOffline { get; set; }
    }
}
