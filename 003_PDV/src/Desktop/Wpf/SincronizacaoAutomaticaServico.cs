/*
 * Runs a back-office sync on demand and on a timer through Sincronizacao.SincronizarTudoAsync,
 * using the dependencies stored by Configurar; until Configurar is called, every sync returns
 * without doing anything. A DispatcherTimer fires every IntervaloMinutos, and
 * GarantirSyncInicialAsync adds one start-up run per process. Every path goes through
 * SincronizarAsync, which lets only one run proceed at a time. Each finished run, whether it
 * succeeded or failed, updates UltimaConclusao and UltimaComErro and then raises Alterada so
 * listeners can re-read TextoRodape.
 */
using System.Globalization;
using System.Windows.Threading;
using PDV.Core;
using PDV.Core.Application.Services.Interfaces;
using PDV.Core.Infrastructure.Data;

namespace PDV.Desktop.Wpf;

public static class SincronizacaoAutomaticaServico
{
    public const int IntervaloMinutos = 5;

    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    private static ApiClient? _api;
    private static DatabaseHelper? _db;
    private static ICaixaService? _caixa;
    private static DispatcherTimer? _timer;
    /// <summary>
    /// Holds 0 when idle and 1 while a sync runs; it is an int so Interlocked can flip it
    /// atomically.
    /// </summary>
    private static int _executando;
    private static bool _syncInicialFeita;

    public static DateTime? UltimaConclusao { get; private set; }
    public static bool UltimaComErro { get; private set; }

    /// <summary>Texto do badge do rodapé.</summary>
    public static string TextoRodape
    {
        get
        {
            if (UltimaConclusao == null)
                return "Última sincronização: —";

            var quando = UltimaConclusao.Value.ToString("dd/MM/yyyy HH:mm:ss", PtBr);
            if (!UltimaComErro)
                return $"Última sincronização: {quando}";

            return $"Última sincronização: {quando} (com avisos)";
        }
    }

    public static event Action? Alterada;

    public static void Configurar(ApiClient api, DatabaseHelper db, ICaixaService caixa)
    {
        _api = api;
        _db = db;
        _caixa = caixa;
    }

    public static void Iniciar(Dispatcher dispatcher)
    {
        // Repeated calls keep the single existing timer; the first tick arrives one full interval
        // after Start, not immediately.
        if (_timer != null)
            return;

        _timer = new DispatcherTimer(DispatcherPriority.Background, dispatcher)
        {
            Interval = TimeSpan.FromMinutes(IntervaloMinutos)
        };
        _timer.Tick += (_, _) => _ = SincronizarAsync(null, silencioso: true);
        _timer.Start();
    }

    /// <summary>Uma vez por sessão (além do gatilho de 5 em 5 min).</summary>
    public static async Task GarantirSyncInicialAsync(Action<string>? status = null)
    {
        if (_syncInicialFeita)
            return;

        // The flag is set before awaiting, so a second call during the first run returns at once,
        // and a failed first run is not retried here.
        _syncInicialFeita = true;
        await SincronizarAsync(status, silencioso: true).ConfigureAwait(true);
    }

    public static async Task SincronizarAsync(Action<string>? status = null, bool silencioso = false)
    {
        if (_api == null || _db == null)
            return;

        // An overlapping call, such as a timer tick during a manual sync, is dropped rather than
        // queued and returns without raising Alterada.
        if (Interlocked.CompareExchange(ref _executando, 1, 0) != 0)
            return;

        try
        {
            if (!silencioso)
                status?.Invoke("Sincronizando com a retaguarda...");

            await Sincronizacao.SincronizarTudoAsync(_api, _db, status, _caixa).ConfigureAwait(true);
            UltimaConclusao = DateTime.Now;
            UltimaComErro = false;

            if (!silencioso)
                status?.Invoke("✓ Sincronização concluída");
        }
        catch (Exception ex)
        {
            // A failed run still records its time, so the footer shows that time with "(com
            // avisos)" instead of the previous success.
            UltimaConclusao = DateTime.Now;
            UltimaComErro = true;

            if (!silencioso)
                status?.Invoke($"Erro: {ex.Message}");
            else
                Logger.Warning($"Sync automática: {ex.Message}", "SincronizacaoAutomatica");
        }
        finally
        {
            // The guard is cleared before notifying, so an Alterada handler may start a new sync.
            Interlocked.Exchange(ref _executando, 0);
            Alterada?.Invoke();
        }
    }
}
