using PDV.Core.Application.DTOs.Delivery;
using PDV.Core.Infrastructure.Configuration;
using PDV.Core.Infrastructure.Printing;

namespace PDV.Core.Application.Services;

/// <summary>
/// Via do pedido delivery (cozinha / expedição) em ESC/POS na impressora térmica configurada
/// (Fiscal:NomeImpressora). Falha vira exceção com a mensagem para o operador.
/// </summary>
public static class ImpressaoPedidoDelivery
{
    public static void Imprimir(PedidoDeliveryImpressaoResponse dados)
    {
        var fiscal = FiscalSettings.CarregarAtual();
        var impressora = fiscal.NomeImpressora ?? "";
        if (string.IsNullOrWhiteSpace(impressora) && !fiscal.Preview)
            throw new InvalidOperationException("Impressora nao configurada. Acesse Config > Sistema.");

        var esc = new EscPos();
        ThermalPrintLayout.AppendPedidoDeliveryEscPos(esc, dados);
        if (!esc.Imprimir(impressora))
            throw new InvalidOperationException($"Falha ao enviar para impressora '{impressora}'. Verifique se esta ligada.");
    }
}
