/*
 * Backs a WPF list of locally stored quotes. CarregarAsync reads the quotes in the chosen date
 * range from SQLite, together with their client, items and invoices, wraps each one in an
 * OrcamentoLinha and computes the header totals. Aplicar then fills the bound Orcamentos
 * collection. The quick filter and the search only narrow the in-memory _todos list, so changing
 * them never queries the database. Changing either date reloads once a first load has succeeded.
 * Conversion and deletion go through ApiClient and reload on success, and every outcome reaches
 * the view through the Mensagem event.
 */
using System.Collections.ObjectModel;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using PDV.Core.Domain.Entities;
using PDV.Core.Infrastructure.Data;
using System.Text;
using System.Windows.Threading;

namespace PDV.Desktop.Wpf;

public partial class OrcamentosViewModel : ObservableObject
{
    private const string FiltroTodosChave = "Todos";
    private const string FiltroSincronizadosChave = "Sincronizados";
    private const string FiltroPendentesChave = "Pendentes";

    /// <summary>
    /// Currency for ValorTodos is formatted with this culture, so a sum of 1234.5 shows as "R$
    /// 1.234,50" whatever the machine's culture is.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Br =
        System.Globalization.CultureInfo.GetCultureInfo("pt-BR");

    private readonly DatabaseHelper _db;
    private readonly ApiClient _api;
    /// <summary>
    /// Debounce for typing in the search box. Each change restarts it, so Aplicar runs only after
    /// 200 ms without a new keystroke.
    /// </summary>
    private readonly DispatcherTimer _atrasoBusca;

    /// <summary>
    /// Stays false until the first CarregarAsync succeeds. Until then the date setters do not
    /// trigger a load, and SemResultados reports false so an empty list is not shown as "no
    /// results".
    /// </summary>
    private bool _carregado;
    /// <summary>
    /// Holds every quote from the last load, before filtering. Totals and the "x de y" status are
    /// measured against this list.
    /// </summary>
    private List<OrcamentoLinha> _todos = new();

    private DateTime? _dataInicio = DateTime.Today.AddDays(-30);
    private DateTime? _dataFim = DateTime.Today;
    private string _busca = string.Empty;
    private string _filtroRapido = FiltroTodosChave;
    private string _status = string.Empty;

    /// <summary>
    /// The arguments are a title, a message text and a flag, and the error paths in this class pass
    /// true as the flag.
    /// </summary>
    public event Action<string, string, bool>? Mensagem;

    public ObservableCollection<OrcamentoLinha> Orcamentos { get; } = new();
    public string ValorTodos { get; private set; } = string.Empty;

    public DateTime? DataInicio
    {
        get => _dataInicio;
        set
        {
            // The load is started without awaiting. CarregarAsync catches its own exceptions and
            // reports them through Mensagem.
            if (SetProperty(ref _dataInicio, value) && _carregado)
                _ = CarregarAsync();
        }
    }

    public DateTime? DataFim
    {
        get => _dataFim;
        set
        {
            if (SetProperty(ref _dataFim, value) && _carregado)
                _ = CarregarAsync();
        }
    }

    public string Busca
    {
        get => _busca;
        set
        {
            // A null value is stored as an empty string, so _busca is never null.
            if (!SetProperty(ref _busca, value ?? string.Empty)) return;
            OnPropertyChanged(nameof(TemBusca));
            _atrasoBusca.Stop();
            _atrasoBusca.Start();
        }
    }

    /// <summary>
    /// Counts untrimmed length, so a search of only spaces sets TemBusca while FiltroAtivo stays
    /// false.
    /// </summary>
    public bool TemBusca => _busca.Length > 0;

    public bool FiltroTodos
    {
        get => _filtroRapido == FiltroTodosChave;
        // Setting false is ignored. A filter is switched off only when another one is set true,
        // which makes the three flags behave like radio buttons.
        set { if (value) DefinirFiltroRapido(FiltroTodosChave); }
    }

    public bool FiltroSincronizados
    {
        get => _filtroRapido == FiltroSincronizadosChave;
        set { if (value) DefinirFiltroRapido(FiltroSincronizadosChave); }
    }

