using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using System.Text;

namespace PDV.Core.Infrastructure.Configuration;

public class FiscalSettings
{
    public bool AmbienteProducao { get; set; } = false;
    public bool AutorizarAutomaticamente { get; set; } = true;
    public bool ReenviarAutomaticamente { get; set; } = true;
    public int TimeoutEmissao { get; set; } = 60;
    public string NomeImpressora { get; set; } = "";
    public string JustificativaContingencia { get; set; } = "Falha na comunicação com a SEFAZ";
    public bool ContingenciaAutomatica { get; set; } = true;
    public bool ImprimirViaEstabelecimentoContingencia { get; set; }

    // ── NFC-e / Cupom Fiscal ────────────────────────────────────────────────
    /// <summary>
    /// Comportamento da impressão do DANFCE na saída de venda.
    /// true  = imprime automaticamente sem perguntar (EmitirNfce).
    /// false = abre Preview / pergunta antes de imprimir (EmitirNfceComPreview).
    /// Padrão: false — cliente prefere visualizar antes de imprimir,
    /// ou configura true para modo balcão/alto volume (impressora dedicada).
    /// </summary>
    public bool ImprimirNfceAutomaticamente { get; set; } = false;

    /// <summary>
    /// Separate from VisualizarNfceAntesImprimir; both are independent flags read by printing code.
    /// </summary>
    public bool Preview { get; set; }

    public bool VisualizarNfceAntesImprimir { get; set; }

    /// <summary>Número de cópias impressas no Via do Estabelecimento.</summary>
    public int CopiasNfce { get; set; } = 1;

    /// <summary>Margem esquerda em mm (largura bobina 80 mm). Aumente para alinhar no papel.</summary>
    public decimal MargemEsquerdaNfce { get; set; } = 3m;
    public decimal MargemDireitaNfce { get; set; } = 0m;
    public decimal MargemSuperiorNfce { get; set; } = 0m;
    public decimal MargemInferiorNfce { get; set; } = 0m;

    /// <summary>Reservado: largura da bobina para cálculo futuro de colunas (80 mm padrão).</summary>
    public int LarguraBobinaNfce { get; set; } = 80;

    /// <summary>EscPos = texto puro na impressora térmica | Raster = PNG via RawPrinterHelper.</summary>
    public string ModoImpressaoCupomNaoFiscal { get; set; } = "EscPos";

    /// <summary>Caminho da logo para DANFCE (reservado). Vazio = sem logo.</summary>
    public string LogoDanfe { get; set; } = "";

    public string RodapeDanfe { get; set; } = "SISTEMA PDV";
    public string RodapeDanfeContingencia { get; set; } = "SISTEMA PDV - EMITIDA EM CONTINGÊNCIA";

    // ── NF-e A4 ─────────────────────────────────────────────────────────────
    /// <summary>Impressora dedicada de NF-e A4 (laser/jato). Vazia = impressora padrão do Windows.</summary>
    public string NomeImpressoraNfe { get; set; } = "";

    /// <summary>true = abre Preview antes de imprimir; false = envia direto para impressora.</summary>
    public bool VisualizarNfeAntesImprimir { get; set; } = true;

    /// <summary>Número de cópias da DANFE (papel timbrado cliente pode exigir 2).</summary>
    public int CopiasNfe { get; set; } = 1;

    /// <summary>Carrega configuração Fiscal ignorando propriedades CLR inexistentes no ConfigurationBuilder.</summary>
    public static FiscalSettings CarregarAtual()
    {
        try
        {
            // Decrypts in memory; the JSON is fed as a stream so no plain-text copy is written to
            // disk.
            var json = AppSettingsManager.GetDecryptedJsonContent();
            using var stream = new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes(json));
            return new ConfigurationBuilder()
                .AddJsonStream(stream)
                .Build()
                .GetSection("Fiscal")
                .Get<FiscalSettings>() ?? new FiscalSettings();
        }
        catch
        {
            return new FiscalSettings();
        }
    }

    /// <summary>True quando a impressão deve ser confirmada: sempre fora da venda fiscal; na NFC-e, quando não imprime automaticamente.</summary>
    public static bool DeveConfirmarImpressaoNfce(bool foiFiscal) =>
        !foiFiscal || !CarregarAtual().ImprimirNfceAutomaticamente;
}
