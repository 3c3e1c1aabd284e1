/*
 * Copies legacy data from the executable folder into the data directory on startup, skipping
 * everything already present. Nothing is deleted from the old location.
 */
using System;
using System.IO;
using PDV.Core.Shared.Constants;

namespace PDV.Core.Infrastructure.Configuration;

/// <summary>
/// Move dados legados (Database, Logs, NFCe, appsettings) para pasta de dados editável.
/// </summary>
public static class DadosMigration
{
    public static void MigrarSeNecessario()
    {
        try
        {
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            var dataDir = ApplicationConstants.GetDataDirectory();
            // When both paths resolve to the same folder there is nothing to move; the comparison
            // ignores case and trailing separators.
            if (string.Equals(Path.GetFullPath(baseDir).TrimEnd('\\', '/'),
                    Path.GetFullPath(dataDir).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
                return;

            Directory.CreateDirectory(dataDir);

            // Each listed file is copied only if it exists at the source and not yet at the
            // destination, so existing data is never overwritten.
            foreach (var file in new[] { "appsettings.json", "oem.bin", "Oem.ini", "Balanca.ini", "plano_ativo.json", "TEFCONFIG.ini" })
            {
                var src = Path.Combine(baseDir, file);
                var dst = Path.Combine(dataDir, file);
                if (File.Exists(src) && !File.Exists(dst))
                    File.Copy(src, dst);
            }

            // A folder is copied only when the destination folder does not exist at all; an
            // existing destination folder is left as it is.
            foreach (var dir in new[] { "Database", "Logs", "NFCe", "BKP", "Cache" })
            {
                var src = Path.Combine(baseDir, dir);
                var dst = Path.Combine(dataDir, dir);
                if (Directory.Exists(src) && !Directory.Exists(dst))
                    CopiarDiretorio(src, dst);
            }

            // Logos na raiz antiga
            foreach (var logo in Directory.GetFiles(baseDir, "logo.*"))
            {
                // Logo files matching "logo.*" in the old folder are copied by name, skipping any
                // that already exist.
                var dst = Path.Combine(dataDir, Path.GetFileName(logo));
                if (!File.Exists(dst))
                    File.Copy(logo, dst);
            }
        }
        catch (Exception ex)
        {
            // An exception stops the remaining copies but keeps everything copied so far, and
            // startup continues.
            Logger.Warning($"Falha ao migrar dados legados: {ex.Message}", nameof(DadosMigration));
        }
    }

    /// <summary>
    /// Recreates the folder tree first, then copies files that are not yet present. Destination
    /// paths are built by replacing the source path text with the destination path text.
    /// </summary>
    private static void CopiarDiretorio(string origem, string destino)
    {
        Directory.CreateDirectory(destino);
        foreach (var dir in Directory.GetDirectories(origem, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(dir.Replace(origem, destino));
        foreach (var file in Directory.GetFiles(origem, "*", SearchOption.AllDirectories))
        {
            var dest = file.Replace(origem, destino);
            if (!File.Exists(dest))
                File.Copy(file, dest);
        }
    }
}