    public bool FiltroPendentes
    {
        get => _filtroRapido == FiltroPendentesChave;
        set { if (value) DefinirFiltroRapido(FiltroPendentesChave); }
    }

    public int TotalTodos { get; private set; }
    public int TotalSincronizados { get; private set; }
    /// <summary>
    /// Any Sincronizado value other than 1 counts as pending, because this total is computed as all
    /// quotes minus the synchronized ones.
    /// </summary>
    public int TotalPendentes { get; private set; }

    public string Status
    {
        get => _status;
        private set => SetProperty(ref _status, value);
    }

    public bool SemResultados => _carregado && Orcamentos.Count == 0;
    public bool FiltroAtivo => _busca.Trim().Length > 0 || _filtroRapido != FiltroTodosChave;

    public ApiClient Api => _api;
    public DatabaseHelper Db => _db;

    public OrcamentosViewModel(DatabaseHelper dbHelper, IConfiguration configuration)
    {
        _db = dbHelper;
        _api = new ApiClient();
        _atrasoBusca = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        _atrasoBusca.Tick += (_, _) =>
        {
            _atrasoBusca.Stop();
            Aplicar();
        };
    }

    public async Task CarregarAsync()
    {
        Status = "Carregando...";

        try
        {
            // A cleared date falls back to the default window: 30 days before today for the start,
            // and today for the end.
            var orcamentos = await BuscarOrcamentosLocaisAsync(_dataInicio ?? DateTime.Today.AddDays(-30), _dataFim ?? DateTime.Today);
            _todos = orcamentos.Select(o => new OrcamentoLinha(o)).ToList();
            _carregado = true;

            TotalTodos = _todos.Count;
            // Totals and the sum cover the whole loaded range and ignore the current filter and
            // search.
            ValorTodos = _todos.Sum(o => o.O.ValorTotal).ToString("C", Br);
            TotalSincronizados = _todos.Count(o => o.Sincronizado);
            TotalPendentes = TotalTodos - TotalSincronizados;

            // These properties have private setters that raise no change notification, so the view
            // is told about them explicitly here.
            foreach (var prop in new[] { nameof(TotalTodos), nameof(ValorTodos), nameof(TotalSincronizados), nameof(TotalPendentes) })
                OnPropertyChanged(prop);

            // Re-filters the new data with the current quick filter and search, so they survive a
            // reload.
            Aplicar();
        }
        catch (Exception ex)
        {
            Mensagem?.Invoke("Erro", $"Erro ao carregar orçamentos:\n{ex.Message}", true);
            Status = "Erro ao carregar";
        }
    }

    public void LimparBusca()
    {
        _atrasoBusca.Stop();
        // The field is written directly rather than through Busca, so the debounce timer is not
        // restarted and the list is rebuilt at once.
        _busca = string.Empty;
        OnPropertyChanged(nameof(Busca));
        OnPropertyChanged(nameof(TemBusca));
        Aplicar();
    }

    public void AplicarAgora()
    {
        // Skips the pending debounce delay, for example when the user confirms the search.
        _atrasoBusca.Stop();
        Aplicar();
    }

    private void DefinirFiltroRapido(string filtro)
    {
        if (_filtroRapido == filtro) return;
        _filtroRapido = filtro;
        // All three flags are raised because the previous one turns false at the same time as the
        // new one turns true.
        OnPropertyChanged(nameof(FiltroTodos));
        OnPropertyChanged(nameof(FiltroSincronizados));
        OnPropertyChanged(nameof(FiltroPendentes));
        Aplicar();
    }

