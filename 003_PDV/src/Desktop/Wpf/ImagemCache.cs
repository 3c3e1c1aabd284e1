using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PDV.Core.Shared.Constants;

namespace PDV.Desktop.Wpf;

/// <summary>
/// Cache compartilhado de imagens. Baixa a imagem indicada por uma URL uma única vez,
/// salva em disco e expõe um <see cref="ImageSource"/> congelado e já decodificado em
/// tamanho pequeno para uso como miniatura.
/// </summary>
public static class ImagemCache
{
    /// <summary>
    /// One client is shared by all downloads; the 8 second timeout limits how long a parallel
    /// pre-download worker stays blocked.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(8) };
    /// <summary>
    /// Records the UTC time of each URL's last failed download, used to skip retries for
    /// EsperaAposFalha.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DateTime> Falhas = new();
    private static readonly TimeSpan EsperaAposFalha = TimeSpan.FromMinutes(10);

    /// <summary>Pasta em disco onde as imagens são guardadas.</summary>
    public static string PastaCache => Path.Combine(ApplicationConstants.GetDataDirectory(), "Cache", "Imagens");

    /// <summary>
    /// Pré-baixa as imagens em paralelo e as deixa no disco. URLs em branco são ignorados
    /// e imagens já presentes no cache não são baixadas de novo.
    /// </summary>
    public static void PreBaixar(System.Collections.Generic.IEnumerable<string> urls)
    {
        // Resolver already catches its own errors; this catch covers anything still left so one
        // URL cannot abort the whole batch.
        System.Threading.Tasks.Parallel.ForEach(urls, url =>
        {
            try { Resolver(url); }
            catch { /* pré-carga é best-effort; o item individual trata o próprio erro */ }
        });
    }

    /// <summary>
    /// Garante que a imagem indicada por <paramref name="url"/> esteja em disco e devolve
    /// o caminho. Devolve <c>null</c> se o download falhar (com back-off para não
    /// bombardear o servidor por uma imagem indisponível).
    /// </summary>
    public static string? Resolver(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return null;
        }

        try
        {
            var caminho = CaminhoNoCache(url);
            // A zero-length file counts as missing and is downloaded again.
            if (File.Exists(caminho) && new FileInfo(caminho).Length > 0)
            {
                return caminho;
            }

            if (Falhas.TryGetValue(url, out var ultimaTentativa) &&
                DateTime.UtcNow - ultimaTentativa < EsperaAposFalha)
            {
                return null;
            }

            Directory.CreateDirectory(PastaCache);
            // Synchronous wait; callers run it off the UI thread (Parallel.ForEach or Task.Run).
            var bytes = Http.GetByteArrayAsync(url).GetAwaiter().GetResult();
            File.WriteAllBytes(caminho, bytes);
            Falhas.TryRemove(url, out _);
            return caminho;
        }
        catch
        {
            // A failure also covers disk errors, so a bad path is not retried for 10 minutes
            // either.
            Falhas[url] = DateTime.UtcNow;
            return null;
        }
    }

    private static readonly ConcurrentDictionary<string, Task<ImageSource?>> Miniaturas = new();

    /// <summary>
    /// Devolve o bitmap da url a partir da cópia em cache, decodificado para a largura
    /// indicada. O bitmap é congelado: pode ser exibido por vários controles, inclusive
    /// em threads diferentes. Compartilha uma única carga por URL.
    /// </summary>
    public static Task<ImageSource?> MiniaturaAsync(string url, int larguraPx = 240)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return Task.FromResult<ImageSource?>(null);
        }

        var chave = url.Trim();
        // The trimmed URL is the key, so the same image is loaded only once even when many
        // controls request it at the same time.
        var tarefa = Miniaturas.GetOrAdd(chave, u =>
            Task.Run(() => CarregarBitmap(Resolver(u!), larguraPx)));

        // Falhou (rede / disco): libera a tarefa para a próxima tentativa refazer o download.
        _ = tarefa.ContinueWith(
            t =>
            {
                if (t.Result is null)
                {
                    // Removes the entry only if it still maps to this very task, so a newer
                    // attempt added in the meantime is kept.
                    Miniaturas.TryRemove(new KeyValuePair<string, Task<ImageSource?>>(chave, tarefa));
                }
            },
            TaskScheduler.Default);

        return tarefa;
    }

    private static ImageSource? CarregarBitmap(string? caminho, int larguraPx)
    {
        if (string.IsNullOrWhiteSpace(caminho))
        {
            return null;
        }

        try
        {
            var bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.UriSource = new Uri(caminho, UriKind.Absolute);
            // OnLoad reads the whole file at once and releases it, so the cached file is not kept
            // locked.
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.DecodePixelWidth = larguraPx;
            bmp.EndInit();
            // Freezing lets the bitmap built on a worker thread be used by UI controls.
            bmp.Freeze();
            return bmp;
        }
        catch
        {
            return null;
        }
    }

    private static string CaminhoNoCache(string url)
    {
        string nome;
        try
        {
            // Names the file after a hash of the full URL plus the last path segment, so two URLs
            // with the same file name get separate cached images.
            nome = Path.GetFileName(new Uri(url).AbsolutePath);
            if (nome.Length > 0)
            {
                nome = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(url)), 0, 8) + "_" + nome;
            }
        }
        catch
        {
            nome = string.Empty;
        }

        if (string.IsNullOrWhiteSpace(nome))
        {
            // Fallback name from the string hash; in .NET that hash is randomized per process, so
            // the same URL maps to a different file after a restart.
            nome = "img_" + Math.Abs(url.GetHashCode()) + ".jpg";
        }

        return Path.Combine(PastaCache, nome);
    }
}
