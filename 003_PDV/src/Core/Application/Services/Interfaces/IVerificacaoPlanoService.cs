/*
 * Asynchronously checks, for one company id, whether the system is active.
 */
namespace PDV.Core.Application.Services.Interfaces
{
    public interface IVerificacaoPlanoService
    {
        Task<VerificacaoPlanoResultado> VerificarSistemaAtivoAsync(int empresaId);
    }
}
