/*
 * Backs the NFC-e history screen. Carregar reads the history records from the database and keeps
 * those whose emission date falls in the chosen day range, newest first, each wrapped as a
 * HistoricoItem. It also computes the counters and currency totals. Aplicar then narrows that
 * cached list by the quick status filter and by a search that ignores case and accents, filling
 * the bound Registros collection. A date change reloads, a quick-filter change reapplies at once,
 * and typing restarts a 200 ms timer. Transmission and reprint run the fiscal calls on a worker
 * thread and report outcomes through Mensagem.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Threading;
using PDV.Core.Domain.Entities;
using PDV.Core.Infrastructure.Data;
using PDV.Core.Infrastructure.External.Fiscal;
using PDV.Core.Shared.Constants;

namespace PDV.Desktop.Wpf
{
    /// <summary>ViewModel da tela Histórico NFC-e.</summary>
    public partial class HistoricoNfceViewModel : ObservableObject
    {
        /// <summary>
        /// Carries a title, a message text and a flag that is true for errors. Load errors,
        /// transmission summaries and reprint results reach the user only through this event, so
        /// nothing is shown if no handler is attached.
        /// </summary>
        public event Action<string, string, bool>? Mensagem;

        private readonly DatabaseHelper _db;
        private readonly FiscalManager _fiscal;
        /// <summary>
        /// Debounce timer for Busca. Each change stops and restarts it, and its Tick stops it
        /// before calling Aplicar, so it fires once after a pause rather than once per keystroke.
        /// </summary>
        private readonly DispatcherTimer _atrasoBusca;
        private int _pendentesContingencia;
        /// <summary>
        /// Cache of the period's notes built by Carregar. Aplicar only filters this list and never
        /// queries the database, so this list changes only when Carregar runs again.
        /// </summary>
        private List<HistoricoItem> _todas = new();
        private DateTime? _dataInicio = DateTime.Today;
        private DateTime? _dataFim = DateTime.Today;
        private string _busca = string.Empty;
        /// <summary>
        /// Keys stored in _filtroRapido. The four Filtro* booleans and the switch in Aplicar
        /// compare against these values.
        /// </summary>
        private const string FiltroTodasChave = "Todas";
        private const string FiltroAutorizadasChave = "Autorizadas";
        private const string FiltroContingenciaChave = "Contingencia";
        private const string FiltroRejeitadasChave = "Rejeitadas";
        private string _filtroRapido = FiltroTodasChave;
        private string _status = string.Empty;

        /// <summary>
        /// The collection the view binds to. Aplicar clears and refills this same instance rather
        /// than replacing it.
        /// </summary>
        public ObservableCollection<HistoricoItem> Registros { get; } = new();

        public HistoricoNfceViewModel(DatabaseHelper dbHelper, FiscalManager fiscalManager, string? modo = null)
        {
            _db = dbHelper;
            _fiscal = fiscalManager;
            _atrasoBusca = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
            _atrasoBusca.Tick += (_, _) =>
            {
                _atrasoBusca.Stop();
                Aplicar();
            };
            // A caller-supplied mode preselects a quick filter before the first load. Any other
            // value, including null, leaves Todas selected.
            if (modo == "CONTINGENCIA") _filtroRapido = FiltroContingenciaChave;
            else if (modo == "PENDENTES_REJEITADOS") _filtroRapido = FiltroRejeitadasChave;
            // Loading here fills the list before the view binds, using today as both ends of the
            // range.
            Carregar();
        }

        public DateTime? DataInicio
        {
            get => _dataInicio;
            set
            {
                // Reloads only when the value actually changed, because SetProperty returns false
                // for an equal value.
                if (SetProperty(ref _dataInicio, value))
                    Carregar();
            }
        }

        public DateTime? DataFim
        {
            get => _dataFim;
            set
            {
                if (SetProperty(ref _dataFim, value))
                    Carregar();
            }
        }

        public string Busca
        {
            get => _busca;
            set
            {
                // A null from the binding is stored as empty, so TemBusca and the Trim calls never
                // see null.
                var novo = value ?? string.Empty;
                if (!SetProperty(ref _busca, novo))
                    return;
                OnPropertyChanged(nameof(TemBusca));
                // Stop followed by Start restarts the 200 ms interval. Typing "abc" quickly
                // therefore triggers a single Aplicar, 200 ms after the last key.
                _atrasoBusca.Stop();
                _atrasoBusca.Start();
            }
        }

        /// <summary>
        /// True for any non-empty text, even whitespace only. FiltroAtivo and Aplicar, by contrast,
        /// trim the text first.
        /// </summary>
        public bool TemBusca => _busca.Length > 0;

        public string ValorTodas { get; private set; } = string.Empty;
        public string ValorAutorizadas { get; private set; } = string.Empty;
        /// <summary>
        /// The pt-BR culture is used for the currency totals and for the accent-insensitive search
        /// comparison.
        /// </summary>
        private static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");

        public bool FiltroTodas
        {
            get => _filtroRapido == FiltroTodasChave;
            // A false value is ignored, so clearing one option never changes the filter; only
            // setting an option to true selects it.
            set { if (value) DefinirFiltroRapido(FiltroTodasChave); }
        }

        public bool FiltroAutorizadas
        {
            get => _filtroRapido == FiltroAutorizadasChave;
            set { if (value) DefinirFiltroRapido(FiltroAutorizadasChave); }
        }

        public bool FiltroContingencia
        {
            get => _filtroRapido == FiltroContingenciaChave;
            set { if (value) DefinirFiltroRapido(FiltroContingenciaChave); }
        }

        public bool FiltroRejeitadas
        {
            get => _filtroRapido == FiltroRejeitadasChave;
            set { if (value) DefinirFiltroRapido(FiltroRejeitadasChave); }
        }

        /// <summary>
        /// Carregar sets these counts over the whole period, regardless of the quick filter or
        /// search. Their setters raise no notification, so Carregar raises it explicitly.
        /// </summary>
        public int TotalTodas { get; private set; }
        public int TotalAutorizadas { get; private set; }
        public int TotalContingencia { get; private set; }
        public int TotalRejeitadas { get; private set; }

        /// <summary>
        /// Notifies TemPendentesContingencia only when the count actually changes.
        /// </summary>
        public int PendentesContingencia
        {
            get => _pendentesContingencia;
            private set
            {
                if (SetProperty(ref _pendentesContingencia, value))
                    OnPropertyChanged(nameof(TemPendentesContingencia));
            }
        }

        public bool TemPendentesContingencia => _pendentesContingencia > 0;

        public string Status
        {
            get => _status;
            private set => SetProperty(ref _status, value);
        }

        /// <summary>
        /// Aplicar raises this notification after refilling Registros.
        /// </summary>
        public bool SemResultados => Registros.Count == 0;

        /// <summary>
        /// Whitespace-only search counts as no search here, matching the Trim in Aplicar.
        /// </summary>
        public bool FiltroAtivo => _busca.Trim().Length > 0 || _filtroRapido != FiltroTodasChave;

        public void Carregar()
        {
            try
            {
                // Null dates fall back to today. The end bound is moved to 23:59:59 of the end day
                // so the whole day is included; for example, DataFim 10/03 gives 10/03 23:59:59.
                // If DataInicio is after DataFim, no note matches.
                var dataIni = (_dataInicio ?? DateTime.Today).Date;
                var dataFim = (_dataFim ?? DateTime.Today).Date.AddDays(1).AddSeconds(-1);

                // The full history is fetched and filtered in memory, and a null result is treated
                // as an empty list.
                _todas = (_db.BuscarHistoricoNfce() ?? new List<HistoricoNfce>())
                    .Where(h => h.DataEmissao >= dataIni && h.DataEmissao <= dataFim)
                    .OrderByDescending(h => h.DataEmissao)
                    .Select(h => new HistoricoItem(h))
                    .ToList();
                // This Status comes from HistoricoItem, where PENDENTE is already mapped to
                // CONTINGENCIA, so TotalContingencia includes pending notes.
                var autorizadas = _todas.Where(i => i.Status == "AUTORIZADO").ToList();

                TotalTodas = _todas.Count;
                ValorTodas = _todas.Sum(i => i.H.ValorTotal).ToString("C", Br);
                TotalAutorizadas = autorizadas.Count;
                ValorAutorizadas = autorizadas.Sum(i => i.H.ValorTotal).ToString("C", Br);
                TotalContingencia = _todas.Count(i => i.Status == "CONTINGENCIA");
                TotalRejeitadas = _todas.Count(i => i.Status == "REJEITADO");

                foreach (var prop in new[]
                {
                    nameof(TotalTodas), nameof(ValorTodas),
                    nameof(TotalAutorizadas), nameof(ValorAutorizadas),
                    nameof(TotalContingencia), nameof(TotalRejeitadas)
                })
                    OnPropertyChanged(prop);

                // The pending count comes from a separate query rather than the date-filtered
                // list, so it can differ from TotalContingencia.
                PendentesContingencia = ContarPendentes();
                Aplicar();
            }
            catch (Exception ex)
            {
                // Any exception is reported through Mensagem and is not rethrown.
                Mensagem?.Invoke("Erro", $"Erro ao carregar histórico: {ex.Message}", true);
                Status = "Erro ao carregar";
            }
        }

        public void LimparBusca()
        {
            // The field is set directly to bypass the Busca setter, which would restart the timer,
            // and the list refreshes at once.
            _atrasoBusca.Stop();
            _busca = string.Empty;
            OnPropertyChanged(nameof(Busca));
            OnPropertyChanged(nameof(TemBusca));
            Aplicar();
        }

        public void AplicarAgora()
        {
            // Cancels the timer so a pending debounced search does not apply a second time.
            _atrasoBusca.Stop();
            Aplicar();
        }

        private void DefinirFiltroRapido(string filtro)
        {
            // Reselecting the current filter does nothing and causes no refresh.
            if (_filtroRapido == filtro) return;
            _filtroRapido = filtro;
            // All four booleans are notified, because switching one on turns the previous one off.
            OnPropertyChanged(nameof(FiltroTodas));
            OnPropertyChanged(nameof(FiltroAutorizadas));
            OnPropertyChanged(nameof(FiltroContingencia));
            OnPropertyChanged(nameof(FiltroRejeitadas));
            Aplicar();
        }

        /// <summary>
        /// Refaz a lista exibida a partir das notas do período: filtro rápido e depois a busca
        /// (número, série/cupom, chave, protocolo, valor, data), sem caixa nem acento.
        /// </summary>
        private void Aplicar()
        {
            // The quick filter is applied first, on the normalized item status. The default arm
            // covers Todas and any unknown key.
            IEnumerable<HistoricoItem> filtro = _filtroRapido switch
            {
                FiltroAutorizadasChave => _todas.Where(i => i.Status == "AUTORIZADO"),
                FiltroContingenciaChave => _todas.Where(i => i.Status == "CONTINGENCIA"),
                FiltroRejeitadasChave => _todas.Where(i => i.Status == "REJEITADO"),
                _ => _todas
            };

            var busca = _busca.Trim();
            if (busca.Length > 0)
            {
                var comparador = Br.CompareInfo;
                const CompareOptions opcoes = CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace;
                // The fields are joined with spaces and searched as one string, so a term can
                // match any field. For example, "contingencia" matches "Contingência" in
                // SituacaoTexto because IgnoreNonSpace drops the accent.
                filtro = filtro.Where(i => comparador.IndexOf(string.Join(" ",
                    i.Numero, i.SerieCupom, i.Chave, i.Protocolo, i.Valor, i.DataEmissao, i.SituacaoTexto),
                    busca, opcoes) >= 0);
            }

            // The filter query is lazy and is evaluated here, while the same collection instance
            // stays bound.
            Registros.Clear();
            foreach (var item in filtro)
                Registros.Add(item);

            OnPropertyChanged(nameof(SemResultados));
            OnPropertyChanged(nameof(FiltroAtivo));
            // For example, 3 shown out of 10 loaded gives "3 de 10 nota(s)".
            Status = Registros.Count == _todas.Count
                ? $"{_todas.Count} nota(s)"
                : $"{Registros.Count} de {_todas.Count} nota(s)";
        }

        private int ContarPendentes()
        {
            // Any failure counts as zero pending, so TemPendentesContingencia becomes false
            // instead of an error reaching Carregar.
            try { return _db.BuscarNfcePendentesContingencia()?.Count ?? 0; }
            catch { return 0; }
        }

        /// <summary>
        /// Transmits the selected notes one at a time, in order, keeping a reason for each failure,
        /// then shows one summary and reloads. CONTINGENCIA items are reread and sent. REJEITADO
        /// items with a positive CupomId are sent only if their stored status still allows it. Any
        /// other item counts as a failure.
        /// </summary>
        public async Task TransmitirSelecionadosAsync(IList<HistoricoItem> selecionados)
        {
            // A null or empty selection returns with no message and no reload.
            if (selecionados == null || selecionados.Count == 0)
                return;

            int ok = 0, falha = 0;
            var motivosFalha = new List<string>();

            foreach (var item in selecionados)
            {
                var rotuloNota = $"NFC-e nº {item.Numero} (cupom {item.H.CupomId})";

                if (item.Status == "CONTINGENCIA")
                {
                    // Rereads the record so the fiscal call uses the current database state. A
                    // record that is no longer found counts as a failure rather than throwing.
                    var revisado = _db.ObterHistoricoNfcePorId(item.H.Id);
                    if (revisado == null)
                    {
                        falha++;
                        motivosFalha.Add($"{rotuloNota}: registro não encontrado no banco.");
                        continue;
                    }

                    // The fiscal call runs on a worker thread. Because an out parameter cannot
                    // leave the lambda, the message is returned in a tuple together with the
                    // result.
                    var (sucesso, motivo) = await Task.Run(() =>
                    {
                        var r = _fiscal.TransmitirContingenciaParaSefaz(revisado, out string m);
                        return (r, m);
                    });

                    if (sucesso)
                        ok++;
                    else
                    {
                        falha++;
                        motivosFalha.Add($"{rotuloNota}: {FormatarMotivoFalha(motivo)}");
                    }

                    continue;
                }

                // Only rejected notes linked to a cupom continue past this point. For example,
                // AUTORIZADO, or a rejected note with CupomId 0, is reported as not allowed.
                if (item.Status != "REJEITADO" || item.H.CupomId <= 0)
                {
                    falha++;
                    motivosFalha.Add($"{rotuloNota}: status \"{item.Status}\" não permite transmissão.");
                    continue;
                }

                var revisadoRej = _db.ObterHistoricoNfcePorId(item.H.Id) ?? item.H;
                // The status is checked again on the reread record, because it may have changed
                // since the list was loaded. Only CONTINGENCIA or REJEITADO passes.
                if (!StatusPermiteTransmissao(revisadoRej))
                {
                    falha++;
                    motivosFalha.Add($"{rotuloNota}: este registro rejeitado não está vinculado à contingência. Para corrigir, use [F3] Editar cupom e ajuste itens/formas de pagamento; a transmissão não reemite nova numeração para evitar duplicação.");
                    continue;
                }

                var (okR, motivoR) = await Task.Run(() =>
                {
                    var r = _fiscal.TransmitirContingenciaParaSefaz(revisadoRej, out string m);
                    return (r, m);
                });

                if (okR)
                    ok++;
                else
                {
                    falha++;
                    motivosFalha.Add($"{rotuloNota}: {FormatarMotivoFalha(motivoR)}");
                }
            }

            // Exceptions from the database or fiscal calls are not caught in this method; they
            // reach the caller before this summary runs.
            ExibirResultadoTransmissao(ok, falha, motivosFalha);
            // Reloads so the statuses, counters and pending count reflect the transmissions.
            Carregar();
        }

        private static bool HistoricoEhContingencia(HistoricoNfce h)
        {
            if (h == null)
                return false;

            var status = (h.StatusEnvio ?? string.Empty).Trim();
            if (string.Equals(status, FiltroContingenciaChave, StringComparison.OrdinalIgnoreCase))
                return true;

            if (string.Equals(status, "PENDENTE", StringComparison.OrdinalIgnoreCase) &&
                (h.TipoEmissao == 9 || h.DhCont.HasValue || !string.IsNullOrWhiteSpace(h.XJust)))
                return true;

            var caminho = (h.CaminhoArquivoXml ?? string.Empty).Replace('\\', '/').Replace("//", "/");
            var nomeArquivo = (h.NomeArquivoXml ?? string.Empty).Replace('\\', '/').Replace("//", "/");
            var arquivo = Path.GetFileName(nomeArquivo);

            bool andaEmPastaContingencia =
                (!string.IsNullOrWhiteSpace(caminho) && (caminho.Contains("/NFCe/Contingencia/", StringComparison.OrdinalIgnoreCase) ||
                                                       caminho.Contains("/BKP/NFCeContingencia/", StringComparison.OrdinalIgnoreCase))) ||
                (!string.IsNullOrWhiteSpace(nomeArquivo) && (nomeArquivo.Contains("NFCe/Contingencia/", StringComparison.OrdinalIgnoreCase) ||
                                                              nomeArquivo.Contains("NFCeContingencia", StringComparison.OrdinalIgnoreCase)));

            if (!andaEmPastaContingencia && !string.IsNullOrWhiteSpace(arquivo))
            {
                var candidatos = new[]
                {
                    Path.Combine(ApplicationConstants.GetDataDirectory(), "NFCe", FiltroContingenciaChave, arquivo),
                    Path.Combine(ApplicationConstants.GetDataDirectory(), "BKP", "NFCeContingencia", arquivo),
                    Path.Combine(AppContext.BaseDirectory, "NFCe", FiltroContingenciaChave, arquivo),
                    Path.Combine(AppContext.BaseDirectory, "BKP", "NFCeContingencia", arquivo),
                    Path.Combine(ApplicationConstants.GetDataDirectory(), "NFCe", FiltroContingenciaChave, h.DataEmissao.Year.ToString(), h.DataEmissao.Month.ToString("D2"), arquivo),
                    Path.Combine(AppContext.BaseDirectory, "NFCe", FiltroContingenciaChave, h.DataEmissao.Year.ToString(), h.DataEmissao.Month.ToString("D2"), arquivo)
                };
                andaEmPastaContingencia = candidatos.Any(File.Exists);
            }

            if (andaEmPastaContingencia)
                return true;

            if (h.TipoEmissao == 9 || h.DhCont.HasValue || !string.IsNullOrWhiteSpace(h.XJust))
                return true;

            return false;
        }

        private static string ObterMotivoFalhaEmissao(HistoricoNfce? historicoAtualizado, HistoricoNfce historicoAnterior)
        {
            var registro = historicoAtualizado ?? historicoAnterior;
            if (registro == null)
                return "Falha na reemissão. Verifique o log de emissão.";

            string motivo;
            if (registro.CodigoStatus.HasValue && !string.IsNullOrWhiteSpace(registro.MensagemStatus))
                motivo = $"{registro.CodigoStatus} — {registro.MensagemStatus}";
            else if (!string.IsNullOrWhiteSpace(registro.MensagemStatus))
                motivo = registro.MensagemStatus;
            else if (!string.IsNullOrWhiteSpace(historicoAnterior.MensagemStatus))
                motivo = historicoAnterior.MensagemStatus;
            else
                motivo = "Falha na reemissão. Verifique o log de emissão.";

            if (registro.CodigoStatus == 704 || motivo.Contains("704"))
            {
                motivo +=
                    "\n\nA SEFAZ exige data/hora de emissão com no máximo ~5 minutos de atraso. " +
                    "O PDV agora usa o horário atual na transmissão — tente novamente. " +
                    "Se persistir, sincronize o relógio do Windows (NTP).";
            }

            return FormatarMotivoFalha(motivo);
        }

        private static string FormatarMotivoFalha(string motivo)
        {
            // Appends clock guidance when the text mentions 704, unless it already contains the
            // hint added by ObterMotivoFalhaEmissao, so the advice is never repeated.
            if (motivo.Contains("704") && !motivo.Contains("horário atual na transmissão"))
            {
                return motivo +
                    "\n\nA SEFAZ exige data/hora de emissão com no máximo ~5 minutos de atraso. " +
                    "Para notas em contingência antigas, pode ser necessário reemitir. " +
                    "Verifique também se o relógio do PC está sincronizado (NTP).";
            }

            return motivo;
        }

        private void ExibirResultadoTransmissao(int ok, int falha, List<string> motivosFalha)
        {
            var msg = new StringBuilder();
            msg.Append($"Concluído: {ok} transmitida(s)/reemitida(s), {falha} falha(s).");

            if (motivosFalha.Count > 0)
            {
                msg.AppendLine();
                msg.AppendLine();
                msg.AppendLine("Motivo(s) da falha:");
                foreach (var linha in motivosFalha)
                    msg.AppendLine($"• {linha}");
            }

            // The summary is flagged as an error only when nothing succeeded. For example, 2
            // successes and 1 failure show as a normal message that still lists the failure.
            bool erro = falha > 0 && ok == 0;
            Mensagem?.Invoke("Transmissão NFC-e", msg.ToString(), erro);
        }

        public async Task EmitirContingenciaAsync()
        {
            // Uses the database's pending list rather than the on-screen selection, so it also
            // covers notes outside the current date range.
            var pendentes = _db.BuscarNfcePendentesContingencia();
            if (pendentes == null || pendentes.Count == 0)
            {
                Mensagem?.Invoke("Contingência", "Não há NFC-e em contingência para transmitir.", false);
                return;
            }

            // Wrapping in HistoricoItem maps PENDENTE to CONTINGENCIA, so these notes take the
            // contingency branch of TransmitirSelecionadosAsync.
            await TransmitirSelecionadosAsync(pendentes.Select(h => new HistoricoItem(h)).ToList());
        }

        public async Task ReimprimirAsync(HistoricoItem? item)
        {
            if (item == null)
                return;

            // PodeReimprimir checks the cached record. The database copy is reread only after this
            // check passes.
            if (!item.PodeReimprimir)
            {
                Mensagem?.Invoke("Reimpressão", "Esta NFC-e não pode ser reimpressa.", true);
                return;
            }

            try
            {
                var historico = _db.ObterHistoricoNfcePorId(item.H.Id) ?? item.H;
                // Printing runs off the UI thread. Unlike transmission, its exceptions are caught
                // here and shown.
                await Task.Run(() => _fiscal.ReimprimirCupomFiscal(historico));
                Mensagem?.Invoke("Reimpressão", $"Cupom NFC-e nº {historico.NumeroNfce} enviado para impressão.", false);
            }
            catch (Exception ex)
            {
                Mensagem?.Invoke("Reimpressão", ex.Message, true);
            }
        }

        /// <summary>
        /// REJEITADO is refused first, so a rejected note is never reprintable even when
        /// TipoEmissao is 9. Other statuses pass if they are AUTORIZADO, CONTINGENCIA or PENDENTE
        /// (trimmed, case-insensitive), or if TipoEmissao is 9. For example, ENVIADO with
        /// TipoEmissao 1 is refused.
        /// </summary>
        public static bool StatusPermiteReimpressao(HistoricoNfce h)
        {
            var status = (h.StatusEnvio ?? "").Trim();
            if (status.Equals("REJEITADO", StringComparison.OrdinalIgnoreCase))
                return false;
            return status.Equals("AUTORIZADO", StringComparison.OrdinalIgnoreCase)
                || status.Equals("CONTINGENCIA", StringComparison.OrdinalIgnoreCase)
                || status.Equals("PENDENTE", StringComparison.OrdinalIgnoreCase)
                || h.TipoEmissao == 9;
        }

        /// <summary>
        /// True for a trimmed, case-insensitive CONTINGENCIA or REJEITADO. A null record or any
        /// other status, including PENDENTE, gives false.
        /// </summary>
        public static bool StatusPermiteTransmissao(HistoricoNfce h)
        {
            if (h == null)
                return false;
            var status = (h.StatusEnvio ?? string.Empty).Trim();
            if (status.Equals("CONTINGENCIA", StringComparison.OrdinalIgnoreCase))
                return true;
            return status.Equals("REJEITADO", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Read-only row wrapper over one HistoricoNfce. The status is normalized once in the
    /// constructor; the display strings and sort keys are recomputed from the wrapped record on
    /// each access.
    /// </summary>
    public class HistoricoItem
    {
        private static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");
        public HistoricoItem(HistoricoNfce h)
        {
            H = h;
            // A null status becomes "-", and PENDENTE is shown and filtered as CONTINGENCIA.
            // StatusEnvio itself is left unchanged, and that raw value is what PodeReimprimir and
            // PodeTransmitir read.
            Status = h.StatusEnvio ?? "-";
            if (Status == "PENDENTE") Status = "CONTINGENCIA";

            // Color per normalized status. Any other value, including "-" and ENVIADO, gets the
            // last arm.
            CorStatus = Status switch
            {
                "CONTINGENCIA" => "#E67E22",
                "AUTORIZADO" => "#2E9E5B",
                "REJEITADO" => "#E11D48",
                _ => "#9C7C96"
            };
        }

        public HistoricoNfce H { get; }
        public bool PodeReimprimir => HistoricoNfceViewModel.StatusPermiteReimpressao(H);
        public bool PodeTransmitir => HistoricoNfceViewModel.StatusPermiteTransmissao(H);
        public bool TemXml => !string.IsNullOrEmpty(H.CaminhoArquivoXml);
        public string Cupom => H.CupomId.ToString();
        public string Serie => H.Serie.ToString();
        public string Numero => H.NumeroNfce.ToString();
        public int NumeroOrdenacao => H.NumeroNfce;
        public string Chave => H.ChaveAcesso ?? string.Empty;
        public string Protocolo => H.NumeroProtocolo ?? string.Empty;

        public string DataEmissao => H.DataEmissao.ToString("dd/MM/yyyy HH:mm");
        public DateTime DataOrdenacao => H.DataEmissao;
        public string Dia => H.DataEmissao.ToString("dd/MM/yyyy");
        public string Hora => H.DataEmissao.ToString("HH:mm:ss");

        /// <summary>
        /// Valor uses the current culture's N2 format, while ValorMoeda always uses pt-BR currency.
        /// </summary>
        public string Valor => H.ValorTotal.ToString("N2");
        public decimal ValorNumero => H.ValorTotal;
        public string ValorMoeda => H.ValorTotal.ToString("C", Br);

        public string Status { get; }
        public string CorStatus { get; }

        /// <summary>
        /// The cupom part is omitted when CupomId is zero or negative, giving for example "Série
        /// 1".
        /// </summary>
        public string SerieCupom => H.CupomId > 0 ? $"Série {H.Serie} · Cupom {H.CupomId}" : $"Série {H.Serie}";
        public string ChaveFormatada
        {
            get
            {
                var completa = Chave;
                if (completa.Length == 0)
                    return "Sem chave de acesso";
                // Splits the key into groups of four from the left, rounding the group count up.
                // For example, a 10-character key gives groups of 4, 4 and 2 characters.
                return string.Join(" ", Enumerable.Range(0, (completa.Length + 3) / 4)
                    .Select(i => completa.Substring(i * 4, Math.Min(4, completa.Length - i * 4))));
            }
        }

        public string ProtocoloTexto => Protocolo.Length > 0 ? $"Protocolo {Protocolo}" : "Sem protocolo";

        /// <summary>
        /// Label for the normalized status. Unknown values such as "-" are shown as they are, and
        /// Aplicar searches this text too.
        /// </summary>
        public string SituacaoTexto => Status switch
        {
            "AUTORIZADO" => "Autorizada",
            "CONTINGENCIA" => "Contingência",
            "REJEITADO" => "Rejeitada",
            "ENVIADO" => "Enviada",
            _ => Status
        };

        public string? SituacaoDetalhe
        {
            get
            {
                // Returns null when there is no message text, even if a code exists. Otherwise any
                // code is prefixed, so code 1 with message "x" gives "1 — x".
                if (string.IsNullOrWhiteSpace(H.MensagemStatus))
                    return null;
                if (H.CodigoStatus.HasValue)
                    return $"{H.CodigoStatus} — {H.MensagemStatus}";
                return H.MensagemStatus;
            }
        }
    }
}
