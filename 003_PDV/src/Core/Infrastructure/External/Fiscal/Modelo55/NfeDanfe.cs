/*
 * Prints the DANFE through Unidanfe from XML files already saved on disk. Both public methods
 * check that their file exists, load the current fiscal settings, build the shared configuration
 * in CriarConfiguracao and pass it to UnidanfeServices.Execute. ImprimirNota adds the cancelled
 * flag. ImprimirEvento attaches the authorized note's file only when that file exists.
 */
using PDV.Core.Infrastructure.Configuration;
using PDV.Core.Shared.Constants;
using Evvinor.Unidanfe;
using Evvinor.Unidanfe.Configurations;

namespace PDV.Core.Infrastructure.External.Fiscal.Modelo55;

/// <summary>
/// Impressão do DANFE modelo 55 (A4 ou bobina) a partir do XML autorizado (procNFe), via Unidanfe.
/// </summary>
public static class NfeDanfe
{
    public static void ImprimirNota(string caminhoProcNFe, bool cancelada)
    {
        // Fails before any settings are loaded or the library is called.
        if (!File.Exists(caminhoProcNFe))
            throw new FileNotFoundException("XML autorizado da NF-e não encontrado.", caminhoProcNFe);
        var settings = FiscalSettings.CarregarAtual();
        var config = CriarConfiguracao(caminhoProcNFe, settings);
        config.Cancelada = cancelada;
        UnidanfeServices.Execute(config);
    }

    public static void ImprimirEvento(string caminhoProcEvento, string caminhoProcNFe)
    {
        if (!File.Exists(caminhoProcEvento))
            throw new FileNotFoundException("XML do evento não encontrado.", caminhoProcEvento);
        var settings = FiscalSettings.CarregarAtual();
        var config = CriarConfiguracao(caminhoProcEvento, settings);
        // A blank or missing procNFe path is skipped silently, and the event prints without it.
        if (!string.IsNullOrWhiteSpace(caminhoProcNFe) && File.Exists(caminhoProcNFe))
            config.NFe = caminhoProcNFe;
        UnidanfeServices.Execute(config);
    }

    private static UnidanfeConfiguration CriarConfiguracao(string arquivo, FiscalSettings settings)
    {
        // Uses the configured logo if that file exists, otherwise logo_danfe.png in the data
        // directory. Logotipo below becomes empty when neither file exists.
        var logo = !string.IsNullOrWhiteSpace(settings.LogoDanfe) && File.Exists(settings.LogoDanfe)
            ? settings.LogoDanfe
            : Path.Combine(ApplicationConstants.GetDataDirectory(), "logo_danfe.png");
        // Preview and direct print are opposites, so exactly one of them is on. Copies are
        // clamped, so 0 becomes 1 and 9 becomes 5. A blank printer name leaves Impressora null.
        return new UnidanfeConfiguration
        {
            Arquivo = arquivo,
            PastaConfiguracao = UnidanfeNfceParametros.ObterPastaConfiguracao(),
            Visualizar = settings.VisualizarNfeAntesImprimir,
            Imprimir = !settings.VisualizarNfeAntesImprimir,
            Copias = Math.Clamp(settings.CopiasNfe, 1, 5),
            Logotipo = File.Exists(logo) ? logo : "",
            Powered = string.IsNullOrWhiteSpace(settings.RodapeDanfe) ? "SISTEMA PDV" : settings.RodapeDanfe.Trim(),
            Impressora = string.IsNullOrWhiteSpace(settings.NomeImpressoraNfe) ? null : settings.NomeImpressoraNfe
        };
    }
}
