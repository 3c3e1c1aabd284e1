/*
 * Loads the invoices (NF-e) of a date range from the database, adds editable drafts that fall
 * outside that range, and wraps each one in an NfeListaItem whose display text and colours are
 * computed up front. Carregar refills the full set and the counters. Aplicar then narrows that set
 * by the quick filter and the search text into Registros, and updates Status. A change of period
 * reloads at once. Typing in the search box is debounced by a 200 ms DispatcherTimer, and
 * LimparBusca and AplicarAgora cancel any pending tick. CopiarParaRascunho builds a new unsaved
 * invoice from an existing one.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows.Threading;
using PDV.Core.Domain.Entities;
using PDV.Core.Infrastructure.Data;

namespace PDV.Desktop.Wpf;

/// <summary>
/// Estado da tela de notas fiscais.
/// Lista operacional — busca livre por cliente, CPF/CNPJ, número, código,
/// valor ou data; filtros por período e situação da nota.
/// </summary>
public partial class NfeListaViewModel : ObservableObject
{
    /// <summary>Cultura usada na formatação dos valores e na comparação da busca.</summary>
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>Comparação da busca: sem diferença de caixa nem de acento.</summary>
    private static readonly CompareInfo Comparador = PtBr.CompareInfo;
    /// <summary>
    /// IgnoreNonSpace drops accents, so "joao" finds "João", and IgnoreCase lets "JOAO" find it
    /// too.
    /// </summary>
    private const CompareOptions OpcoesBusca = CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace;
    private const string FiltroTodasChave = "Todas";
    private const string FiltroAutorizadasChave = "Autorizadas";
    private const string FiltroPendentesChave = "Pendentes";
    private const string FiltroCanceladasChave = "Canceladas";

    private readonly DatabaseHelper _db;
    private readonly DispatcherTimer _atrasoBusca;
    /// <summary>
    /// Full loaded set. Registros is only the filtered view, and the counters and the "M" in Status
    /// always come from this list.
    /// </summary>
    private List<NfeListaItem> _todas = new();

    /// <summary>
    /// Default period is the last 30 days up to today.
    /// </summary>
    private DateTime? _dataInicio = DateTime.Today.AddDays(-30);
    private DateTime? _dataFim = DateTime.Today;
    private string _busca = string.Empty;
    private string _filtroRapido = FiltroTodasChave;
    private string _status = string.Empty;

    public NfeListaViewModel(DatabaseHelper db)
    {
        _db = db;
        _atrasoBusca = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        // Each keystroke restarts the timer. The tick stops it first, so Aplicar runs once per
        // pause in typing and on the UI thread that owns Registros.
        _atrasoBusca.Tick += (_, _) => { _atrasoBusca.Stop(); Aplicar(); };
        // No handler can be attached to Mensagem while the constructor runs, so a load error
        // raised here reaches no one.
        Carregar();
    }

    /// <summary>
    /// Raised only on a load failure, with title "NF-e", the error text and true.
    /// </summary>
    public event Action<string, string, bool>? Mensagem;

    public ObservableCollection<NfeListaItem> Registros { get; } = new();
    public string ValorAutorizadas { get; private set; } = string.Empty;

    public DateTime? DataInicio
    {
        get => _dataInicio;
        // SetProperty returns true only when the date actually changed, so assigning the same date
        // does not query again.
        set { if (SetProperty(ref _dataInicio, value)) Carregar(); }
    }

    public DateTime? DataFim
    {
        get => _dataFim;
        set { if (SetProperty(ref _dataFim, value)) Carregar(); }
    }

    /// <summary>Texto de busca: cliente, CPF/CNPJ, número, código, valor ou data. A lista filtra conforme o operador digita.</summary>
    public string Busca
    {
        get => _busca;
        set
        {
            // Null becomes empty so TemBusca, FiltroAtivo and Aplicar can call Length and Trim
            // without checks.
            if (SetProperty(ref _busca, value ?? string.Empty))
            {
                OnPropertyChanged(nameof(TemBusca));
                _atrasoBusca.Stop();
                _atrasoBusca.Start();
            }
        }
    }

    /// <summary>Se a caixa de busca tem algum texto — a tela mostra o ícone de limpar só assim.</summary>
    public bool TemBusca => _busca.Length > 0;

    /// <summary>
    /// The four filter flags behave like radio buttons: only a true assignment acts, and a false
    /// one is ignored because turning another flag on is what turns this one off.
    /// </summary>
    public bool FiltroTodas
    {
        get => _filtroRapido == FiltroTodasChave;
        set { if (value) DefinirFiltroRapido(FiltroTodasChave); }
    }

    public bool FiltroAutorizadas
    {
        get => _filtroRapido == FiltroAutorizadasChave;
        set { if (value) DefinirFiltroRapido(FiltroAutorizadasChave); }
    }

    public bool FiltroPendentes
    {
        get => _filtroRapido == FiltroPendentesChave;
        set { if (value) DefinirFiltroRapido(FiltroPendentesChave); }
    }

    public bool FiltroCanceladas
    {
        get => _filtroRapido == FiltroCanceladasChave;
        set { if (value) DefinirFiltroRapido(FiltroCanceladasChave); }
    }

    public int TotalNotas { get; private set; }
    public int TotalAutorizadas { get; private set; }
    public int TotalPendentes { get; private set; }
    public int TotalCanceladas { get; private set; }

    public bool SemResultados => Registros.Count == 0;
    /// <summary>
    /// The search is trimmed here but not in TemBusca, so text made only of spaces shows the clear
    /// icon without counting as an active filter.
    /// </summary>
    public bool FiltroAtivo => _busca.Trim().Length > 0 || _filtroRapido != FiltroTodasChave;

    /// <summary>Contagem exibida ("N nota(s)" ou "N de M nota(s)").</summary>
    public string Status
    {
        get => _status;
        private set => SetProperty(ref _status, value);
    }

    /// <summary>Lê as notas do período e junta os rascunhos editáveis que ficaram fora dele.</summary>
    public void Carregar()
    {
        try
        {
            // A null date passes null for that bound, and .Date drops the time so each bound
            // covers whole days.
            var lista = _db.BuscarNfes(new NfeFiltro { DataInicial = _dataInicio?.Date, DataFinal = _dataFim?.Date });

            // The second query, with an empty filter, keeps only editable notes whose Id is not
            // already in the period list, so drafts appear regardless of date and never twice.
            var rascunhos = _db.BuscarNfes(new NfeFiltro())
                .Where(x => x.PodeEditar && lista.All(l => l.Id != x.Id));

            // Highest Id first.
            _todas = lista.Concat(rascunhos)
                .OrderByDescending(x => x.Id)
                .Select(n => new NfeListaItem(n))
                .ToList();
            TotalNotas = _todas.Count;

            // Authorized and cancelled notes are counted by the raw Status string, but pending
            // ones by PodeEditar, so the three counters need not add up to TotalNotas.
            var aprovadas = _todas.Where(x => x.Status == "APROVADA").ToList();
            TotalAutorizadas = aprovadas.Count;
            // For example, a sum of 1234.5 shows as "R$ 1.234,50".
            ValorAutorizadas = aprovadas.Sum(x => x.Nota.Total).ToString("C2", PtBr);
            TotalPendentes = _todas.Count(x => x.Nota.PodeEditar);
            TotalCanceladas = _todas.Count(x => x.Status == "CANCELADA");

            OnPropertyChanged(nameof(TotalNotas));
            OnPropertyChanged(nameof(TotalAutorizadas));
            OnPropertyChanged(nameof(ValorAutorizadas));
            OnPropertyChanged(nameof(TotalPendentes));
            OnPropertyChanged(nameof(TotalCanceladas));

            // Runs after _todas is replaced so the visible list and Status match the new data.
            Aplicar();
        }
        catch (Exception ex)
        {
            Mensagem?.Invoke("NF-e", $"Erro ao carregar as NF-e: {ex.Message}", true);
        }
    }

    public void LimparBusca()
    {
        _atrasoBusca.Stop();
        // Sets the field rather than the Busca property so the debounce timer is not restarted,
        // which is why both notifications are raised here by hand.
        _busca = string.Empty;
        OnPropertyChanged(nameof(Busca));
        OnPropertyChanged(nameof(TemBusca));
        Aplicar();
    }

    /// <summary>
    /// Applies the current text immediately, dropping any tick still pending.
    /// </summary>
    public void AplicarAgora()
    {
        _atrasoBusca.Stop();
        Aplicar();
    }

    /// <summary>Liga um dos filtros rápidos (todas, autorizadas, pendentes ou canceladas).</summary>
    private void DefinirFiltroRapido(string filtro)
    {
        // Re-selecting the active filter does not rebuild the list.
        if (_filtroRapido == filtro)
            return;
        _filtroRapido = filtro;
        // All four flags are notified because switching on one switches off the one that was
        // active before.
        OnPropertyChanged(nameof(FiltroTodas));
        OnPropertyChanged(nameof(FiltroAutorizadas));
        OnPropertyChanged(nameof(FiltroPendentes));
        OnPropertyChanged(nameof(FiltroCanceladas));
        Aplicar();
    }

    private void Aplicar()
    {
        // Any key not matched falls back to the full list.
        IEnumerable<NfeListaItem> filtro = _filtroRapido switch
        {
            FiltroAutorizadasChave => _todas.Where(x => x.Status == "APROVADA"),
            FiltroPendentesChave => _todas.Where(x => x.Nota.PodeEditar),
            FiltroCanceladasChave => _todas.Where(x => x.Status == "CANCELADA"),
            _ => _todas
        };

        string busca = _busca.Trim();
        if (busca.Length > 0)
            filtro = filtro.Where(x => Contem(x, busca));

        // The collection is rebuilt item by item, so the bound view receives one change per note.
        Registros.Clear();
        foreach (var nota in filtro)
            Registros.Add(nota);

        OnPropertyChanged(nameof(SemResultados));
        OnPropertyChanged(nameof(FiltroAtivo));
        // With 40 notes loaded and 12 matching, this reads "12 de 40 nota(s)". If every note
        // matches, it shows only "40 nota(s)" even while a filter is on.
        Status = Registros.Count == _todas.Count
            ? $"{_todas.Count} nota(s)"
            : $"{Registros.Count} de {_todas.Count} nota(s)";
    }

    /// <summary>
    /// Cliente, número, série, valor, data e situação sem diferença de caixa nem de acento; os
    /// dígitos da busca também valem contra o CPF/CNPJ e a chave de acesso.
    /// </summary>
    private static bool Contem(NfeListaItem item, string busca)
    {
        // Matches against the displayed texts joined by spaces, so a term can span two
        // neighbouring fields. Because Valor is formatted, "1.234,50" matches but "1234.5" does
        // not.
        if (Comparador.IndexOf(string.Join(" ", item.Cliente, item.Numero, item.Serie, item.Valor,
                item.EmissaoDia, item.StatusTexto, item.Nota.NaturezaDescricao), busca, OpcoesBusca) >= 0)
            return true;

        // "123.456-7" becomes "1234567". Fewer than 3 digits skips the CPF/CNPJ and access-key
        // check, and that check is an exact, ordinal substring match.
        var digitos = new string(busca.Where(char.IsDigit).ToArray());
        return digitos.Length >= 3
               && (item.DocumentoDigitos.Contains(digitos) || (item.Nota.Chave ?? string.Empty).Contains(digitos));
    }

    /// <summary>Copia cliente, itens e pagamentos de uma nota para uma nova; vencimentos já passados são descartados.</summary>
    public Nfe? CopiarParaRascunho(int nfeId)
    {
        // Null when the note is not found, so callers must handle a missing source.
        var origem = _db.ObterNfeCompleta(nfeId);
        if (origem == null)
            return null;

        // Only the fields listed are copied. Id, number, status, key and the rest keep whatever a
        // new Nfe starts with.
        var copia = new Nfe
        {
            ClienteId = origem.ClienteId,
            ClienteNome = origem.ClienteNome,
            ClienteCpfCnpj = origem.ClienteCpfCnpj,
            NaturezaId = origem.NaturezaId,
            NaturezaDescricao = origem.NaturezaDescricao,
            Desconto = origem.Desconto,
            Acrescimo = origem.Acrescimo,
            ValorFrete = origem.ValorFrete,
            Observacao = origem.Observacao
        };

        foreach (var item in origem.Itens)
        {
            copia.Itens.Add(new NfeItem
            {
                ProdutoId = item.ProdutoId,
                Codigo = item.Codigo,
                Descricao = item.Descricao,
                CodigoBarras = item.CodigoBarras,
                Unidade = item.Unidade,
                Ncm = item.Ncm,
                Cest = item.Cest,
                Cfop = item.Cfop,
                Origem = item.Origem,
                CstCsosn = item.CstCsosn,
                CstPis = item.CstPis,
                CstCofins = item.CstCofins,
                CstIpi = item.CstIpi,
                PercIcms = item.PercIcms,
                PercPis = item.PercPis,
                PercCofins = item.PercCofins,
                PercIpi = item.PercIpi,
                Quantidade = item.Quantidade,
                ValorUnitario = item.ValorUnitario,
                Desconto = item.Desconto,
                InfAdProd = item.InfAdProd
            });
        }

        foreach (var pagamento in origem.Pagamentos)
        {
            copia.Pagamentos.Add(new NfePagamento
            {
                TipoPagamento = pagamento.TipoPagamento,
                Valor = pagamento.Valor,
                Vencimento = pagamento.Vencimento is not null && pagamento.Vencimento.Value.Date >= DateTime.Today
                        ? pagamento.Vencimento
                    : null,
                Bandeira = pagamento.Bandeira
            });
        }

        // Totals are recomputed from the copied items, discount, surcharge and freight rather than
        // copied from the source.
        copia.RecalcularTotais();
        return copia;
    }
}

/// <summary>Uma nota na lista, já com a formatação de tela pronta para o XAML usar sem converter valor.</summary>
public partial class NfeListaItem
{
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    public Nfe Nota { get; }

    public NfeListaItem(Nfe nota)
    {
        Nota = nota;
        // The CPF/CNPJ digits are worked out once per note because Contem reads them on every
        // search pass. The label and the foreground and background colours are then picked by
        // status, and an unknown status shows its raw text in neutral grey.
        DocumentoDigitos = new string((nota.ClienteCpfCnpj ?? string.Empty).Where(char.IsDigit).ToArray());
        (StatusTexto, CorStatus, CorStatusFundo) = nota.Status switch
        {
            NfeStatus.Aprovada => ("Autorizada", "#2E9E5B", "#DCFCE7"),
            NfeStatus.Rejeitada => ("Rejeitada", "#E11D48", "#FFE4E6"),
            NfeStatus.Cancelada => ("Cancelada", "#9C7C96", "#F1F5F9"),
            NfeStatus.Denegada => ("Denegada", "#E11D48", "#FFE4E6"),
            NfeStatus.Rascunho => ("Rascunho", "#E67E22", "#FEF3C7"),
            _ => (nota.Status, "#9C7C96", "#F1F5F9")
        };
    }


    public int Id => Nota.Id;
    public string Status => Nota.Status;
    public string StatusTexto { get; }
    public string CorStatus { get; }
    public string CorStatusFundo { get; }

    /// <summary>
    /// A number of 0 or less means the note has no number yet, so it shows a dash and "Sem número".
    /// </summary>
    public string Numero => Nota.Numero > 0 ? Nota.Numero.ToString() : "—";
    public string Serie => Nota.Numero > 0 ? $"Série {Nota.Serie}" : "Sem número";
    /// <summary>
    /// Unnumbered notes get int.MaxValue so an ascending sort places them after every numbered
    /// note.
    /// </summary>
    public int NumeroOrdenacao => Nota.Numero > 0 ? Nota.Numero : int.MaxValue;
    public string Cliente => string.IsNullOrWhiteSpace(Nota.ClienteNome) ? "(sem destinatário)" : Nota.ClienteNome;
    public string CpfCnpj => string.IsNullOrWhiteSpace(Nota.ClienteCpfCnpj) ? "Sem CPF/CNPJ" : Nota.ClienteCpfCnpj;
    public string DocumentoDigitos { get; }

    public decimal ValorNumero => Nota.Total;
    public string Valor => Nota.Total.ToString("C2", PtBr);

    /// <summary>
    /// Only Ambiente 1 counts as production; any other value, 0 included, is shown as homologation.
    /// </summary>
    public bool Homologacao => Nota.Ambiente != 1;
    public string Ambiente => Homologacao ? "Homologação" : "Produção";
    /// <summary>
    /// Uses CreatedAt when there is no emission date yet.
    /// </summary>
    public DateTime EmissaoData => Nota.DataEmissao ?? Nota.CreatedAt;
    public string EmissaoDia => EmissaoData.ToString("dd/MM/yyyy");
    public string EmissaoHora => EmissaoData.ToString("HH:mm");

    /// <summary>
    /// Sending status applies only to notes that can no longer be edited, and only an Enviado value
    /// of exactly "S" counts as sent.
    /// </summary>
    public bool SincronizacaoAplicavel => !Nota.PodeEditar;
    public bool Sincronizada => SincronizacaoAplicavel && Nota.Enviado == "S";
    public bool AguardandoEnvio => SincronizacaoAplicavel && Nota.Enviado != "S";
    /// <summary>
    /// With a status code C and reason R this gives "C - R". Without a code it gives the reason
    /// alone, or an empty string when the reason is null too, which turns TemRetorno off.
    /// </summary>
    public string Retorno => Nota.CodigoStatus is null ? Nota.MotivoStatus ?? string.Empty : $"{Nota.CodigoStatus} - {Nota.MotivoStatus}";
    public bool TemRetorno => Retorno.Length > 0;
}
