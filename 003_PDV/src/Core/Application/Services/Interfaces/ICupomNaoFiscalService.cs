using PDV.Core.Application.DTOs.CupomNaoFiscal;

namespace PDV.Core.Application.Services.Interfaces
{
    /// <summary>
    /// Impressão do cupom não fiscal (venda e entrega) e o designer do seu modelo.
    /// </summary>
    public interface ICupomNaoFiscalService
    {
        bool Imprimir(CupomNaoFiscalDTO d);

        bool ImprimirCupomEntrega(CupomNaoFiscalDTO d);

        void AbrirDesignerModeloCupom();
    }
}
