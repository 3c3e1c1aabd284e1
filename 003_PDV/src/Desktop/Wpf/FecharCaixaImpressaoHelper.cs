using System.Windows;
using PDV.Core.Application.Services;
using PDV.Core.Infrastructure.Data;

namespace PDV.Desktop.Wpf;

/// <summary>
/// Comprovante do fechamento de caixa, impresso depois que o caixa já fechou.
/// </summary>
public static class FecharCaixaImpressaoHelper
{
    /// <summary>
    /// Monta os dados do último caixa do operador e imprime. Um problema de impressão só é
    /// mostrado em <paramref name="owner"/>: o fechamento não é desfeito.
    /// </summary>
    public static void TentarImprimir(Window? owner, DatabaseHelper db, ImpressaoCaixaService impressaoCaixa,
        decimal valorFechamento, decimal valorDinheiro)
    {
        try
        {
            var dados = db.BuscarDadosFechamento(Sessao.UsuarioID, valorFechamento, valorDinheiro);
            impressaoCaixa.ImprimirFechamento(dados);
        }
        catch (Exception ex)
        {
            Logger.Error("Erro ao imprimir fechamento de caixa", ex, nameof(FecharCaixaImpressaoHelper));
            DialogHelper.Aviso(owner, "Impressão",
                "O caixa foi fechado, mas o comprovante de fechamento não foi impresso:\n" + ex.Message);
        }
    }
}
