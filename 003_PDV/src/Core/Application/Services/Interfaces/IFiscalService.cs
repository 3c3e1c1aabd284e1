namespace PDV.Core.Application.Services.Interfaces
{
    /// <summary>
    /// Emissão da NFC-e de um cupom e consultas à SEFAZ.
    /// </summary>
    public interface IFiscalService
    {
        bool EmitirNFCe(int cupomId, Action<string>? progresso = null);

        bool UltimaEmissaoFoiContingencia { get; }

        void ConsultarStatusSefaz();

        void ConsultarCadastroContribuinte();
    }
}
