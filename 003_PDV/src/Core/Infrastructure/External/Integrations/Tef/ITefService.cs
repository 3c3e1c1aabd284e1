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
    }
}
