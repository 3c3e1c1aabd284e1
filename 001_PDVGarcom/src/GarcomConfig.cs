/*
 * Builds the service settings from config.json beside the executable, then lets command-line flags
 * override them. If the file is missing, Carregar writes one with the built-in defaults. Last of
 * all, Carregar stores the trimmed API key in the static ApiKeyAtual and turns GarcomAuth's header
 * check on or off. GarcomAuth.ValidarApiKey compares against that stored key. LerImpressoraConta
 * rereads the file on every call and does not use the loaded instance.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PDV.Garcom;

public class GarcomConfig
{
    /// <summary>Impressora da CONTA lida do config.json.</summary>
    public static string LerImpressoraConta(string padrao)
    {
        // The fallback is returned only when the file is missing or cannot be read; if the file
        // parses but has no string "ImpressoraConta", the result is an empty string instead.
        try
        {
            var cfg = Path.Combine(AppContext.BaseDirectory, "config.json");
            if (!File.Exists(cfg)) return padrao;
            using var doc = JsonDocument.Parse(File.ReadAllText(cfg));
            return doc.RootElement.TryGetProperty("ImpressoraConta", out var p)
                   && p.ValueKind == JsonValueKind.String ? p.GetString() ?? "" : "";
        }
        catch { return padrao; }
    }

    public int Port { get; set; } = 8080;
    public string DatabasePath { get; set; } = @"..\Database\Banco.sqlite";

    /// <summary>Header obrigatório X-API-KEY. Vazio = desligado.</summary>
    public string ApiKey { get; set; } = "";

    /// <summary>Impressora padrão da conta no app do garçom.</summary>
    public string ImpressoraConta { get; set; } = "";

    internal static string ApiKeyAtual { get; set; } = "";

    public string ResolverCaminhoBanco()
    {
        // Relative paths are resolved against the executable's folder, not the working directory,
        // so the default path goes up one level from that folder and into Database.
        if (!Path.IsPathRooted(DatabasePath))
            return Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, DatabasePath));
        return DatabasePath;
    }

    public static GarcomConfig Carregar(string[] args)
    {
        var cfg = new GarcomConfig();
        var configPath = Path.Combine(AppContext.BaseDirectory, "config.json");

        if (File.Exists(configPath))
        {
            // If reading or parsing fails, the error is logged, any values already applied are
            // kept, and command-line flags are still processed.
            try
            {
                var json = File.ReadAllText(configPath);
                using var doc = JsonDocument.Parse(json);
                // A number that does not fit in an int is skipped, so the port keeps its default
                // and later keys in the file are still read.
                if (doc.RootElement.TryGetProperty("Port", out var port) && port.ValueKind == JsonValueKind.Number && port.TryGetInt32(out var porta))
                    cfg.Port = porta;
                if (doc.RootElement.TryGetProperty("DatabasePath", out var path) && path.ValueKind == JsonValueKind.String)
                    cfg.DatabasePath = path.GetString() ?? cfg.DatabasePath;
                if (doc.RootElement.TryGetProperty("ApiKey", out var key) && key.ValueKind == JsonValueKind.String)
                    cfg.ApiKey = key.GetString() ?? "";
                if (doc.RootElement.TryGetProperty("ImpressoraConta", out var imp) && imp.ValueKind == JsonValueKind.String)
                    cfg.ImpressoraConta = imp.GetString() ?? "";
            }
            catch (Exception ex) { GarcomLog.Info("Erro ao ler config.json em " + configPath + ": " + ex.Message); }
        }
        else
        {
            // The file is written before the arguments are read, so it holds only the built-in
            // defaults.
            var padrao = new GarcomConfig { Port = cfg.Port, DatabasePath = cfg.DatabasePath, ApiKey = cfg.ApiKey, ImpressoraConta = cfg.ImpressoraConta };
            File.WriteAllText(configPath, JsonSerializer.Serialize(padrao, new JsonSerializerOptions { WriteIndented = true }));
            GarcomLog.Info("config.json criado em " + configPath);
        }

        for (int i = 0; i < args.Length; i++)
        {
            // A flag with no value after it is ignored; a --port value that is not a number is
            // still consumed, so the port is left unchanged.
            if (args[i] == "--port" && i + 1 < args.Length) { if (int.TryParse(args[++i], out var p)) cfg.Port = p; }
            else if (args[i] == "--db" && i + 1 < args.Length) cfg.DatabasePath = args[++i];
            else if (args[i] == "--api-key" && i + 1 < args.Length) cfg.ApiKey = args[++i];
        }

        // Whitespace-only keys count as absent, so the check stays off. The key is trimmed, like
        // the header it is compared with.
        ApiKeyAtual = (cfg.ApiKey ?? "").Trim();
        // Until Carregar runs, the check stays off and ValidarApiKey accepts any header.
        GarcomAuth.ApiKeyObrigatoria = !string.IsNullOrWhiteSpace(ApiKeyAtual);
        return cfg;
    }
}
