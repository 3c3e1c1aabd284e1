/*
 * Sets up Unidanfe for roll printing. It supplies the shared configuration folder and name,
 * converts millimetres to thousandths of an inch, and pushes margins, copies and roll width into
 * the native layer by reflection. The native dfeInit, dfeSetParametro and dfeKill methods are
 * found once by scanning the library assembly. If init or the parameter setter is missing,
 * AplicarMargens silently does nothing. AplicarMargens runs its init and parameter sequence under
 * the Sync lock. Finalizar calls dfeKill without that lock, and it only has something to call once
 * AplicarMargens has run the scan.
 */
using System.Reflection;
using PDV.Core.Infrastructure.Configuration;
using PDV.Core.Shared.Constants;
using Evvinor.Unidanfe;
using Evvinor.Unidanfe.Configurations;

namespace PDV.Core.Infrastructure.External.Fiscal;

/// <summary>
/// Parâmetros e limpeza da cache nativa do [Unidanfe](https://www.nuget.org/packages/Evvinor.Unidanfe/) usados na impressão em bobina.
/// </summary>
public static class UnidanfeNfceParametros
{
    private static readonly object Sync = new();
    public const string NomeConfiguracao = "PDV_NFCE";

    /// <summary>
    /// Set before the scan runs, so a scan that finds nothing is never repeated. Methods that were
    /// not found stay null.
    /// </summary>
    private static bool _parametrosResolvidos;
    private static MethodInfo? _dfeInit;
    private static MethodInfo? _dfeSetParametro;
    private static MethodInfo? _dfeKill;

    /// <summary>
    /// Pasta de configuração do Unidanfe usada pelo PDV (criada se não existir).
    /// </summary>
    public static string ObterPastaConfiguracao()
    {
        var pasta = Path.Combine(ApplicationConstants.GetDataDirectory(), "Unidanfe");
        Directory.CreateDirectory(pasta);
        return pasta;
    }

    /// <summary>
    /// O Unidanfe usa milésimos de polegada e o contrato do PDV usa milímetros.
    /// </summary>
    public static int MmParaMilesimosPolegada(decimal mm)
    {
        // Negative margins are clamped to 0, so the result is never negative.
        if (mm < 0)
            mm = 0;

        // For example, 5 mm becomes 5 / 25.4 × 1000 = 196.85, which rounds to 197.
        return (int)Math.Round(mm / 25.4m * 1000m, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Aplica a pasta e o nome de configuração do PDV e, se informada, a largura da bobina.
    /// </summary>
    public static void PreencherConfiguracao(UnidanfeConfiguration config, FiscalSettings settings)
    {
        config.PastaConfiguracao = ObterPastaConfiguracao();
        config.Configuracao = NomeConfiguracao;

        // A width of zero or less leaves the width that is already in the configuration.
        if (settings.LarguraBobinaNfce > 0)
            config.LarguraBobina = settings.LarguraBobinaNfce;
    }

    public static void AplicarMargens(FiscalSettings settings, bool contingencia = false)
    {
        lock (Sync)
        {
            // Resolving inside the lock makes sure only one thread runs the reflection scan.
            ResolverMetodosNativos();
            if (_dfeInit == null || _dfeSetParametro == null)
                return;

            try
            {
                // dfeInit runs before any parameter is set. A failure here jumps to the catch, and
                // no parameters are set.
                _dfeInit.Invoke(null, ["dfe"]);
                DefinirParametro("pastaconfiguracao", ObterPastaConfiguracao());
                DefinirParametro("configuracao", NomeConfiguracao);
                DefinirParametro("margem_esquerda", MmParaMilesimosPolegada(settings.MargemEsquerdaNfce).ToString());
                DefinirParametro("margem_direita", MmParaMilesimosPolegada(settings.MargemDireitaNfce).ToString());
                DefinirParametro("margem_superior", MmParaMilesimosPolegada(settings.MargemSuperiorNfce).ToString());
                DefinirParametro("margem_inferior", MmParaMilesimosPolegada(settings.MargemInferiorNfce).ToString());
                // Copies are clamped to 1 through 5, the same range NfeDanfe uses for NF-e.
                DefinirParametro("copias", Math.Clamp(settings.CopiasNfce, 1, 5).ToString());

                if (settings.LarguraBobinaNfce > 0)
                    DefinirParametro("largurabobina", settings.LarguraBobinaNfce.ToString());

                // The extra contingency copy flag is sent only in contingency, as "1" or "0".
                if (contingencia)
                    DefinirParametro("imprimir_via_adicional_contingencia",
                        settings.ImprimirViaEstabelecimentoContingencia ? "1" : "0");
            }
            catch
            {
                // Valores padrao do Unidanfe continuam sendo suficientes se persistencia nativa falhar.
            }
        }
    }

    /// <summary>
    /// Encerra a camada nativa do Unidanfe (dfeKill), ignorando falhas.
    /// </summary>
    public static void Finalizar()
    {
        try
        {
            // Does nothing when dfeKill was not found or the scan never ran. Exceptions from the
            // native call are swallowed.
            _dfeKill?.Invoke(null, null);
        }
        catch
        {
        }
    }

    private static void DefinirParametro(string nome, string valor)
    {
        // A null target is passed because the resolved methods are static.
        _dfeSetParametro?.Invoke(null, [nome, valor]);
    }

    private static void ResolverMetodosNativos()
    {
        if (_parametrosResolvidos)
            return;

        _parametrosResolvidos = true;

        // Scans every type, public or not. Names are compared case-insensitively and the signature
        // is checked by parameter count and string types. If several methods match, the last one
        // found wins.
        foreach (var tipo in typeof(UnidanfeServices).Assembly.GetTypes())
        {
            foreach (var metodo in tipo.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic))
            {
                if (metodo.GetParameters().Length == 0 && metodo.Name.Equals("dfeKill", StringComparison.OrdinalIgnoreCase))
                    _dfeKill = metodo;

                if (metodo.GetParameters().Length == 1 &&
                    metodo.GetParameters()[0].ParameterType == typeof(string) &&
                    metodo.Name.Equals("dfeInit", StringComparison.OrdinalIgnoreCase))
                {
                    _dfeInit = metodo;
                }

                if (metodo.GetParameters().Length == 2 &&
                    metodo.GetParameters()[0].ParameterType == typeof(string) &&
                    metodo.GetParameters()[1].ParameterType == typeof(string) &&
                    metodo.Name.Equals("dfeSetParametro", StringComparison.OrdinalIgnoreCase))
                {
                    _dfeSetParametro = metodo;
                }
            }
        }
    }
}
