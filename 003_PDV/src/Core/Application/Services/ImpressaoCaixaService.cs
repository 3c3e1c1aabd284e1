/*
 * Prints cash-register receipts on a thermal printer: opening, closing, and withdrawal or supply
 * movements. Each public method loads the issuer record through DatabaseHelper and builds a fresh
 * EscPos buffer. ThermalPrintLayout then appends that receipt's layout, and Enviar sends the
 * buffer. The printer name is read once, at construction, from the "Fiscal" configuration section,
 * so a later configuration change only takes effect in a new instance.
 */
using PDV.Core.Application.DTOs.Caixa;
using PDV.Core.Infrastructure.Configuration;
using PDV.Core.Infrastructure.Data;
using PDV.Core.Infrastructure.Printing;
using Microsoft.Extensions.Configuration;

namespace PDV.Core.Application.Services;

public class ImpressaoCaixaService
{
    private readonly DatabaseHelper _dbHelper;
    private readonly string _nomeImpressora;

    public ImpressaoCaixaService(DatabaseHelper dbHelper, IConfiguration configuration)
    {
        _dbHelper = dbHelper;
        // A missing "Fiscal" section falls back to default settings and a null printer name
        // becomes empty. Construction therefore never fails here; the problem surfaces only when
        // something is printed.
        var fiscal = configuration.GetSection("Fiscal").Get<FiscalSettings>() ?? new FiscalSettings();
        _nomeImpressora = fiscal.NomeImpressora ?? "";
    }

    /// <summary>Imprime comprovante de abertura (operador + valor).</summary>
    public void ImprimirAbertura(string operador, int numeroCaixa, decimal valorAbertura, string observacao = "")
    {
        var emitente = _dbHelper.GetEmitente();
        var escpos = new EscPos();
        ThermalPrintLayout.AppendComprovanteAberturaCaixa(
            escpos,
            emitente,
            operador,
            numeroCaixa,
            valorAbertura,
            observacao);
        Enviar(escpos);
    }

    /// <summary>Imprime comprovante de fechamento de caixa.</summary>
    public void ImprimirFechamento(DadosFechamentoCaixa dados)
    {
        var emitente = _dbHelper.GetEmitente();
        var escpos = new EscPos();
        ThermalPrintLayout.AppendComprovanteFechamentoCaixa(escpos, emitente, dados);
        Enviar(escpos);
    }

    /// <summary>Imprime comprovante de sangria ou suprimento.</summary>
    public void ImprimirMovimento(string tipo, string operador, int numeroCaixa, decimal valor, string observacao = "")
    {
        var emitente = _dbHelper.GetEmitente();
        var escpos = new EscPos();
        ThermalPrintLayout.AppendComprovanteMovimentoCaixa(
            escpos,
            emitente,
            tipo,
            operador,
            numeroCaixa,
            valor,
            observacao);
        Enviar(escpos);
    }

    /// <summary>
    /// Every print path ends here. A failure is thrown as InvalidOperationException with an
    /// operator-facing message, so callers must catch it to show the text instead of crashing.
    /// </summary>
    private void Enviar(EscPos escpos)
    {
        if (string.IsNullOrWhiteSpace(_nomeImpressora))
            throw new InvalidOperationException("Impressora nao configurada. Acesse Config > Sistema.");
        // Imprimir reports failure through its return value; turning false into an exception keeps
        // a print that never reached the printer from passing silently.
        if (!escpos.Imprimir(_nomeImpressora))
            throw new InvalidOperationException($"Falha ao enviar para impressora '{_nomeImpressora}'. Verifique se esta ligada.");
    }
}