    /// <summary>
    /// Refaz a lista exibida a partir dos orçamentos carregados: filtro rápido e depois a busca
    /// (número, cliente, documento/telefone, total, data), sem caixa nem acento.
    /// </summary>
    private void Aplicar()
    {
        IEnumerable<OrcamentoLinha> filtro = _filtroRapido switch
        {
            FiltroSincronizadosChave => _todos.Where(o => o.Sincronizado),
            FiltroPendentesChave => _todos.Where(o => !o.Sincronizado),
            _ => _todos
        };

        // The search term is trimmed, stripped of accents and lowercased. The row text below gets
        // the same treatment, so "joao" matches "João".
        var busca = SemAcento(_busca.Trim()).ToLowerInvariant();
        if (busca.Length > 0)
        {
            // The fields are joined with spaces into one string, so the term can match inside any
            // of them. A match can also span two neighbouring fields.
            filtro = filtro.Where(o => SemAcento(string.Join(" ",
                    o.Numero, o.IdTexto, o.Cliente, o.ClienteDetalhe, o.Total, o.Dia))
                .ToLowerInvariant().Contains(busca));
        }

        Orcamentos.Clear();
        foreach (var linha in filtro)
            Orcamentos.Add(linha);

        OnPropertyChanged(nameof(SemResultados));
        OnPropertyChanged(nameof(FiltroAtivo));
        // With 3 of 12 rows visible the status reads "3 de 12 orçamento(s)". When nothing is
        // filtered out it reads "12 orçamento(s)".
        Status = Orcamentos.Count == _todos.Count
            ? $"{_todos.Count} orçamento(s)"
            : $"{Orcamentos.Count} de {_todos.Count} orçamento(s)";
    }

    private static string SemAcento(string? texto)
    {
        if (string.IsNullOrEmpty(texto)) return string.Empty;
        var sb = new StringBuilder(texto.Length);
        // FormD splits a letter such as "ã" into "a" plus a combining tilde. The loop keeps the
        // base letter and drops the mark, so "ação" becomes "acao".
        var normalizado = texto.Normalize(NormalizationForm.FormD);
        foreach (var c in normalizado)
        {
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
                sb.Append(c);
        }
        return sb.ToString();
    }

    public void Imprimir(OrcamentoLocal orc)
    {
        Mensagem?.Invoke("Em desenvolvimento", "Impressão de orçamentos locais será implementada em breve.", false);
    }

    public async Task ConverterVendaAsync(OrcamentoLocal orc)
    {
        try
        {
            // The API is addressed by LocalId when the quote has one, and by the SQLite row id
            // otherwise.
            var idParaUsar = orc.LocalId ?? orc.Id;
            var (sucesso, response, erro) = await _api.GerarVendaDoOrcamentoAsync(idParaUsar);

            if (sucesso)
            {
                // On success the response is assumed to be non-null, and the whole list is
                // reloaded so that the changes made by the conversion show.
                Mensagem?.Invoke("Orçamento convertido",
                    $"Orçamento {orc.NumeroFormatado} convertido em venda.\nNF-e nº {response!.NumeroSequencial}", false);
                await CarregarAsync();
            }
            else
            {
                Mensagem?.Invoke("Erro", $"Erro ao converter:\n{erro}", true);
            }
        }
        catch (Exception ex)
        {
            Mensagem?.Invoke("Erro", ex.Message, true);
        }
    }

    public async Task ExcluirAsync(OrcamentoLocal orc)
    {
        try
        {
            var idParaExcluir = orc.LocalId ?? orc.Id;
            var (sucesso, erro) = await _api.ExcluirOrcamentoAsync(idParaExcluir);

            if (sucesso)
            {
                // Success shows no message. The quote simply disappears after the reload.
                await CarregarAsync();
            }
            else
            {
                Mensagem?.Invoke("Erro", $"Erro ao excluir:\n{erro}", true);
            }
        }
        catch (Exception ex)
        {
            Mensagem?.Invoke("Erro", ex.Message, true);
        }
    }

