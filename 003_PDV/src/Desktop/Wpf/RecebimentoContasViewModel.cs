/*
 * Drives the Contas a Receber window: it loads the local client list and a fixed set of payment
 * methods, fetches one client's open invoices from the API, and posts payments for the rows the
 * user selected. Each invoice fetch replaces the entity list, is saved through DatabaseHelper, and
 * is rebuilt into sorted FaturaLinha rows whose pre-formatted text and due-date status feed the
 * grid and the summary bar. The view reports the grid selection back through AtualizarSelecao, and
 * ReceberAsync takes those rows, prints a non-fiscal receipt on success and raises
 * RecarregarSolicitado. The Consultado, Consultando and TemFaturas flags drive the derived
 * AguardandoConsulta and SemContas properties, and user messages go out through the Mensagem
 * event.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using PDV.Core.Application.DTOs.ContasReceber;
using PDV.Core.Application.DTOs.CupomNaoFiscal;
using PDV.Core.Application.Services;
using PDV.Core.Domain.Entities;
using PDV.Core.Infrastructure.Configuration;
using PDV.Core.Infrastructure.Data;
using PDV.Core.Shared.Constants;
using Microsoft.Extensions.Configuration;

namespace PDV.Desktop.Wpf;

/// <summary>
/// Cliente selecionável no autocomplete (igual Compras/Clientes).
/// </summary>
public class ClienteComboItem
{
    public int Id { get; set; }
    public string Nome { get; set; } = string.Empty;
    public string CpfCnpj { get; set; } = string.Empty;

    /// <summary>
    /// Shows "Nome - CpfCnpj" when a document number exists, otherwise only the name; ToString
    /// returns the same text so the autocomplete displays and matches on it.
    /// </summary>
    public string Display => string.IsNullOrWhiteSpace(CpfCnpj)
        ? Nome
        : Nome + " - " + CpfCnpj;

    public override string ToString() => Display;
}

/// <summary>
/// Forma de recebimento (igual PagamentoViewModel).
/// </summary>
public class FormaRecebimentoItem
{
    public string Codigo { get; set; } = string.Empty;
    public string Nome { get; set; } = string.Empty;

    public override string ToString() => Nome;
}

/// <summary>
/// Projeção de uma fatura para exibição/impressão em <see cref="RecebimentoContasWindow"/>.
/// Guarda os valores formatados e o objeto original para o cupom não fiscal.
/// </summary>
public class FaturaLinha
{
    /// <summary>
    /// All display strings are computed once here, and the due-date status is measured against
    /// DateTime.Today at construction, so a row built before midnight keeps the previous day's
    /// status until the grid is rebuilt.
    /// </summary>
    public FaturaLinha(FaturaCliente f, CultureInfo br)
    {
        F = f;
        // A blank description falls back to "Conta #" plus the invoice Id, the same rule
        // ImprimirRecibo uses for receipt item names.
        Descricao = string.IsNullOrWhiteSpace(f.Descricao) ? $"Conta #{f.Id}" : f.Descricao.Trim();
        Referencia = f.Referencia ?? string.Empty;
        Integral = f.ValorIntegral.ToString("C", br);
        Juros = f.ValorJuros.ToString("C", br);
        Multa = f.ValorMulta.ToString("C", br);
        Receber = f.ValorReceber.ToString("C", br);
        // The readable label is preferred over the raw payment-type code; if both are null the
        // column is empty.
        Tipo = f.TipoPagamentoLabel ?? f.TipoPagamento ?? string.Empty;

        // Juros and multa are summed only for display; ValorReceber comes from the server and is
        // not recalculated here. Example: juros 2.50 and multa 1.00 give "+ R$ 3,50" with detail
        // "Juros R$ 2,50 · Multa R$ 1,00".
        var acrescimos = f.ValorJuros + f.ValorMulta;
        TemAcrescimos = acrescimos > 0m;
        Acrescimos = TemAcrescimos ? "+ " + acrescimos.ToString("C", br) : "—";
        AcrescimosDetalhe = TemAcrescimos
            ? $"Juros {Juros} · Multa {Multa}"
            : string.Empty;

        DataVencimento = LerData(f.DataVencimento);
        if (DataVencimento.HasValue)
        {
            var dt = DataVencimento.Value;
            Vencimento = dt.ToString("dd/MM/yyyy", br);
            var dias = (dt.Date - DateTime.Today).Days;
            Vencida = dias < 0;
            VenceHoje = dias == 0;
            // Example: a due date three days before today gives dias = -3, which matches "< -1"
            // and yields "Vencida há 3 dias"; a due date five days ahead gives "Vence em 5 dias".
            SituacaoVencimento = dias switch
            {
                < -1 => $"Vencida há {-dias} dias",
                -1 => "Venceu ontem",
                0 => "Vence hoje",
                1 => "Vence amanhã",
                _ => $"Vence em {dias} dias"
            };
        }
        else
        {
            // When the date cannot be parsed the raw text is shown as is, Vencida and VenceHoje
            // stay false and the status text is empty, so such rows count as not overdue in
            // AtualizarIndicadores.
            Vencimento = f.DataVencimento ?? string.Empty;
            SituacaoVencimento = string.Empty;
        }
    }

    /// <summary>
    /// Used both for the rows and for sorting in ConsultarAsync, so both agree on which dates are
    /// readable; null, blank or unparseable input returns null.
    /// </summary>
    internal static DateTime? LerData(string? texto)
    {
        if (string.IsNullOrWhiteSpace(texto)) return null;
        // The exact ISO and day-first formats are tried first with the invariant culture, so a
        // value in yyyy-MM-dd form is never read under pt-BR rules.
        if (DateTime.TryParseExact(texto.Trim(), FormatosData, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var d))
            return d;
        // The fallback parses the untrimmed text loosely with pt-BR conventions, meaning day
        // before month for ambiguous numeric dates.
        if (DateTime.TryParse(texto, CultureInfo.GetCultureInfo("pt-BR"), DateTimeStyles.None, out d))
            return d;
        return null;
    }

    private static readonly string[] FormatosData =
    {
        "yyyy-MM-dd", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-ddTHH:mm:ss",
        "dd/MM/yyyy", "dd/MM/yyyy HH:mm:ss"
    };

    public FaturaCliente F { get; }
    public string Descricao { get; }
    public string Referencia { get; }
    public string Vencimento { get; }
    public DateTime? DataVencimento { get; }
    public string SituacaoVencimento { get; }
    public bool Vencida { get; }
    public bool VenceHoje { get; }
    public string Integral { get; }
    public string Juros { get; }
    public string Multa { get; }
    public string Acrescimos { get; }
    public string AcrescimosDetalhe { get; }
    public bool TemAcrescimos { get; }
    public string Receber { get; }
    /// <summary>
    /// These read through to the entity as decimals so callers can sum amounts without parsing the
    /// formatted strings.
    /// </summary>
    public decimal ValorReceber => F.ValorReceber;
    public decimal ValorIntegral => F.ValorIntegral;
    public string Tipo { get; }
}

/// <summary>
/// ViewModel WPF da janela de Recebimento de Contas (contas a receber de clientes).
/// Consome a API da retaguarda (endpoints de Contas a Receber).
/// </summary>
public class RecebimentoContasViewModel : ObservableObject
{
    private readonly DatabaseHelper _db;
    private ClienteComboItem? _clienteSelecionado;
    private List<Cliente> _clientes = new();
    /// <summary>
    /// Entities from the last successful query; they are what gets persisted and what FaturaLinha
    /// rows wrap, and LimparFaturas empties them whenever the client changes or a query fails.
    /// </summary>
    private List<FaturaCliente> _faturasAtuais = new();
    private bool _temFaturas;
    private DateTime _dataRecebimento = DateTime.Today;
    private string _totalGeral = string.Empty;
    private string _contasSelecionadas = "Nenhuma conta";
    private string _valorReceber = "R$ 0,00";
    private string _valorAcrescimos = "R$ 0,00";
    private bool _temSelecao;
    private bool _consultado;
    private bool _consultando;
    private string _qtdEmAberto = string.Empty;
    private int _qtdVencidas;
    private string _valorVencidas = "R$ 0,00";
    private int _qtdAVencer;
    private string _valorAVencer = "R$ 0,00";

    public RecebimentoContasViewModel(DatabaseHelper dbHelper)
    {
        // A null helper is replaced by one built on the path from ApplicationConstants, so _db is
        // never null after construction.
        _db = dbHelper ?? new DatabaseHelper(ApplicationConstants.GetCaminhoBanco());
        // Payment methods are loaded before clients because selecting the first client in
        // CarregarClientes already runs LimparFaturas through the setter.
        CarregarFormasPagamento();
        CarregarClientes();
    }

    public ObservableCollection<ClienteComboItem> Clientes { get; } = new();
    public ObservableCollection<FaturaLinha> Faturas { get; } = new();
    public List<FormaRecebimentoItem> FormasPagamento { get; } = new();

    /// <summary>
    /// Arguments are title, text and an error flag: true for validation, failures and print
    /// warnings, false only for the success notice after a receipt.
    /// </summary>
    public event Action<string, string, bool>? Mensagem;
    /// <summary>
    /// Raised only after the API accepts a payment, so the owner can reload the invoices that were
    /// just settled.
    /// </summary>
    public event Action? RecarregarSolicitado;

    #region Propriedades de Binding

    public ClienteComboItem? ClienteSelecionado
    {
        get => _clienteSelecionado;
        set
        {
            // A new client clears the grid and resets Consultado, so invoices from the previous
            // client are never shown beside the new name; ClienteNome is raised by hand because it
            // is derived.
            if (SetProperty(ref _clienteSelecionado, value)) { OnPropertyChanged(nameof(ClienteNome)); LimparFaturas(); }
        }
    }

    public DateTime DataRecebimento { get => _dataRecebimento; set => SetProperty(ref _dataRecebimento, value); }
    public string TotalGeral { get => _totalGeral; private set => SetProperty(ref _totalGeral, value); }
    public string ContasSelecionadas { get => _contasSelecionadas; private set => SetProperty(ref _contasSelecionadas, value); }
    public string ValorReceber { get => _valorReceber; private set => SetProperty(ref _valorReceber, value); }
    public string ValorAcrescimos { get => _valorAcrescimos; private set => SetProperty(ref _valorAcrescimos, value); }
    public bool TemSelecao { get => _temSelecao; private set => SetProperty(ref _temSelecao, value); }

    public bool TemFaturas
    {
        get => _temFaturas;
        // AguardandoConsulta and SemContas have no backing fields, so each of their inputs raises
        // AvisarEstado when SetProperty reports a change.
        private set { if (SetProperty(ref _temFaturas, value)) AvisarEstado(); }
    }

    /// <summary>
    /// Indica se o cliente já foi consultado (por clique no botão ou pela busca
    /// rápida na lista). Antes da consulta mostra o aviso padrão em azul.
    /// </summary>
    public bool Consultado
    {
        get => _consultado;
        private set { if (SetProperty(ref _consultado, value)) AvisarEstado(); }
    }

    /// <summary>Consulta em andamento — mostra "Consultando, aguarde...".</summary>
    public bool Consultando
    {
        get => _consultando;
        private set { if (SetProperty(ref _consultando, value)) AvisarEstado(); }
    }

    /// <summary>Mensagem azul inicial: ainda não consultado e nada acontecendo.</summary>
    public bool AguardandoConsulta => !Consultado && !Consultando;

    /// <summary>Consultado, concluído e sem nenhuma conta em aberto.</summary>
    public bool SemContas => Consultado && !Consultando && !TemFaturas;

    /// <summary>Resumo das contas em aberto na barra superior.</summary>
    public string QtdEmAberto
    {
        get => _qtdEmAberto;
        private set => SetProperty(ref _qtdEmAberto, value);
    }

    public int QtdVencidas
    {
        get => _qtdVencidas;
        private set => SetProperty(ref _qtdVencidas, value);
    }

    public string ValorVencidas
    {
        get => _valorVencidas;
        private set => SetProperty(ref _valorVencidas, value);
    }

    public int QtdAVencer
    {
        get => _qtdAVencer;
        private set => SetProperty(ref _qtdAVencer, value);
    }

    public string ValorAVencer
    {
        get => _valorAVencer;
        private set => SetProperty(ref _valorAVencer, value);
    }

    public string ClienteNome => ClienteSelecionado?.Nome ?? string.Empty;

    #endregion

    private void AvisarEstado()
    {
        OnPropertyChanged(nameof(AguardandoConsulta));
        OnPropertyChanged(nameof(SemContas));
    }

    private void CarregarFormasPagamento()
    {
        FormasPagamento.Add(new FormaRecebimentoItem { Codigo = "01", Nome = "Dinheiro" });
        FormasPagamento.Add(new FormaRecebimentoItem { Codigo = "02", Nome = "Cheque" });
        FormasPagamento.Add(new FormaRecebimentoItem { Codigo = "03", Nome = "Cartão Crédito" });
        FormasPagamento.Add(new FormaRecebimentoItem { Codigo = "04", Nome = "Cartão Débito" });
        FormasPagamento.Add(new FormaRecebimentoItem { Codigo = "05", Nome = "PIX" });
        FormasPagamento.Add(new FormaRecebimentoItem { Codigo = "10", Nome = "Vale Alimentação" });
        FormasPagamento.Add(new FormaRecebimentoItem { Codigo = "11", Nome = "Vale Refeição" });
        FormasPagamento.Add(new FormaRecebimentoItem { Codigo = "99", Nome = "Outros" });
    }

    private void CarregarClientes()
    {
        try
        {
            // A null result from the database is treated as an empty list, leaving no client
            // selected.
            _clientes = _db.ObterClientes() ?? new List<Cliente>();
            Clientes.Clear();

            foreach (var c in _clientes)
            {
                // RazaoSocial wins when present; otherwise NomeFantasia is used, or an empty
                // string when both are missing.
                var nome = string.IsNullOrWhiteSpace(c.RazaoSocial) ? c.NomeFantasia ?? "" : c.RazaoSocial;
                Clientes.Add(new ClienteComboItem
                {
                    Id = c.Id,
                    Nome = nome,
                    CpfCnpj = c.CpfCnpj ?? ""
                });
            }

            // Selecting the first client goes through the property setter, which also runs
            // LimparFaturas and leaves the window waiting for a query.
            if (Clientes.Count > 0)
                ClienteSelecionado = Clientes[0];
        }
        catch (Exception ex)
        {
            Mensagem?.Invoke("Erro", $"Erro ao carregar clientes: {ex.Message}", true);
        }
    }

    private void LimparFaturas()
    {
        _faturasAtuais.Clear();
        Faturas.Clear();
        TotalGeral = string.Empty;
        QtdEmAberto = string.Empty;
        QtdVencidas = 0;
        // Zero is formatted with the same pt-BR currency format as real totals, giving "R$ 0,00".
        ValorVencidas = 0m.ToString("C", PtBR);
        QtdAVencer = 0;
        ValorAVencer = 0m.ToString("C", PtBR);
        TemFaturas = false;
        Consultado = false;
        // An empty selection resets the footer counters, since any previously selected rows are
        // gone.
        AtualizarSelecao(new List<FaturaLinha>());
    }

    /// <summary>
    /// Called by the view whenever the grid selection changes. Example: two rows with ValorReceber
    /// 10.00 and 15.50 give "2 contas" and "R$ 25,50", and TemSelecao becomes true.
    /// </summary>
    public void AtualizarSelecao(IReadOnlyCollection<FaturaLinha> selecionadas)
    {
        var qtd = selecionadas.Count;
        ContasSelecionadas = qtd switch
        {
            0 => "Nenhuma conta",
            1 => "1 conta",
            _ => $"{qtd} contas"
        };
        ValorReceber = selecionadas.Sum(x => x.F.ValorReceber).ToString("C", PtBR);
        ValorAcrescimos = selecionadas.Sum(x => x.F.ValorJuros + x.F.ValorMulta).ToString("C", PtBR);
        TemSelecao = qtd > 0;
    }

    /// <summary>
    /// Rows are split by Vencida only, so rows due today and rows with an unreadable date both fall
    /// into the "a vencer" totals.
    /// </summary>
    private void AtualizarIndicadores()
    {
        var todas = Faturas.ToList();
        var vencidas = todas.Where(l => l.Vencida).ToList();
        var naoVencidas = todas.Where(l => !l.Vencida).ToList();

        QtdEmAberto = todas.Count switch
        {
            0 => "Nenhuma conta",
            1 => "1 conta em aberto",
            _ => $"{todas.Count} contas em aberto"
        };
        QtdVencidas = vencidas.Count;
        ValorVencidas = vencidas.Sum(l => l.F.ValorReceber).ToString("C", PtBR);
        QtdAVencer = naoVencidas.Count;
        ValorAVencer = naoVencidas.Sum(l => l.F.ValorReceber).ToString("C", PtBR);
    }

    /// <summary>
    /// Consulta as faturas no servidor, persiste em SQLite e preenche a grade.
    /// </summary>
    public async Task ConsultarAsync()
    {
        // Ids of zero or below are rejected before any network call.
        if (ClienteSelecionado == null || ClienteSelecionado.Id <= 0)
        {
            Mensagem?.Invoke("Validação", "Selecione um cliente válido (não use Consumidor Final).", true);
            return;
        }
        // Re-entrancy guard: a second click while a query is running is ignored without a message.
        if (Consultando) return;

        Consultando = true;
        (string Titulo, string Texto)? falha = null;

        try
        {
            // The selected client is captured before the await so the response can be checked
            // against the selection that started it.
            var cliente = ClienteSelecionado;
            var api = new ApiClient();
            var response = await api.GetFaturasClienteAsync(cliente.Id);

            // The selection may have changed while waiting; the answer then belongs to another client.
            if (!ReferenceEquals(ClienteSelecionado, cliente)) return;

            if (response == null)
            {
                // The API returned no body; the stored HTTP status picks the message, e.g. null
                // means no connection and 502 matches ">= 500" and gives "Erro no servidor".
                falha = MensagemFalhaConsulta(api.UltimoStatusFaturas);
                LimparFaturas();
                return;
            }

            // The grand total is taken from the server response, not summed from the rows.
            TotalGeral = response.TotalGeral.ToString("C", PtBR);

            // Response DTOs become entities; ClienteId prefers the id echoed by the server over
            // the selected one, and a null Contas list becomes empty rather than failing.
            _faturasAtuais = response.Contas?.Select(c => new FaturaCliente
            {
                Id = c.Id,
                ClienteId = response.Cliente?.Id ?? cliente.Id,
                Descricao = c.Descricao,
                Referencia = c.Referencia,
                DataVencimento = c.DataVencimento,
                ValorIntegral = c.ValorIntegral,
                ValorJuros = c.ValorJuros,
                ValorMulta = c.ValorMulta,
                ValorReceber = c.ValorReceber,
                TipoPagamento = c.TipoPagamento,
                TipoPagamentoLabel = c.TipoPagamentoLabel
            }).ToList() ?? new List<FaturaCliente>();

            // The fetched list is saved before the grid is filled, so a database error lands in
            // the catch and clears the grid.
            _db.SalvarFaturasCliente(cliente.Id, _faturasAtuais);

            // Sorting by due date ascending puts overdue invoices before upcoming ones, and
            // DateTime.MaxValue pushes rows without a readable date to the end.
            Faturas.Clear();
            // Vencidas primeiro, depois A vencer — cada grupo por mais antigo.
            foreach (var f in _faturasAtuais
                         .OrderBy(f => FaturaLinha.LerData(f.DataVencimento) ?? DateTime.MaxValue))
                Faturas.Add(new FaturaLinha(f, PtBR));

            TemFaturas = _faturasAtuais.Count > 0;
            Consultado = true;
            AtualizarIndicadores();
            // The grid has new rows, so any earlier selection totals are reset.
            AtualizarSelecao(new List<FaturaLinha>());
        }
        catch (Exception ex)
        {
            // An exception takes the same path as an API failure: the grid is cleared and the
            // message is raised in finally.
            falha = ("Erro", $"Erro ao consultar faturas: {ex.Message}");
            LimparFaturas();
        }
        finally
        {
            // Consultando is cleared before the message is raised, so the window state is settled
            // when it appears; a stale response returns early with falha unset and raises nothing.
            Consultando = false;
            if (falha != null)
                Mensagem?.Invoke(falha.Value.Titulo, falha.Value.Texto, true);
        }
    }

    /// <summary>Mensagem amigável conforme o status retornado pela API.</summary>
    private static (string Titulo, string Texto) MensagemFalhaConsulta(int? status) => status switch
    {
        null => ("Sem conexão", "Não foi possível falar com o servidor. Verifique a internet e a configuração da API."),
        401 => ("Acesso negado", "O servidor recusou o token do PDV. Confira o token em Configurações → API."),
        403 => ("Sem permissão", "O token do PDV não tem permissão para Contas a receber (HTTP 403). " +
                                 "Na retaguarda, em Config. API, edite o token e marque Contas a receber → Ler e Criar."),
        404 => ("Não encontrado", "O servidor não reconheceu a consulta de contas a receber (HTTP 404). Verifique se a retaguarda está atualizada."),
        >= 500 => ("Erro no servidor", $"O servidor teve um erro ao consultar as contas (HTTP {status}). Tente novamente em instantes."),
        _ => ("Aviso", $"Não foi possível obter as faturas do cliente (HTTP {status}).")
    };

    public async Task ReceberAsync(List<FaturaLinha> selecionadas, FormaRecebimentoItem? forma)
    {
        // A null or empty selection is rejected before any request is built.
        if (selecionadas is null || selecionadas.Count == 0)
        {
            Mensagem?.Invoke("Aviso", "Selecione ao menos uma conta na grade para receber.", true);
            return;
        }

        var usuarioId = Sessao.UsuarioID > 0 ? Sessao.UsuarioID : 2;
        var dataRecebimento = DataRecebimento.ToString("yyyy-MM-dd");
        // With no payment method chosen, the first entry of the fixed list is used for both the
        // code sent and the receipt name.
        var tipoCodigo = forma?.Codigo ?? "01";
        var tipoNome = forma?.Nome ?? "Dinheiro";
        var faturas = selecionadas.Select(x => x.F).ToList();

        var pagamentos = faturas
            .Select(f => new ContasReceberReceiveItem
            {
                ContaId = f.Id,
                ValorRecebido = f.ValorReceber.ToString("0.00", PtBR).Replace(".", ","),
                DataRecebimento = dataRecebimento,
                TipoPagamento = tipoCodigo
            })
            .ToList();

        var request = new ContasReceberReceiveRequest
        {
            UsuarioId = usuarioId,
            Pagamentos = pagamentos
        };

        try
        {
            var api = new ApiClient();
            var (ok, msg) = await api.PostContasReceberReceiveAsync(request);

            if (ok)
            {
                // The receipt is printed before the success notice; printing catches its own
                // errors, so a printer failure shows a warning but the payment still counts as
                // registered.
                ImprimirRecibo(faturas, tipoNome);
                Mensagem?.Invoke("Recebimento", msg, false);
                RecarregarSolicitado?.Invoke();
            }
            else
            {
                // On rejection nothing is printed and no reload is requested, leaving the grid as
                // it was.
                Mensagem?.Invoke("Erro", $"Erro ao registrar recebimento:\n{msg}", true);
            }
        }
        catch (Exception ex)
        {
            Mensagem?.Invoke("Erro", $"Erro: {ex.Message}", true);
        }
    }

    private void ImprimirRecibo(List<FaturaCliente> faturas, string tipoPagamentoNome)
    {
        try
        {
            var clienteNome = ClienteSelecionado?.Nome ?? "";
            // The receipt has one line per invoice, each at quantity 1, and one payment line equal
            // to the total, with no change due.
            var total = faturas.Sum(f => f.ValorReceber);
            var dto = new CupomNaoFiscalDTO
            {
                Titulo = "Recibo de Recebimento",
                CodigoVenda = "RECEBIMENTO",
                DataVenda = DataRecebimento,
                Total = total,
                ClienteNome = clienteNome,
                Troco = 0m,
                Itens = faturas.Select(f => new CupomNaoFiscalItemDTO
                {
                    ProdutoId = f.Id,
                    ProdutoNome = !string.IsNullOrWhiteSpace(f.Descricao) ? f.Descricao : $"Conta #{f.Id}",
                    Quantidade = 1m,
                    ValorUnitario = f.ValorReceber,
                    Subtotal = f.ValorReceber
                }).ToList(),
                Pagamentos = new List<CupomNaoFiscalPagamentoDTO>
                {
                    new CupomNaoFiscalPagamentoDTO
                    {
                        TipoPagamentoNome = tipoPagamentoNome,
                        Valor = total
                    }
                }
            };

            // Printer settings are read from the decrypted appsettings.json in the data directory;
            // if the file is absent an empty JSON object is used, so the configuration still
            // builds.
            var appSettingsPath = System.IO.Path.Combine(ApplicationConstants.GetDataDirectory(), "appsettings.json");
            string json = System.IO.File.Exists(appSettingsPath)
                ? AppSettingsManager.GetDecryptedJsonContent()
                : "{}";

            // The JSON text is loaded from an in-memory stream because it comes decrypted as a
            // string rather than from a file path.
            var configuration = new ConfigurationBuilder()
                .AddJsonStream(new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes(json)))
                .Build();

            var cupomService = new CupomNaoFiscalService(_db, configuration);
            cupomService.Imprimir(dto);
        }
        catch (Exception ex)
        {
            Mensagem?.Invoke("Aviso de Impressão",
                $"Recebimento registrado com sucesso, porém ocorreu um erro ao imprimir o recibo:\n{ex.Message}",
                true);
        }
    }

    /// <summary>
    /// Static readonly fields are set up before any instance exists, so the constructor's call
    /// chain into LimparFaturas can already use this culture.
    /// </summary>
    private static readonly CultureInfo PtBR = CultureInfo.GetCultureInfo("pt-BR");
}
