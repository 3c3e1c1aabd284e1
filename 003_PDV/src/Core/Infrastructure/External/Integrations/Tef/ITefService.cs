using System.Threading.Tasks;

namespace PDV.Integrations.Tef
{
    /// <summary>
    /// Provedor de TEF escolhido por Tef:Provider (SiTef ou SuperTEF).
    /// </summary>
    public interface ITefService
    {
        Task<TefRetornoResult> IniciarTransacaoAsync(decimal valor, string? formaPagamento, string? documentoVinculado = "");

        bool VerificarDisponibilidade();

        // Funções administrativas do Menu TEF (SiTef: 110, 111, 200, 130; SuperTEF responde que não há).
        Task<TefRetornoResult> ExecutarAdministrativoAsync(string? documentoVinculado = "");

        Task<TefRetornoResult> ExecutarAtivacaoAsync();

        Task<TefRetornoResult> ExecutarCancelamentoAsync(string documentoVinculado, string? operador = "", int funcao = 200);

        Task<TefRetornoResult> ExecutarPendenciasAsync();

        Task<TefRetornoResult> TestarComunicacaoAsync();
    }
}