    private async Task<List<OrcamentoLocal>> BuscarOrcamentosLocaisAsync(DateTime inicio, DateTime fim)
    {
        var orcamentos = new List<OrcamentoLocal>();
        using var connection = new SqliteConnection(_db.GetConnectionString());
        await connection.OpenAsync();

        var cmd = connection.CreateCommand();
        // Newest quotes come first. A LEFT JOIN keeps quotes that have no client or whose client
        // row is missing.
        cmd.CommandText = @"
                    SELECT o.id, o.empresa_id, o.cliente_id, o.usuario_id, o.valor_total, o.desconto, o.acrescimo,
                           o.observacao, o.rascunho, o.status, o.sincronizado, o.created_at, o.updated_at,
                           o.codigo, o.local_id,
                           c.razao_social, c.cpf_cnpj, c.telefone
                    FROM orcamentos o
                    LEFT JOIN clientes c ON o.cliente_id = c.id
                    WHERE o.created_at >= $inicio AND o.created_at <= $fim
                    ORDER BY o.id DESC";

        // created_at is compared as text. The start is a bare date, so it covers from midnight.
        // The end gets " 23:59:59" appended, so the whole end day is included.
        cmd.Parameters.AddWithValue("$inicio", inicio.ToString("yyyy-MM-dd"));
        cmd.Parameters.AddWithValue("$fim", fim.ToString("yyyy-MM-dd") + " 23:59:59");

        using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            var orcamento = new OrcamentoLocal
            {
                Id = reader.GetInt32(0),
                EmpresaId = reader.GetInt32(1),
                ClienteId = reader.IsDBNull(2) ? null : reader.GetInt32(2),
                UsuarioId = reader.IsDBNull(3) ? null : reader.GetInt32(3),
                ValorTotal = reader.GetDecimal(4),
                Desconto = reader.GetDecimal(5),
                Acrescimo = reader.GetDecimal(6),
                Observacao = reader.GetString(7),
                Rascunho = reader.GetInt32(8),
                Status = reader.GetInt32(9),
                Sincronizado = reader.GetInt32(10),
                CreatedAt = DateTime.Parse(reader.GetString(11)),
                UpdatedAt = DateTime.Parse(reader.GetString(12)),
                Codigo = reader.IsDBNull(13) ? null : reader.GetString(13),
                LocalId = reader.IsDBNull(14) ? null : reader.GetInt32(14)
            };

            // The client is built only when razao_social came from a joined row. The join on
            // cliente_id guarantees ClienteId is set in that case, which is why the ! on it holds.
            if (!reader.IsDBNull(15))
            {
                orcamento.Cliente = new Cliente
                {
                    Id = orcamento.ClienteId!.Value,
                    RazaoSocial = reader.GetString(15),
                    CpfCnpj = reader.IsDBNull(16) ? null : reader.GetString(16),
                    Telefone = reader.IsDBNull(17) ? null : reader.GetString(17)
                };
            }

            // Each quote issues two more queries, each on its own connection, while this reader is
            // still open.
            orcamento.Itens = await BuscarItensOrcamentoLocalAsync(orcamento.Id);
            orcamento.Faturas = await BuscarFaturasOrcamentoLocalAsync(orcamento.Id);
            orcamentos.Add(orcamento);
        }

