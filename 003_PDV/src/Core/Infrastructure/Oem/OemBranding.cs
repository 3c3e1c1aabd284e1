/*
 * Reads key=value pairs from the [OEM] section of Oem.ini in the application data directory once,
 * caches them in a case-insensitive dictionary, and exposes them as branding properties with
 * built-in defaults. Every property goes through Get, which triggers the lazy load on first use.
 * InvalidateCache clears the cache so the next Get rereads the file. A missing file, an unreadable
 * file or a blank value falls back to the default passed to Get.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using PDV.Core.Shared.Constants;

namespace PDV.Core.Infrastructure.Oem;

/// <summary>
/// Personalização para OEM: arquivo Oem.ini no diretório de dados da aplicação.
/// Sem arquivo ou chave vazia: valores padrão (comportamento atual do produto "PDV").
/// </summary>
public static class OemBranding
{
    /// <summary>
    /// Sync serializes loading and invalidation, so only one thread parses the file at a time.
    /// </summary>
    private static readonly object Sync = new();
    private static Dictionary<string, string>? _values;
    private static bool _loaded;

    /// <summary>
    /// The path is rebuilt from the data directory on each access rather than stored.
    /// </summary>
    public static string IniPath => Path.Combine(ApplicationConstants.GetDataDirectory(), "Oem.ini");

    /// <summary>Recarrega Oem.ini no próximo acesso (útil em testes ou se o ficheiro foi alterado à parte).</summary>
    public static void InvalidateCache()
    {
        lock (Sync)
        {
            _values = null;
            _loaded = false;
        }
    }

    private static void EnsureLoaded()
    {
        lock (Sync)
        {
            if (_loaded)
                return;
            // _loaded is set before the file is read, so a missing or failing file is not retried
            // on later calls. Only InvalidateCache allows another attempt.
            _loaded = true;
            _values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Any I/O or decoding error ends parsing, and entries read before the error stay in
            // the dictionary.
            try
            {
                if (!File.Exists(IniPath))
                    return;
                var lines = File.ReadAllLines(IniPath, Encoding.UTF8);
                string? section = null;
                foreach (var raw in lines)
                {
                    var line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith(';') || line.StartsWith('#'))
                        continue;
                    if (line.StartsWith('[') && line.EndsWith(']'))
                    {
                        // For example, "[ oem ]" yields "oem", which matches OEM below because the
                        // comparison ignores case.
                        section = line[1..^1].Trim();
                        continue;
                    }
                    // Keys that appear before any header (section is null) or under other sections
                    // are ignored.
                    if (!string.Equals(section, "OEM", StringComparison.OrdinalIgnoreCase))
                        continue;
                    int eq = line.IndexOf('=');
                    // eq <= 0 skips lines with no '=' and lines that start with '=', which would
                    // give an empty key.
                    if (eq <= 0)
                        continue;
                    var k = line[..eq].Trim();
                    var v = line[(eq + 1)..].Trim();
                    // A repeated key keeps its last value. Only the first '=' splits the line, so
                    // "Cor = azul = claro" gives the key "Cor" and the value "azul = claro".
                    if (k.Length > 0)
                        _values[k] = v;
                }
            }
            catch
            {
                /* usa vazio */
            }
        }
    }

    public static string Get(string key, string defaultValue)
    {
        EnsureLoaded();
        // Values that are empty or whitespace count as absent, so "NomeMarca =" returns the
        // default "PDV".
        if (_values != null && _values.TryGetValue(key, out var v) && !string.IsNullOrWhiteSpace(v))
            return v.Trim();
        return defaultValue;
    }

    public static string NomeMarca => Get("NomeMarca", "PDV");

    /// <summary>Página de login antes do utilizador entrar.</summary>
    public static string TituloLogin => Get("TituloLogin", "PDV - Acesso ao Sistema");

    public static string SloganLogin => Get("SloganLogin", "PDV - Ponto de Venda");

    public static string TituloPdv => Get("TituloPdv", "PDV - Sistema de Ponto de Venda");

    public static string TituloCentralAdm => Get("TituloCentralAdm", "PDV - Central Administrativa");

    /// <summary>Ex.: Sistemas ou Seus sistemas.</summary>
    public static string SubtituloCentralAdm => Get("SubtituloCentralAdm", "Sistemas");

    public static string RodapeCupom => Get("RodapeCupom", "PDV");

    public static string RodapeImpressaoCaixa => Get("RodapeImpressaoCaixa", "PDV");

    public static string NomeStandbyPadrao => Get("NomeStandbyPadrao", "PDV");

    public static string TextoStatusBarStandby => Get("TextoStatusBarStandby", "PDV");

    /// <summary>
    /// URL base (sem barra final) para imagens do standby.
    /// </summary>
    public static string BaseUrlImagensApp =>
        Get("BaseUrlImagensApp", "").TrimEnd('/');

    public static string EmailDebug => Get("EmailDebug", "usuario.teste@example.com");

    public static string SenhaDebug => Get("SenhaDebug", "<SENHA_DEBUG>");

    public static string Link1 => Get("Link1", "");
    public static string Link2 => Get("Link2", "");
    public static string Link3 => Get("Link3", "");
    public static string Link4 => Get("Link4", "");

    /// <summary>
    /// Opcional: <code>PosLoginAposAutenticacao</code> no Oem.ini (padrão <code>CentralAdm</code>).
    /// <code>Pdv</code>, <code>1</code>, <code>Sim</code> ou <code>True</code> forçam o PDV após o login.
    /// </summary>
    public static bool AbrirPdvDiretoAposLogin
    {
        get
        {
            // The comparisons ignore case, so "sim" or "TRUE" returns true. Any other value,
            // including "0" or the default "CentralAdm", returns false.
            var raw = Get("PosLoginAposAutenticacao", "CentralAdm").Trim();
            if (raw.Equals("Pdv", StringComparison.OrdinalIgnoreCase))
                return true;
            if (raw.Equals("1", StringComparison.OrdinalIgnoreCase))
                return true;
            if (raw.Equals("Sim", StringComparison.OrdinalIgnoreCase))
                return true;
            if (raw.Equals("True", StringComparison.OrdinalIgnoreCase))
                return true;
            return false;
        }
    }
}
