/*
 * Loads audit events for a date window from the local database into an in-memory list. From that
 * list it builds the operator choices and totals, then filters it into Registros by event group,
 * operator and search text. A date change reloads from the database, and a group or operator
 * change refilters at once. Search text refilters after a 250 ms pause in typing.
 * EnviarPendentesAsync pushes pending events through AuditoriaService and then reloads. Notices go
 * out through Mensagem as title, text and an error flag.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using PDV.Core.Application.Services;
using PDV.Core.Infrastructure.Data;
using System.Windows.Threading;

namespace PDV.Desktop.Wpf;

/// <summary>
/// Fluxo da tela de auditoria (BRIEF-008).
///
/// Os dados vêm do SQLite local — a tela abre na hora, sem rede — e a busca é
/// instantânea, na própria memória. A retaguarda só é envolvida para enviar o
/// que ainda está pendente, e aí o envio é manual.
/// </summary>
public class AuditoriaViewModel : ObservableObject
{
    /// <summary>
    /// Currency totals are formatted with this culture, so 12.5 becomes "R$ 12,50".
    /// </summary>
    private static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");

    public const string TodosOperadores = "Todos os operadores";
    private const string FiltroTodos = "";

    private readonly DatabaseHelper _db;
    /// <summary>
    /// A DispatcherTimer raises Tick on the dispatcher of the thread that created it, so Aplicar
    /// runs there when the tick fires.
    /// </summary>
    private readonly DispatcherTimer _atrasoBusca;
    private List<AuditoriaItem> _todos = new();
    private DateTime? _dataInicio;
    private DateTime? _dataFim;
    private string _busca;
    private string _grupo = FiltroTodos;
    private string _operador = TodosOperadores;
    private string _status;
    private int _pendentes;
    private bool _enviando;

    /// <summary>
    /// The arguments are title, message and whether it is an error. It may have no subscribers, so
    /// every raise uses ?.Invoke.
    /// </summary>
    public event Action<string, string, bool> Mensagem;

    public AuditoriaViewModel(DatabaseHelper db)
    {
        _db = db;
        _busca = string.Empty;
        _status = string.Empty;
        _atrasoBusca = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _atrasoBusca.Tick += AtrasoBusca_Tick;
    }


    public ObservableCollection<AuditoriaItem> Registros { get; } = new();
    public ObservableCollection<string> Operadores { get; } = new();

    public DateTime? DataInicio
    {
        get => _dataInicio;
        // Any change to either date reloads from the database, not just the in-memory filter.
        set { if (SetProperty(ref _dataInicio, value)) Carregar(); }
    }

    public DateTime? DataFim
    {
        get => _dataFim;
        set { if (SetProperty(ref _dataFim, value)) Carregar(); }
    }

    public string Busca
    {
        get => _busca;
        set
        {
            // Null is stored as an empty string, so TemBusca and Aplicar need no null checks. Each
            // change restarts the 250 ms countdown, so only the last keystroke triggers a filter.
            if (!SetProperty(ref _busca, value ?? string.Empty)) return;
            OnPropertyChanged(nameof(TemBusca));
            // Espera o fim da digitação antes de refazer o filtro — assim "venda
            // cancelada" não tenta bater com cada letra isolada no meio do caminho.
            _atrasoBusca.Stop();
            _atrasoBusca.Start();
        }
    }

    /// <summary>
    /// Unlike FiltroAtivo this does not trim, so a search of two spaces gives TemBusca true. With
    /// no group or operator chosen, FiltroAtivo stays false.
    /// </summary>
    public bool TemBusca => _busca.Length > 0;

    public string Operador
    {
        get => _operador;
        set { if (SetProperty(ref _operador, value ?? TodosOperadores)) Aplicar(); }
    }

    // Os cards de totalização funcionam como filtro de evento.
    public bool FiltroTodosAtivo { get => _grupo == "";          set { if (value) DefinirGrupo("");             } }
    /// <summary>
    /// These setters act only on true, so unchecking a card never clears the group. Picking another
    /// card changes it through DefinirGrupo.
    /// </summary>
    public bool FiltroCancelamentos { get => _grupo == "cancelamento"; set { if (value) DefinirGrupo("cancelamento"); } }
    public bool FiltroCaixa { get => _grupo == "caixa";        set { if (value) DefinirGrupo("caixa");        } }
    public bool FiltroValores { get => _grupo == "valores";      set { if (value) DefinirGrupo("valores");      } }
    public bool FiltroMesas { get => _grupo == "mesas";        set { if (value) DefinirGrupo("mesas");        } }

    public int TotalTodos { get; private set; }
    public int TotalCancelamentos { get; private set; }
    public string ValorCancelamentos { get; private set; }
    public int TotalCaixa { get; private set; }
    public string ValorSangrias { get; private set; }
    public int TotalValores { get; private set; }
    public string ValorDescontos { get; private set; }
    public int TotalMesas { get; private set; }

    public int Pendentes
    {
        get => _pendentes;
        private set { if (SetProperty(ref _pendentes, value)) OnPropertyChanged(nameof(TemPendentes)); }
    }

    public bool TemPendentes => _pendentes > 0;

    public bool Enviando
    {
        get => _enviando;
        private set => SetProperty(ref _enviando, value);
    }

    public string Status
    {
        get => _status;
        private set => SetProperty(ref _status, value);
    }

    public bool SemResultados => Registros.Count == 0;

    public bool FiltroAtivo =>
        _busca.Trim().Length > 0 || _grupo != FiltroTodos || _operador != TodosOperadores;

    /// <summary>
    /// Janela padrão: o dia de hoje. Sem isso a auditoria abriria listando
    /// o histórico inteiro de uma vez.
    /// </summary>
    public void Carregar()
    {
        try
        {
            // Missing dates default to today, and reversed dates are swapped: a start on the 10th
            // and an end on the 8th load the 8th to the 10th. The end bound is the last day plus
            // one day minus one second, which is 23:59:59 of that day.
            DateTime inicio = (_dataInicio ?? DateTime.Today).Date;
            DateTime fim = (_dataFim ?? DateTime.Today).Date;
            if (fim < inicio) (inicio, fim) = (fim, inicio);

            _todos = _db.ListarAuditoria(inicio, fim.AddDays(1).AddSeconds(-1), 5000)
                .Select(e => new AuditoriaItem(e))
                .ToList();
        }
        catch (Exception ex)
        {
            // On a read failure the list is emptied, so totals and filters show zero instead of
            // events from the previous load.
            Logger.Error("Erro ao carregar auditoria local", ex, "Auditoria");
            _todos = new List<AuditoriaItem>();
            Mensagem?.Invoke("Auditoria", "Não foi possível ler a auditoria: " + ex.Message, true);
        }

        // Só lista os operadores que aparecem nos eventos carregados.
        string preferido = _operador;
        Operadores.Clear();
        Operadores.Add(TodosOperadores);
        // Operators recorded as "-" are left out. The rest appear once each, sorted by name, after
        // the all-operators entry.
        foreach (string nome in _todos.Select(i => i.Operador)
                                      .Where(n => n != "-")
                                      .Distinct()
                                      .OrderBy(n => n))
            Operadores.Add(nome);

        // The field is set directly to skip the setter's Aplicar, which then runs once at the end.
        // A previous choice survives only if that operator still appears in the new window.
        _operador = Operadores.Contains(preferido) ? preferido : TodosOperadores;
        OnPropertyChanged(nameof(Operador));
        // The pending count is read again on every load, whatever the date window.
        Pendentes = _db.ContarAuditoriaPendente();

        AtualizarTotais();
        Aplicar();
    }

    public void AplicarAgora()
    {
        // Stopping the timer keeps a pending tick from filtering a second time 250 ms later.
        _atrasoBusca.Stop();
        Aplicar();
    }

    public void LimparBusca() => Busca = string.Empty;

    public async Task EnviarPendentesAsync()
    {
        // A call made while a send is running returns at once.
        if (Enviando) return;

        if (string.IsNullOrWhiteSpace(Sessao.BaseURL) || string.IsNullOrWhiteSpace(Sessao.Token))
        {
            Mensagem?.Invoke("Auditoria", "PDV sem conexão configurada com a retaguarda.", true);
            return;
        }

        Enviando = true;
        Status = "Enviando...";

        try
        {
            // The count taken before sending separates a failed send (events pending, none sent)
            // from having nothing to send. With zero pending, the success message reads "0 eventos
            // enviados à retaguarda.".
            int antes = _db.ContarAuditoriaPendente();
            int enviados = await AuditoriaService.EnviarPendentesAsync();
            // Reloading after the send refreshes Pendentes and the list, whatever the result.
            Carregar();

            if (antes > 0 && enviados == 0)
            {
                Mensagem?.Invoke("Auditoria",
                    "Não foi possível enviar agora. Os eventos continuam guardados neste "
                    + "computador e serão enviados na próxima sincronização."
                    + (string.IsNullOrWhiteSpace(AuditoriaService.UltimaFalha)
                        ? ""
                        : "\n\nMotivo: " + AuditoriaService.UltimaFalha),
                    true);
                return;
            }

            Mensagem?.Invoke("Auditoria",
                enviados == 1 ? "1 evento enviado à retaguarda."
                              : $"{enviados} eventos enviados à retaguarda.",
                false);
        }
        finally
        {
            // This is in finally, so an exception from the send or the reload does not leave
            // Enviando stuck at true.
            Enviando = false;
        }
    }

    // ── Filtragem ─────────────────────────────────────────────────────────

    private void DefinirGrupo(string grupo)
    {
        // Choosing the already active group skips refiltering. Otherwise all five card flags are
        // raised, because one turns off as another turns on.
        if (_grupo == grupo) return;
        _grupo = grupo;
        OnPropertyChanged(nameof(FiltroTodosAtivo));
        OnPropertyChanged(nameof(FiltroCancelamentos));
        OnPropertyChanged(nameof(FiltroCaixa));
        OnPropertyChanged(nameof(FiltroValores));
        OnPropertyChanged(nameof(FiltroMesas));
        Aplicar();
    }

    private void AtualizarTotais()
    {
        // Totals count the whole loaded window, not the filtered Registros, so search and operator
        // choice do not change the cards.
        List<AuditoriaItem> DoGrupo(string grupo) => _todos.Where(i => i.Grupo == grupo).ToList();

        var canc = DoGrupo("cancelamento");
        var caixa = DoGrupo("caixa");
        var valores = DoGrupo("valores");

        TotalTodos = _todos.Count;
        TotalCancelamentos = canc.Count;
        ValorCancelamentos = canc.Sum(i => i.E.Valor ?? 0).ToString("C", Br);
        TotalCaixa = caixa.Count;
        // Within the cash group only "sangria" events add to the amount, and within the value
        // group only "desconto" events; a null Valor counts as 0.
        ValorSangrias = caixa.Where(i => i.E.Tipo == "sangria").Sum(i => i.E.Valor ?? 0).ToString("C", Br);
        TotalValores = valores.Count;
        ValorDescontos = valores.Where(i => i.E.Tipo == "desconto").Sum(i => i.E.Valor ?? 0).ToString("C", Br);
        TotalMesas = DoGrupo("mesas").Count;

        // The totals have private auto-setters that send no notification, so their change events
        // are raised here by hand.
        foreach (var p in new[] { nameof(TotalTodos), nameof(TotalCancelamentos), nameof(ValorCancelamentos),
                                  nameof(TotalCaixa), nameof(ValorSangrias), nameof(TotalValores),
                                  nameof(ValorDescontos), nameof(TotalMesas) })
            OnPropertyChanged(p);
    }

    private void Aplicar()
    {
        // The search is split on spaces into lowercase terms, and an event passes only if its
        // TextoBusca contains every term, using an ordinal, case-sensitive match. For example,
        // "Venda cancelada" needs both "venda" and "cancelada". An empty search gives no terms,
        // and All over no terms is true, so every event passes.
        string[] termos = _busca.Trim().ToLowerInvariant()
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);

        IEnumerable<AuditoriaItem> filtrados = _todos.Where(i =>
            (_grupo == FiltroTodos || i.Grupo == _grupo)
            && (_operador == TodosOperadores || i.Operador == _operador)
            && termos.All(t => i.TextoBusca.Contains(t)));

        // Registros is refilled item by item, so the bound list keeps the same collection
        // instance.
        Registros.Clear();
        foreach (var r in filtrados)
            Registros.Add(r);

        Status = Registros.Count == 1 ? "1 evento" : $"{Registros.Count} eventos";
        OnPropertyChanged(nameof(SemResultados));
        OnPropertyChanged(nameof(FiltroAtivo));
    }

    private void AtrasoBusca_Tick(object sender, EventArgs e)
    {
        // Stopping first makes the timer fire once per pause rather than every 250 ms.
        _atrasoBusca.Stop();
        Aplicar();
    }
}
