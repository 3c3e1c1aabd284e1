/*
 * Checks the update server for a newer version and, when one exists, downloads the zip package
 * into a new temporary staging folder and extracts it there. It then starts the PDV.exe from that
 * folder in applier mode, passing this process id, the staging folder and the installation folder.
 * VerificarAsync drives the whole flow and reports progress on a 0-100 scale: the download fills
 * 0-70, extraction 72-90, and 95-100 covers the handoff. It returns true only after the applier
 * has been started. Every failure is logged, reported through the callback and returns false.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Threading;

namespace PDV.Desktop;

/// <summary>
/// Verifica e aplica atualizações automáticas do PDV a partir do servidor
/// de atualizações (versao.txt + pdv-X.Y.Z.zip).
/// Estratégia: baixa e extrai em uma pasta temporária (staging) e dispara um
/// segundo processo (modo --aplicar-update do mesmo executável) que aguarda o
/// app fechar, copia arquivo a arquivo preservando configurações e banco, e
/// reinicia o PDV — contornando arquivos bloqueados (PDV.exe/dlls).
/// </summary>
public static class AtualizacaoAutomatica
{
    /// <summary>
    /// Base address for both versao.txt and the pdv-&lt;version&gt;.zip packages.
    /// </summary>
    public const string UrlBase = "https://lanvaro.com.br/upweb/pdv";

    // Tempo máximo aceito em silêncio do download. Sem ele, um servidor que pare de
    // responder no meio da transferência prendia a tela "Procurando atualizações"
    // para sempre e o PDV nunca abria — pior que apenas adiar a atualização.
    private static readonly TimeSpan TempoMaximoSemDados = TimeSpan.FromSeconds(60);

    /// <summary>
    /// The callback receives a message and a percentage. A null message means only the percentage
    /// changed.
    /// </summary>
    public static async Task<bool> VerificarAsync(Action<string, int>? progresso = null)
    {
        try
        {
            progresso?.Invoke("Verificando atualizações...", 0);

            var versaoRemota = await ObterVersaoRemotaAsync();
            // Null or blank covers both a failed HTTP status and an empty version file.
            if (string.IsNullOrWhiteSpace(versaoRemota))
            {
                progresso?.Invoke("PDV não conseguiu consultar o servidor de atualizações.", 0);
                return false;
            }

            var versaoLocal = VersaoApp.Obter();
            if (!VersaoApp.ArquivoVersaoExiste())
            {
                // Sem versao.txt a comparação vira 0.0.0.0 < versão remota e o PDV
                // baixaria e reaplicaria a atualização a cada abertura.
                Logger.Warning("versao.txt ausente na pasta do PDV — atualização automática ignorada (sem este arquivo o sistema entraria em loop de download). Reinstale o pacote ou crie versao.txt com a versão instalada.", "AtualizacaoAutomatica");
                progresso?.Invoke("Arquivo versao.txt ausente. Atualização automática ignorada — consulte o suporte.", 0);
                return false;
            }

            // An unparseable local or remote version also counts as no update.
            if (!TemVersaoNova(versaoLocal, versaoRemota))
            {
                progresso?.Invoke("PDV já está na versão mais recente.", 100);
                return false;
            }

            progresso?.Invoke("Baixando a nova versão " + versaoRemota + "...", 0);

            // The folder is named by the current time to the second, so each run gets its own
            // folder. It is handed to the applier, which empties it after copying.
            var staging = Path.Combine(Path.GetTempPath(), $"PDVAtualizacao-{DateTime.Now:yyyyMMddHHmmss}");
            Directory.CreateDirectory(staging);
            var destinoZip = Path.Combine(staging, "pdv.zip");

            // ResponseHeadersRead returns once the headers arrive, so the body is read as a stream
            // and progress can be reported while it downloads.
            using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) })
            using (var resposta = await http.GetAsync($"{UrlBase}/pdv-{versaoRemota}.zip", HttpCompletionOption.ResponseHeadersRead))
            {
                resposta.EnsureSuccessStatusCode();

                // Zero when the server sends no Content-Length, which turns off download progress
                // below.
                var total = resposta.Content.Headers.ContentLength ?? 0;

                await using (var origem = await resposta.Content.ReadAsStreamAsync())
                await using (var arquivoZip = File.Create(destinoZip))
                {
                    // Reseta a cada chunk: vale enquanto o servidor mandar dados, não pelo arquivo inteiro.
                    using var inatividade = new CancellationTokenSource();
                    var buffer = new byte[81920];
                    long lidos = 0;
                    int n;
                    while (true)
                    {
                        // Restarts the 60 s timer before every read, so the timer measures only
                        // the gap between chunks. A stall raises OperationCanceledException, which
                        // the catch below handles.
                        inatividade.CancelAfter(TempoMaximoSemDados);
                        n = await origem.ReadAsync(buffer.AsMemory(), inatividade.Token);
                        if (n == 0)
                        {
                            break;
                        }

                        await arquivoZip.WriteAsync(buffer.AsMemory(0, n));

                        lidos += n;
                        if (total > 0)
                        {
                            // Maps bytes to 0-70 and caps the value at 70. With 30 MB read of 60
                            // MB, the result is 30 * 70 / 60 = 35.
                            progresso?.Invoke(null!, (int)Math.Min(70, lidos * 70 / total));
                        }
                    }
                }
            }

            progresso?.Invoke("Extraindo arquivos...", 72);
            ExtrairZip(destinoZip, staging, progresso);

            // Only the zip is deleted. The extracted files stay in place for the applier.
            File.Delete(destinoZip);

            progresso?.Invoke("Aplicando atualização...", 95);

            var destino = AppDomain.CurrentDomain.BaseDirectory;
            var meuPid = Process.GetCurrentProcess().Id;
            // The package's own executable runs as the applier, so it does not hold the installed
            // PDV.exe open.
            var aplicador = Path.Combine(staging, "PDV.exe");

            var startInfo = new ProcessStartInfo
            {
                FileName = aplicador,
                Arguments = $"--aplicar-update --pid={meuPid} --origem=\"{staging}\" --destino=\"{destino}\"",
                UseShellExecute = false,
                WorkingDirectory = staging
            };

            Process.Start(startInfo);

            Logger.Info($"Atualização para {versaoRemota} iniciada (staging: {staging}). O aplicativo será reiniciado.", "AtualizacaoAutomatica");

            progresso?.Invoke("Reiniciando...", 100);
            return true;
        }
        catch (OperationCanceledException ex)
        {
            Logger.Error("Download da atualização interrompido (servidor sem resposta)", ex, "AtualizacaoAutomatica");
            progresso?.Invoke("Falha na atualização: o servidor parou de responder. O PDV será aberto normalmente.", 0);
            return false;
        }
        catch (Exception ex)
        {
            Logger.Error("Falha na atualização automática", ex, "AtualizacaoAutomatica");
            progresso?.Invoke("Falha na atualização: " + ex.Message, 0);
            return false;
        }
    }

    /// <summary>
    /// Writes each entry under destino, creating folders for directory entries (whose Name is
    /// empty) and for the parents of files. Progress moves from 72 to 90, counting file entries
    /// against all entries: with 10 entries, the 5th file gives 72 + 18 * 5 / 10 = 81.
    /// </summary>
    private static void ExtrairZip(string zip, string destino, Action<string, int>? progresso)
    {
        using var archive = ZipFile.Open(zip, ZipArchiveMode.Read);
        var total = archive.Entries.Count;

        if (total == 0)
        {
            ZipFile.ExtractToDirectory(zip, destino);
            return;
        }

        var atual = 0;

        foreach (var entry in archive.Entries)
        {
            var caminhoDestino = Path.Combine(destino, entry.FullName.Replace('/', Path.DirectorySeparatorChar));

            if (string.IsNullOrEmpty(entry.Name))
            {
                Directory.CreateDirectory(caminhoDestino);
            }
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(caminhoDestino)!);
                using var origem = entry.Open();
                using var destinoArquivo = File.Create(caminhoDestino);
                origem.CopyTo(destinoArquivo);

                progresso?.Invoke(null!, 72 + (int)(18 * (++atual / (double)total)));
            }
        }
    }


    /// <summary>
    /// Uses a short 8 s timeout for the small version file. A non-success status returns null,
    /// while network errors propagate to VerificarAsync.
    /// </summary>
    private static async Task<string?> ObterVersaoRemotaAsync()
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
        using var resposta = await http.GetAsync($"{UrlBase}/versao.txt");
        if (!resposta.IsSuccessStatusCode)
        {
            return null;
        }

        var conteudo = await resposta.Content.ReadAsStringAsync();
        // Removes surrounding whitespace and then a byte-order mark character at either end before
        // the text is parsed as a version.
        return conteudo.Trim().Trim('\uFEFF');
    }

    private static bool TemVersaoNova(string local, string remota)
    {
        if (!Version.TryParse(local, out var vLocal) || !Version.TryParse(remota, out var vRemota))
        {
            return false;
        }

        // normaliza componentes ausentes como 0 antes de comparar
        return Normalizar(vRemota) > Normalizar(vLocal);
    }

    /// <summary>
    /// Version reports a missing Build or Revision as -1, which sorts below 0. Without this step,
    /// remote 1.2.0 would compare greater than local 1.2 and trigger a download of the same
    /// version.
    /// </summary>
    private static Version Normalizar(Version v)
    {
        return new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
    }
}