        return orcamentos;
    }

    private async Task<List<ItemOrcamentoLocal>> BuscarItensOrcamentoLocalAsync(int orcamentoId)
    {
        var itens = new List<ItemOrcamentoLocal>();
        using var connection = new SqliteConnection(_db.GetConnectionString());
        await connection.OpenAsync();

        var cmd = connection.CreateCommand();
        cmd.CommandText = @"
                    SELECT i.id, i.orcamento_id, i.produto_id, i.quantidade, i.valor, i.observacao, i.cfop,
                           p.nome, p.codigo_barras, p.unidade
                    FROM item_orcamentos i
                    LEFT JOIN produtos p ON i.produto_id = p.id
                    WHERE i.orcamento_id = $orcamento_id";

        cmd.Parameters.AddWithValue("$orcamento_id", orcamentoId);

        using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            var item = new ItemOrcamentoLocal
            {
                Id = reader.GetInt32(0),
                OrcamentoId = reader.GetInt32(1),
                ProdutoId = reader.GetInt32(2),
                Quantidade = reader.GetDecimal(3),
                Valor = reader.GetDecimal(4),
                Observacao = reader.GetString(5),
                Cfop = reader.GetInt32(6)
            };

            // Product details are attached only when the joined product has a name. A missing unit
            // defaults to "UN".
            if (!reader.IsDBNull(7))
            {
                item.Produto = new Produto
                {
                    Id = item.ProdutoId,
                    Nome = reader.GetString(7),
                    CodigoBarras = reader.IsDBNull(8) ? null : reader.GetString(8),
                    Unidade = reader.IsDBNull(9) ? "UN" : reader.GetString(9)
                };
            }

            itens.Add(item);
        }

        return itens;
    }

    private async Task<List<FaturaOrcamentoLocal>> BuscarFaturasOrcamentoLocalAsync(int orcamentoId)
    {
        var faturas = new List<FaturaOrcamentoLocal>();
        using var connection = new SqliteConnection(_db.GetConnectionString());
        await connection.OpenAsync();

        var cmd = connection.CreateCommand();
        cmd.CommandText = @"
                    SELECT id, orcamento_id, valor_parcela, tipo_pagamento, vencimento, created_at, updated_at
                    FROM fatura_orcamentos WHERE orcamento_id = $orcamento_id";

        cmd.Parameters.AddWithValue("$orcamento_id", orcamentoId);

        using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            faturas.Add(new FaturaOrcamentoLocal
            {
                Id = reader.GetInt32(0),
                OrcamentoId = reader.GetInt32(1),
                ValorParcela = reader.GetDecimal(2),
                TipoPagamento = reader.GetString(3),
                Vencimento = reader.GetString(4),
                CreatedAt = DateTime.Parse(reader.GetString(5)),
                UpdatedAt = DateTime.Parse(reader.GetString(6))
            });
        }

        return faturas;
    }
}

/// <summary>
/// Display wrapper around one OrcamentoLocal. It supplies the texts the list and the search use,
/// plus raw values for sorting.
/// </summary>
public class OrcamentoLinha
{
    public OrcamentoLocal O { get; }

    public string Numero => O.CodigoFormatado;
    public int NumeroOrdenacao => O.Id;
    public string Data => O.DataFormatada;
    /// <summary>
    /// An undated quote sorts as the minimum date, so it comes first in ascending order.
    /// </summary>
    public DateTime DataOrdenacao => O.CreatedAt ?? DateTime.MinValue;
    public string Dia => O.CreatedAt?.ToString("dd/MM/yyyy") ?? "-";
    public string Hora => O.CreatedAt?.ToString("HH:mm") ?? string.Empty;
    public string Cliente => !string.IsNullOrWhiteSpace(O.Cliente?.RazaoSocial) ? O.Cliente.RazaoSocial : "Consumidor Final";
    public bool ConsumidorFinal => string.IsNullOrWhiteSpace(O.Cliente?.RazaoSocial);
    public string Total => O.ValorTotalFormatado;
    public decimal TotalNumero => O.ValorTotal;
    public string QtdItens => O.Itens.Count.ToString();
    public int QtdItensNumero => O.Itens.Count;
    public string Itens => O.Itens.Count == 1 ? "1 item" : $"{O.Itens.Count} itens";
    public string Sync => O.Sincronizado == 1 ? "Sim" : "Não";
    public bool Sincronizado => O.Sincronizado == 1;
    public string SyncTexto => Sincronizado ? "Sincronizado" : "Aguardando envio";

    public string IdTexto
    {
        get
        {
            // A positive LocalId is shown as "Web 15". A missing, zero or negative one falls back
            // to "Local" plus the SQLite id.
            if (O.LocalId is > 0 and var localId)
                return $"Web {localId}";

            return $"Local {O.Id}";
        }
    }

    public string ClienteDetalhe
    {
        get
        {
            // Document and phone are joined with " · ", skipping any that are blank.
            var partes = new[]
            {
                O.Cliente?.CpfCnpj,
                O.Cliente?.Telefone
            }.Where(p => !string.IsNullOrWhiteSpace(p));
            var texto = string.Join(" · ", partes);
            // With neither document nor phone the text depends on whether a client is named: "Sem
            // cliente identificado" for a final consumer, and "Sem documento" otherwise.
            return texto.Length > 0 ? texto : ConsumidorFinal ? "Sem cliente identificado" : "Sem documento";
        }
    }

    public OrcamentoLinha(OrcamentoLocal o)
    {
        O = o;
    }
}
