/*
 * Holds the state behind a quote form: the customer list, the product lines, the payment
 * installments and the discount and surcharge totals. The view calls InicializarAsync first, which
 * loads customers from the API and, when an existing quote was passed in, copies its fields into
 * the form. SalvarAsync writes the quote, its items and its installments to SQLite in one
 * transaction, then starts a background push to the API without waiting for it. A row stays marked
 * unsynchronized (sincronizado = 0) until the API accepts it, so SincronizarPendentesAsync can
 * retry every pending row later.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Microsoft.Data.Sqlite;
using PDV.Core.Domain.Entities;
using PDV.Core.Infrastructure.Data;

namespace PDV.Desktop.Wpf;

public class NovoOrcamentoViewModel : ObservableObject
{
    private readonly ApiClient _api;
    private readonly DatabaseHelper _db;
    /// <summary>
    /// The quote being edited, or null for a new one; when set, its Id and CreatedAt are kept on
    /// save.
    /// </summary>
    private readonly OrcamentoLocal? _orcamentoExistente;
    /// <summary>
    /// Used only to turn the stored discount and surcharge into comma-decimal text when editing, so
    /// 10.5 shows as "10,50".
    /// </summary>
    private static readonly CultureInfo PtBR = CultureInfo.GetCultureInfo("pt-BR");

    public ObservableCollection<OrcamentoClienteItem> Clientes { get; } = new();
    public ObservableCollection<ItemOrcamentoLinha> Itens { get; } = new();
    public ObservableCollection<FaturaOrcamentoLinha> Faturas { get; } = new();

    /// <summary>
    /// Each entry is "code-label"; AdicionarParcela keeps only the part before the first '-', so
    /// "17-PIX" is stored as "17".
    /// </summary>
    public List<string> TiposPagamento { get; } =
    [
        "01-Dinheiro", "03-Cartão Crédito", "04-Cartão Débito",
        "17-PIX", "05-Crediário", "15-Boleto", "99-Outros"
    ];

    private readonly bool _editando;

    public NovoOrcamentoViewModel(ApiClient api, DatabaseHelper dbHelper,
                                  OrcamentoLocal? orcamentoExistente = null)
    {
        _api = api;
        _db = dbHelper;
        _orcamentoExistente = orcamentoExistente;
        // Fixed at construction: passing an existing quote switches loading and saving to update
        // mode for this instance's whole life.
        _editando = orcamentoExistente != null;
    }

    /// <summary>
    /// Arguments are a title, a message text and a flag; every call in this class passes true.
    /// </summary>
    public event Action<string, string, bool>? Mensagem;
    /// <summary>
    /// Raised only after the local save commits, not after the API sync.
    /// </summary>
    public event Action? Salvo;

    // ── Propriedades ──
    private OrcamentoClienteItem? _clienteSelecionado;
    public OrcamentoClienteItem? ClienteSelecionado
    {
        get => _clienteSelecionado;
        set => SetProperty(ref _clienteSelecionado, value);
    }

    private string _observacao = string.Empty;
    public string Observacao { get => _observacao; set => SetProperty(ref _observacao, value); }

    private string _desconto = "0,00";
    /// <summary>
    /// RecalcularTotais runs only when SetProperty reports a real change, so setting the same text
    /// twice does not recompute the labels.
    /// </summary>
    public string Desconto { get => _desconto; set { if (SetProperty(ref _desconto, value)) RecalcularTotais(); } }

    private string _acrescimo = "0,00";
    public string Acrescimo { get => _acrescimo; set { if (SetProperty(ref _acrescimo, value)) RecalcularTotais(); } }

    /// <summary>
    /// Kept as "yyyy-MM-dd" text and copied unchanged into each new installment and into the
    /// vencimento column.
    /// </summary>
    private string _vencimento = DateTime.Today.ToString("yyyy-MM-dd");
    public string Vencimento { get => _vencimento; set => SetProperty(ref _vencimento, value); }

    private string _valorParcela = "0,00";
    public string ValorParcela { get => _valorParcela; set => SetProperty(ref _valorParcela, value); }

    private string _tipoPagamentoSelecionado = "01-Dinheiro";
    public string TipoPagamentoSelecionado
    {
        get => _tipoPagamentoSelecionado;
        set => SetProperty(ref _tipoPagamentoSelecionado, value);
    }

    public bool Editando => _editando;

    private string _subtotalLabel = "R$ 0,00";
    public string SubtotalLabel { get => _subtotalLabel; private set => SetProperty(ref _subtotalLabel, value); }

    private string _totalLabel = "R$ 0,00";
    public string TotalLabel { get => _totalLabel; private set => SetProperty(ref _totalLabel, value); }

    // ── Inicialização ──
    public async Task InicializarAsync()
    {
        try
        {
            // A null result from the API is treated as an empty list, so the form opens with no
            // customers instead of failing.
            var lista = await _api.BuscarClientesAsync() ?? new();
            Clientes.Clear();
            foreach (var c in lista)
                Clientes.Add(new OrcamentoClienteItem(c));

            // Must run after Clientes is filled, because the customer selection looks the existing
            // quote's customer up in that list.
            if (_editando)
                PreencherCamposEdicao();
            // Needed even though the Desconto and Acrescimo setters already recalculated: the
            // items are added to Itens after those setters run, so only this call includes them in
            // the subtotal.
            RecalcularTotais();
        }
        catch (Exception ex)
        {
            Mensagem?.Invoke("Erro", $"Erro ao carregar clientes: {ex.Message}", true);
        }
    }

    /// <summary>
    /// If the saved ClienteId is not among the loaded customers, FirstOrDefault yields null,
    /// nothing is selected, and a later save writes a null cliente_id.
    /// </summary>
    private void PreencherCamposEdicao()
    {
        // Seleciona cliente
        ClienteSelecionado = Clientes.FirstOrDefault(c => c.Cliente.Id == _orcamentoExistente!.ClienteId);

        // Preenche campos
        Observacao = _orcamentoExistente!.Observacao ?? string.Empty;
        // Setting through the property triggers RecalcularTotais; the pt-BR "F2" text such as
        // "12,50" is read back later by swapping the comma for a dot.
        Desconto = _orcamentoExistente.Desconto.ToString("F2", PtBR);
        Acrescimo = _orcamentoExistente.Acrescimo.ToString("F2", PtBR);

        // Carrega itens
        foreach (var it in _orcamentoExistente.Itens)
        {
            // Each stored item becomes an editable line; a missing unit falls back to "UN", as in
            // AdicionarItem.
            Itens.Add(new ItemOrcamentoLinha
            {
                ProdutoId = it.ProdutoId,
                ProdutoNome = it.ProdutoNome,
                Unidade = it.ProdutoUnidade ?? "UN",
                Quantidade = it.Quantidade,
                ValorUnitario = it.ValorUnitario,
                Desconto = it.Desconto
            });
        }

        // Carrega faturas
        foreach (var f in _orcamentoExistente.Faturas)
        {
            // Installments are copied as they are; their values are not checked against the quote
            // total here.
            Faturas.Add(new FaturaOrcamentoLinha
            {
                TipoPagamento = f.TipoPagamento,
                Vencimento = f.DataVencimento,
                Valor = f.Valor
            });
        }
    }

    // ── Itens ──
    public void AdicionarItem(Produto produto, decimal qtd)
    {
        // The product's price is held as text and parsed with the invariant culture; when parsing
        // fails the line is added at a unit price of 0 rather than rejected.
        decimal valor = decimal.TryParse(produto.ValorUnitario,
            System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0;
        Itens.Add(new ItemOrcamentoLinha
        {
            ProdutoId = produto.Id,
            ProdutoNome = produto.Nome,
            Unidade = produto.Unidade ?? "UN",
            Quantidade = qtd,
            ValorUnitario = valor,
            Desconto = 0
        });
        // The labels are recomputed on every add, because the item collection changing does not
        // update them on its own.
        RecalcularTotais();
    }

    public void RemoverItem(ItemOrcamentoLinha item)
    {
        // Removal is by reference; an item that is not in the list leaves the collection
        // unchanged, but the totals are still recomputed.
        Itens.Remove(item);
        RecalcularTotais();
    }

    // ── Parcelas ──
    public void AdicionarParcela()
    {
        // A null selection falls back to cash; e.g. "03-Cartão Crédito" splits into "03" and
        // "Cartão Crédito" and only "03" is kept.
        var tipoPag = (TipoPagamentoSelecionado ?? "01-Dinheiro").Split('-')[0];

        // Comma is swapped for a dot before an invariant parse, so "150,00" becomes 150.00; text
        // that fails to parse, or any value of zero or less, falls through to the suggested
        // remainder.
        if (!decimal.TryParse((ValorParcela ?? "0").Replace(',', '.'),
            NumberStyles.Any, CultureInfo.InvariantCulture, out var vParcela) || vParcela <= 0)
        {
            // Sugere o valor restante automático
            var jaLançado = Faturas.Sum(f => f.Valor);
            // Example: total 200, installments already entered 120 and 50, so the remainder is 200
            // − 170 = 30; when the installments already exceed the total, Math.Max clamps the
            // value to 0, so a zero installment can be added.
            vParcela = Math.Max(0, CalcularTotal() - jaLançado);
        }

        Faturas.Add(new FaturaOrcamentoLinha
        {
            TipoPagamento = tipoPag,
            Vencimento = Vencimento,
            Valor = vParcela
        });
        // The field is cleared so the next click suggests the remainder again unless the user
        // types a value.
        ValorParcela = "0,00";
    }

    /// <summary>
    /// Totals are not recomputed because they depend only on items, discount and surcharge, not on
    /// installments.
    /// </summary>
    public void RemoverFatura(FaturaOrcamentoLinha f) => Faturas.Remove(f);

    /// <summary>
    /// Uses the same formula as RecalcularTotais but returns the number instead of setting labels;
    /// only AdicionarParcela uses it.
    /// </summary>
    private decimal CalcularTotal()
    {
        // Each line adds quantity times unit price minus that line's own discount, e.g. 3 × 10.00
        // − 2.00 = 28.00.
        var sub = Itens.Sum(i => i.Quantidade * i.ValorUnitario - i.Desconto);
        decimal.TryParse((Desconto ?? "0").Replace(',', '.'),
            NumberStyles.Any, CultureInfo.InvariantCulture, out var desc);
        decimal.TryParse((Acrescimo ?? "0").Replace(',', '.'),
            NumberStyles.Any, CultureInfo.InvariantCulture, out var acre);
        // Discount or surcharge text that fails to parse leaves its out value at 0, so bad input
        // drops that adjustment instead of throwing.
        return sub - desc + acre;
    }

    /// <summary>
    /// Called from the Desconto and Acrescimo setters and after any item change to keep both labels
    /// current.
    /// </summary>
    public void RecalcularTotais()
    {
        decimal sub = Itens.Sum(i => i.Quantidade * i.ValorUnitario - i.Desconto);
        decimal.TryParse((Desconto ?? "0").Replace(',', '.'),
            NumberStyles.Any, CultureInfo.InvariantCulture, out var desc);
        decimal.TryParse((Acrescimo ?? "0").Replace(',', '.'),
            NumberStyles.Any, CultureInfo.InvariantCulture, out var acre);
        // Example: items 2 × 10.00 − 1.00 = 19.00, Desconto "5,00" → 5, Acrescimo "2,50" → 2.5,
        // total 19 − 5 + 2.5 = 16.50.
        decimal total = sub - desc + acre;
        // The interpolated "F2" uses the current thread culture, not PtBR, so the decimal
        // separator follows the machine's settings.
        SubtotalLabel = $"R$ {sub:F2}";
        TotalLabel = $"R$ {total:F2}";
    }

    // ── Salvar ──
    public async Task<bool> SalvarAsync()
    {
        // A quote with no items is rejected before anything is written; customer and installments
        // may still be empty.
        if (Itens.Count == 0)
        {
            Mensagem?.Invoke("Atenção", "Adicione ao menos um produto ao orçamento.", true);
            return false;
        }

        decimal.TryParse((Desconto ?? "0").Replace(',', '.'),
            NumberStyles.Any, CultureInfo.InvariantCulture, out var desc);
        decimal.TryParse((Acrescimo ?? "0").Replace(',', '.'),
            NumberStyles.Any, CultureInfo.InvariantCulture, out var acre);
        // The stored total is built from each line's Subtotal with the same discount and surcharge
        // parsing as RecalcularTotais.
        var valorTotal = Itens.Sum(i => i.Subtotal) - desc + acre;

        // Sincronizado = 0 marks the row as pending for the API, both for new rows and for edited
        // ones.
        var orcamento = new OrcamentoLocal
        {
            EmpresaId = Sessao.WebEmpId,
            ClienteId = ClienteSelecionado?.Cliente.Id,
            UsuarioId = Sessao.UsuarioID,
            Observacao = Observacao,
            ValorTotal = valorTotal,
            Desconto = desc,
            Acrescimo = acre,
            Rascunho = 0,
            Status = 0,
            Sincronizado = 0,
            CreatedAt = DateTime.Now,
            UpdatedAt = DateTime.Now
        };

        try
        {
            int orcamentoId;

            if (_editando)
            {
                // Editing keeps the local row identity and its original creation time; the
                // insert-only fields are not rewritten by the UPDATE.
                orcamento.Id = _orcamentoExistente!.Id;
                orcamento.CreatedAt = _orcamentoExistente.CreatedAt;
                orcamentoId = await SalvarOrcamentoLocalAsync(orcamento, atualizar: true);
            }
            else
            {
                orcamentoId = await SalvarOrcamentoLocalAsync(orcamento, atualizar: false);
            }

            // Sincronizacao em background (nao bloqueia a UI)
            _ = Task.Run(async () => await SincronizarOrcamentoAsync(_api, _db, orcamentoId));

            // Raised as soon as the local commit returns, while the API sync may still be running
            // or may later fail.
            Salvo?.Invoke();
            return true;
        }
        catch (Exception ex)
        {
            Mensagem?.Invoke("Erro", $"Erro ao salvar orçamento: {ex.Message}", true);
            return false;
        }
    }

    private async Task<int> SalvarOrcamentoLocalAsync(OrcamentoLocal orcamento, bool atualizar)
    {
        // Each call opens its own connection, so the transaction covers only this save.
        await using var connection = new SqliteConnection(_db.GetConnectionString());
        await connection.OpenAsync();
        // The header, its deleted children and its reinserted children all commit together or not
        // at all.
        await using var transaction = connection.BeginTransaction();

        try
        {
            // One timestamp is shared by the header update and every child row written in this
            // save.
            var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            int orcamentoId;
            if (atualizar)
            {
                var cmd = connection.CreateCommand();
                cmd.Transaction = transaction;
                // Leaves empresa_id, created_at, local_id and codigo untouched, so an
                // already-synced quote keeps its API id and the next sync updates it; sincronizado
                // is reset to 0, which queues it again.
                cmd.CommandText = @"
                    UPDATE orcamentos SET cliente_id=$cliente_id, usuario_id=$usuario_id,
                        valor_total=$valor_total, desconto=$desconto, acrescimo=$acrescimo,
                        observacao=$observacao, sincronizado=$sincronizado, updated_at=$updated_at
                    WHERE id=$id";
                cmd.Parameters.AddWithValue("$cliente_id",   orcamento.ClienteId  ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("$usuario_id",   orcamento.UsuarioId  ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("$valor_total",  orcamento.ValorTotal);
                cmd.Parameters.AddWithValue("$desconto",     orcamento.Desconto);
                cmd.Parameters.AddWithValue("$acrescimo",    orcamento.Acrescimo);
                cmd.Parameters.AddWithValue("$observacao",   orcamento.Observacao);
                cmd.Parameters.AddWithValue("$sincronizado", orcamento.Sincronizado);
                cmd.Parameters.AddWithValue("$updated_at",   now);
                cmd.Parameters.AddWithValue("$id",           orcamento.Id);
                await cmd.ExecuteNonQueryAsync();

                orcamentoId = orcamento.Id;

                // Children are replaced instead of diffed: every old item and installment is
                // deleted here and the current lists are inserted below.
                var delItens = connection.CreateCommand();
                delItens.Transaction = transaction;
                delItens.CommandText = "DELETE FROM item_orcamentos WHERE orcamento_id=$oid";
                delItens.Parameters.AddWithValue("$oid", orcamentoId);
                await delItens.ExecuteNonQueryAsync();

                var delFats = connection.CreateCommand();
                delFats.Transaction = transaction;
                delFats.CommandText = "DELETE FROM fatura_orcamentos WHERE orcamento_id=$oid";
                delFats.Parameters.AddWithValue("$oid", orcamentoId);
                await delFats.ExecuteNonQueryAsync();
            }
            else
            {
                var cmd = connection.CreateCommand();
                cmd.Transaction = transaction;
                cmd.CommandText = @"
                    INSERT INTO orcamentos (empresa_id, cliente_id, usuario_id, valor_total, desconto, acrescimo,
                        observacao, rascunho, status, sincronizado, created_at, updated_at)
                    VALUES ($empresa_id,$cliente_id,$usuario_id,$valor_total,$desconto,$acrescimo,
                        $observacao,$rascunho,$status,$sincronizado,$created_at,$updated_at)";
                cmd.Parameters.AddWithValue("$empresa_id",   orcamento.EmpresaId);
                cmd.Parameters.AddWithValue("$cliente_id",   orcamento.ClienteId   ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("$usuario_id",   orcamento.UsuarioId   ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("$valor_total",  orcamento.ValorTotal);
                cmd.Parameters.AddWithValue("$desconto",     orcamento.Desconto);
                cmd.Parameters.AddWithValue("$acrescimo",    orcamento.Acrescimo);
                cmd.Parameters.AddWithValue("$observacao",   orcamento.Observacao);
                cmd.Parameters.AddWithValue("$rascunho",     orcamento.Rascunho);
                cmd.Parameters.AddWithValue("$status",       orcamento.Status);
                cmd.Parameters.AddWithValue("$sincronizado", orcamento.Sincronizado);
                cmd.Parameters.AddWithValue("$created_at",   orcamento.CreatedAt?.ToString("yyyy-MM-dd HH:mm:ss"));
                cmd.Parameters.AddWithValue("$updated_at",   orcamento.UpdatedAt?.ToString("yyyy-MM-dd HH:mm:ss"));
                await cmd.ExecuteNonQueryAsync();

                // last_insert_rowid is per connection, so it must run on this same connection
                // right after the INSERT to return the new quote's id.
                var getId = connection.CreateCommand();
                getId.Transaction = transaction;
                getId.CommandText = "SELECT last_insert_rowid();";
                var result = await getId.ExecuteScalarAsync();
                orcamentoId = Convert.ToInt32(result);
            }

            // Items (ambos os casos inserem os itens atuais — para atualização, os antigos já foram removidos)
            foreach (var it in Itens)
            {
                var itCmd = connection.CreateCommand();
                itCmd.Transaction = transaction;
                itCmd.CommandText = @"
                    INSERT INTO item_orcamentos (orcamento_id, produto_id, quantidade, valor, observacao, cfop, created_at, updated_at)
                    VALUES ($orcamento_id,$produto_id,$quantidade,$valor,$observacao,$cfop,$created_at,$updated_at)";
                // Only product, quantity and unit price come from the line; observation is stored
                // empty and cfop as 0.
                itCmd.Parameters.AddWithValue("$orcamento_id", orcamentoId);
                itCmd.Parameters.AddWithValue("$produto_id",   it.ProdutoId);
                itCmd.Parameters.AddWithValue("$quantidade",   it.Quantidade);
                itCmd.Parameters.AddWithValue("$valor",        it.ValorUnitario);
                itCmd.Parameters.AddWithValue("$observacao",   string.Empty);
                itCmd.Parameters.AddWithValue("$cfop",         0);
                itCmd.Parameters.AddWithValue("$created_at",   now);
                itCmd.Parameters.AddWithValue("$updated_at",   now);
                await itCmd.ExecuteNonQueryAsync();
            }

            // Faturas
            foreach (var f in Faturas)
            {
                var fatCmd = connection.CreateCommand();
                fatCmd.Transaction = transaction;
                fatCmd.CommandText = @"
                    INSERT INTO fatura_orcamentos (orcamento_id, valor_parcela, tipo_pagamento, vencimento, created_at, updated_at)
                    VALUES ($orcamento_id,$valor_parcela,$tipo_pagamento,$vencimento,$created_at,$updated_at)";
                // Each installment row takes its type code, due-date text and amount straight from
                // the form line.
                fatCmd.Parameters.AddWithValue("$orcamento_id",   orcamentoId);
                fatCmd.Parameters.AddWithValue("$valor_parcela",  f.Valor);
                fatCmd.Parameters.AddWithValue("$tipo_pagamento", f.TipoPagamento);
                fatCmd.Parameters.AddWithValue("$vencimento",     f.Vencimento);
                fatCmd.Parameters.AddWithValue("$created_at",     now);
                fatCmd.Parameters.AddWithValue("$updated_at",     now);
                await fatCmd.ExecuteNonQueryAsync();
            }

            // The id is returned only after commit, so the background sync always reads fully
            // written data.
            transaction.Commit();
            return orcamentoId;
        }
        catch
        {
            // Any failure undoes every partial write, and rethrowing lets SalvarAsync show the
            // error.
            transaction.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Reads the quote back from SQLite rather than from the form, so the same method serves fresh
    /// saves and retries; every failure is only written to the console and leaves sincronizado at
    /// 0.
    /// </summary>
    private static async Task SincronizarOrcamentoAsync(ApiClient api, DatabaseHelper db, int orcamentoId)
    {
        try
        {
            // Busca o orcamento local com todos os dados
            var orcamento = await BuscarOrcamentoLocalAsync(db, orcamentoId);
            // A missing row, e.g. one deleted before the background task ran, is skipped silently.
            if (orcamento == null)
                return;

            // Cria request para API
            var request = new OrcamentoRequest
            {
                EmpresaId = orcamento.EmpresaId,
                ClienteId = orcamento.ClienteId,
                UsuarioId = orcamento.UsuarioId,
                NaturezaId = orcamento.NaturezaId,
                Observacao = orcamento.Observacao,
                Total = orcamento.ValorTotal,
                Desconto = orcamento.Desconto,
                Acrescimo = orcamento.Acrescimo,
                Itens = orcamento.Itens.Select(i => new ItemOrcamentoRequest
                {
                    ProdutoId = i.ProdutoId,
                    Quantidade = i.Quantidade,
                    ValorUnitario = i.Valor,
                    Desconto = 0
                }).ToList(),
                Fatura = orcamento.Faturas.Select(f => new FaturaOrcamentoRequest
                {
                    TipoPagamento = f.TipoPagamento,
                    DataVencimento = f.Vencimento,
                    Valor = f.ValorParcela
                }).ToList()
            };

            // Envia para API (atualiza se já sincronizado, cria se novo)
            if (orcamento.LocalId != null && orcamento.LocalId > 0)
            {
                // Já sincronizado - atualiza na API
                var (sucessoAtualiza, mensagemAtualiza) = await api.AtualizarOrcamentoAsync(orcamento.LocalId.Value, request);

                // On a failed update the row is not marked, so it stays pending and
                // SincronizarPendentesAsync retries it.
                if (!sucessoAtualiza)
                {
                    System.Console.WriteLine($"Erro ao atualizar orçamento {orcamentoId}: {mensagemAtualiza}");
                    return;
                }

                // Marks the row synced again, keeping the API id and code it already had.
                await MarcarOrcamentoSincronizadoAsync(db, orcamentoId, orcamento.LocalId.Value, orcamento.Codigo);
            }
            else
            {
                // Novo - cria na API
                var (sucesso, orcamentoApi, mensagem) = await api.CriarOrcamentoAsync(request);

                // On success the API's numeric id goes into local_id, which later sends edits down
                // the update branch instead of creating a duplicate.
                if (sucesso && orcamentoApi != null)
                {
                    // Marca como sincronizado no SQLite e guarda o ID numerico da API em local_id (pai)
                    await MarcarOrcamentoSincronizadoAsync(db, orcamentoId, orcamentoApi.Id, orcamentoApi.NumeroFormatado);
                }
                else
                {
                    System.Console.WriteLine($"Erro ao sincronizar orçamento {orcamentoId}: {mensagem}");
                }
            }
        }
        catch (Exception ex)
        {
            // Catches exceptions so the fire-and-forget task started by SalvarAsync never throws
            // unobserved.
            System.Console.WriteLine($"Erro ao sincronizar orçamento {orcamentoId}: {ex.Message}");
        }
    }

    /// <summary>
    /// Runs the pending rows one at a time in id order; a failing row is logged and does not stop
    /// the ones after it.
    /// </summary>
    public static async Task SincronizarPendentesAsync(ApiClient api, DatabaseHelper db)
    {
        var ids = await ObterIdsPendentesAsync(db);
        foreach (var id in ids)
        {
            await SincronizarOrcamentoAsync(api, db, id);
        }
    }

    private static async Task<List<int>> ObterIdsPendentesAsync(DatabaseHelper db)
    {
        var ids = new List<int>();
        await using var connection = new SqliteConnection(db.GetConnectionString());
        await connection.OpenAsync();
        var cmd = connection.CreateCommand();
        // Only the id is read; each row is loaded in full later by BuscarOrcamentoLocalAsync.
        cmd.CommandText = "SELECT id FROM orcamentos WHERE sincronizado = 0 ORDER BY id";
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
            ids.Add(reader.GetInt32(0));
        return ids;
    }

    /// <summary>
    /// Returns null when the id has no row; otherwise fills the header and then loads items and
    /// installments on separate connections.
    /// </summary>
    private static async Task<OrcamentoLocal?> BuscarOrcamentoLocalAsync(DatabaseHelper db, int id)
    {
        await using var connection = new SqliteConnection(db.GetConnectionString());
        await connection.OpenAsync();

        var cmd = connection.CreateCommand();
        cmd.CommandText = @"
            SELECT id, empresa_id, cliente_id, usuario_id, valor_total, desconto, acrescimo,
                   observacao, rascunho, status, sincronizado, created_at, updated_at, codigo, local_id
            FROM orcamentos WHERE id=$id";
        cmd.Parameters.AddWithValue("$id", id);

        await using var reader = await cmd.ExecuteReaderAsync();
        if (!await reader.ReadAsync())
            return null;

        // Columns read with GetString or GetInt32 without an IsDBNull check must be non-null in
        // the table, or the read throws and the sync is logged as failed.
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
            LocalId = reader.IsDBNull(14) ? null : reader.GetInt32(14),
        };

        // Busca itens
        orcamento.Itens = await BuscarItensLocalAsync(db, id);

        // Busca faturas
        orcamento.Faturas = await BuscarFaturasLocalAsync(db, id);

        // The returned object carries local_id and codigo, which decide between creating and
        // updating on the API.
        return orcamento;
    }

    /// <summary>
    /// Returns an empty list when the quote has no items.
    /// </summary>
    private static async Task<List<ItemOrcamentoLocal>> BuscarItensLocalAsync(DatabaseHelper db, int orcamentoId)
    {
        var itens = new List<ItemOrcamentoLocal>();
        await using var connection = new SqliteConnection(db.GetConnectionString());
        await connection.OpenAsync();

        var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT id, orcamento_id, produto_id, quantidade, valor, observacao, cfop, created_at, updated_at FROM item_orcamentos WHERE orcamento_id=$oid";
        cmd.Parameters.AddWithValue("$oid", orcamentoId);

        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            itens.Add(new ItemOrcamentoLocal
            {
                Id = reader.GetInt32(0),
                OrcamentoId = reader.GetInt32(1),
                ProdutoId = reader.GetInt32(2),
                Quantidade = reader.GetDecimal(3),
                Valor = reader.GetDecimal(4),
                Observacao = reader.GetString(5),
                Cfop = reader.GetInt32(6),
                CreatedAt = DateTime.Parse(reader.GetString(7)),
                UpdatedAt = DateTime.Parse(reader.GetString(8))
            });
        }
        return itens;
    }

    /// <summary>
    /// Returns an empty list when the quote has no installments.
    /// </summary>
    private static async Task<List<FaturaOrcamentoLocal>> BuscarFaturasLocalAsync(DatabaseHelper db, int orcamentoId)
    {
        var faturas = new List<FaturaOrcamentoLocal>();
        await using var connection = new SqliteConnection(db.GetConnectionString());
        await connection.OpenAsync();

        var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT id, orcamento_id, valor_parcela, tipo_pagamento, vencimento, created_at, updated_at FROM fatura_orcamentos WHERE orcamento_id=$oid";
        cmd.Parameters.AddWithValue("$oid", orcamentoId);

        await using var reader = await cmd.ExecuteReaderAsync();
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

    /// <summary>
    /// Sets the synced flag and stores the API id and code in one UPDATE; a null code is written as
    /// SQL NULL.
    /// </summary>
    private static async Task MarcarOrcamentoSincronizadoAsync(DatabaseHelper db, int orcamentoId, int idApi, string? codigo)
    {
        await using var connection = new SqliteConnection(db.GetConnectionString());
        await connection.OpenAsync();

        var cmd = connection.CreateCommand();
        cmd.CommandText = "UPDATE orcamentos SET sincronizado = 1, local_id = $id_api, codigo = $codigo WHERE id=$id";
        cmd.Parameters.AddWithValue("$id", orcamentoId);
        cmd.Parameters.AddWithValue("$id_api", idApi);
        cmd.Parameters.AddWithValue("$codigo", codigo ?? (object)DBNull.Value);
        await cmd.ExecuteNonQueryAsync();
    }
}
