/*
 * Reads cash-register shift data from a local SQLite database and writes closing and non-fiscal
 * records back to it. Each query opens its own connection and filters finalized coupons by a
 * start-time string and the register id; coupons with no register id are included as well.
 * BuscarPreviewFechamentoCaixa and BuscarDadosFechamento combine the payment, product, cash and
 * counting queries into one closing summary. Non-fiscal entries written by SalvarNaoFiscal start
 * with ex = 0, are listed by BuscarNaoFiscalNaoEnviados, and move to ex = 1 through
 * MarcarNaoFiscalEnviado. The supply and withdrawal totals read those same rows back, matching the
 * register id against codvendedor.
 */
using Microsoft.Data.Sqlite;
using PDV.Core.Application.DTOs.Caixa;

namespace PDV.Core.Infrastructure.Data;
public partial class DatabaseHelper
{
    /// <summary>
    /// Totals finalized payments per payment type from dataInicio onward and sorts them largest
    /// first. A payment whose type id has no matching tipos_pagamento row is grouped under its raw
    /// id text instead of a name.
    /// </summary>
    public List<(string nome, decimal valor)> BuscarFormasPagamento(int caixaId, string dataInicio)
    {
        var formas = new List<(string nome, decimal valor)>();

        // A zero or negative register id returns an empty list without opening a connection, so
        // callers can pass an unset id.
        if (caixaId <= 0) return formas;

        using var connection = new SqliteConnection(_connectionString);
        connection.Open();
        var command = connection.CreateCommand();
        // The join casts both sides to INTEGER so that a text id such as '3' matches a numeric id
        // 3. datetime() on both sides of the date test compares normalized timestamps, not raw
        // strings.
        command.CommandText = @"
                SELECT 
                    COALESCE(tipos_pagamento.nome, cupom_pagamento.tipo_pagamento_id) AS forma,
                    CAST(SUM(cupom_pagamento.valor_total) AS DECIMAL(15,2)) AS total
                FROM cupom_pagamento
                INNER JOIN cupom ON cupom_pagamento.cupom_id = cupom.id
                LEFT JOIN tipos_pagamento ON CAST(cupom_pagamento.tipo_pagamento_id AS INTEGER) = CAST(tipos_pagamento.id AS INTEGER)
                WHERE cupom.status = 'FINALIZADA'
                AND datetime(cupom.data_venda) >= datetime($data_inicio)
                AND (
                    cupom.caixa_id = $caixa_id
                    OR cupom.caixa_id IS NULL
                )
                GROUP BY COALESCE(tipos_pagamento.nome, cupom_pagamento.tipo_pagamento_id)
                ORDER BY total DESC";
        command.Parameters.AddWithValue("$data_inicio", dataInicio);
        command.Parameters.AddWithValue("$caixa_id", caixaId);

        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // The column is null only when both the type name and the stored type id are null.
            // Those rows are reported under a fixed label instead of making GetString throw.
            var nome = reader.IsDBNull(0) ? "NÃO IDENTIFICADO" : reader.GetString(0);
            var valor = reader.GetDecimal(1);
            formas.Add((nome, valor));
        }

        return formas;
    }

    /// <summary>
    /// Returns an empty list for register ids of zero or below. Otherwise it delegates with the
    /// register filter turned on.
    /// </summary>
    public List<ProdutoVendidoTurno> BuscarProdutosVendidosTurno(int caixaId, string dataInicio)
    {
        return caixaId > 0
            ? BuscarProdutosVendidos(dataInicio, caixaId)
            : new List<ProdutoVendidoTurno>();
    }

    /// <summary>
    /// Uses the user's open register when there is one and its CreatedAt parses, and counts sales
    /// from that opening time for that register. In every other case it counts all finalized sales
    /// since midnight today with no register filter, and returns null for both the register and the
    /// opening time.
    /// </summary>
    public (List<ProdutoVendidoTurno> produtos, Domain.Entities.Caixa? caixa, DateTime? aberturaCaixa) BuscarProdutosVendidosCaixaAtual(int usuarioId)
    {
        var caixa = usuarioId > 0 ? BuscarCaixaAberto(usuarioId) : null;
        if (caixa != null && caixa.Id > 0 && DateTime.TryParse(caixa.CreatedAt, out var aberturaCaixaAtual))
        {
            // The opening time is reformatted as "yyyy-MM-dd HH:mm:ss", the layout that SQLite's
            // datetime() parses.
            return (BuscarProdutosVendidosTurno(caixa.Id, aberturaCaixaAtual.ToString("yyyy-MM-dd HH:mm:ss")), caixa, aberturaCaixaAtual);
        }

        return (BuscarProdutosVendidos(DateTime.Today.ToString("yyyy-MM-dd 00:00:00")), null, null);
    }

    /// <summary>
    /// Shared by the shift and daily product queries. A null caixaId leaves out the register
    /// condition entirely, and no $caixa_id parameter is bound.
    /// </summary>
    private List<ProdutoVendidoTurno> BuscarProdutosVendidos(string dataInicio, int? caixaId = null)
    {
        var produtos = new List<ProdutoVendidoTurno>();

        using var connection = new SqliteConnection(_connectionString);
        connection.Open();
        var command = connection.CreateCommand();
        // Only this fixed text is spliced into the SQL. All values still travel as parameters.
        var filtroCaixa = caixaId.HasValue
            ? "AND (c.caixa_id = $caixa_id OR c.caixa_id IS NULL)"
            : string.Empty;

        // A missing or blank product name becomes "Produto #" plus the id, and a missing unit
        // becomes 'UN'. For example, product 42 with no produtos row shows as "Produto #42" with
        // unit UN. cupons counts the distinct coupons in which the product appears, not the item
        // lines.
        command.CommandText = $@"
                SELECT
                    ci.produto_id,
                    COALESCE(NULLIF(TRIM(p.nome), ''), 'Produto #' || ci.produto_id) AS nome,
                    COALESCE(NULLIF(TRIM(p.unidade), ''), 'UN') AS unidade,
                    COALESCE(SUM(ci.quantidade), 0) AS quantidade,
                    COALESCE(SUM(ci.subtotal), 0) AS total,
                    COUNT(DISTINCT ci.cupom_id) AS cupons
                FROM cupom_itens ci
                INNER JOIN cupom c ON c.id = ci.cupom_id
                LEFT JOIN produtos p ON p.id = ci.produto_id
                WHERE c.status = 'FINALIZADA'
                AND datetime(c.data_venda) >= datetime($data_inicio)
                {filtroCaixa}
                GROUP BY ci.produto_id
                ORDER BY total DESC";
        command.Parameters.AddWithValue("$data_inicio", dataInicio);

        // Binds the parameter only when the filter text that references it was added.
        if (caixaId.HasValue)
            command.Parameters.AddWithValue("$caixa_id", caixaId.Value);

        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            produtos.Add(new ProdutoVendidoTurno
            {
                ProdutoId = reader.GetInt32(0),
                Nome = reader.GetString(1),
                Unidade = reader.GetString(2),
                Quantidade = Convert.ToDecimal(reader.GetValue(3)),
                Total = Convert.ToDecimal(reader.GetValue(4)),
                Cupons = reader.GetInt32(5)
            });
        }

        return produtos;
    }

    /// <summary>
    /// Sums the finalized payments counted as cash since dataInicio for the register. Returns 0 for
    /// an id of zero or below, or when nothing matches.
    /// </summary>
    public decimal BuscarValorDinheiro(int caixaId, string dataInicio)
    {
        decimal dinheiro;
        dinheiro = 0;

        if (caixaId <= 0) return dinheiro;

        using var connection = new SqliteConnection(_connectionString);
        connection.Open();
        var command = connection.CreateCommand();
        // A payment counts as cash when its type name, or its raw type id if there is no name,
        // contains DINHEIRO in any letter case. A payment whose stored type id is exactly '1' also
        // counts, whatever its name.
        command.CommandText = @"
                SELECT 
                    CAST(COALESCE(SUM(cupom_pagamento.valor_total), 0) AS DECIMAL(15,2)) AS dinheiro
                FROM cupom_pagamento
                INNER JOIN cupom ON cupom_pagamento.cupom_id = cupom.id
                LEFT JOIN tipos_pagamento ON CAST(cupom_pagamento.tipo_pagamento_id AS INTEGER) = tipos_pagamento.id
                WHERE cupom.status = 'FINALIZADA'
                AND datetime(cupom.data_venda) >= datetime($data_inicio)
                AND (UPPER(COALESCE(tipos_pagamento.nome, cupom_pagamento.tipo_pagamento_id)) LIKE '%DINHEIRO%' 
                     OR cupom_pagamento.tipo_pagamento_id = '1')
                AND (
                    cupom.caixa_id = $caixa_id
                    OR cupom.caixa_id IS NULL
                )";
        command.Parameters.AddWithValue("$data_inicio", dataInicio);
        command.Parameters.AddWithValue("$caixa_id", caixaId);

        var result = command.ExecuteScalar();
        if (result != null && result != DBNull.Value)
        {
            dinheiro = Convert.ToDecimal(result);
        }

        return dinheiro;
    }

    /// <summary>
    /// Returns the creation time of the user's newest register with status 1, or null when there is
    /// none. A stored value that DateTime.Parse cannot read raises an exception instead of
    /// returning null.
    /// </summary>
    public DateTime? BuscarDataAberturaCaixa(int usuarioId)
    {
        using var connection = new SqliteConnection(_connectionString);
        connection.Open();
        var command = connection.CreateCommand();
        command.CommandText = @"
                SELECT created_at 
                FROM caixa 
                WHERE usuario_id = $usuario_id 
                AND status = 1 
                ORDER BY created_at DESC 
                LIMIT 1";
        command.Parameters.AddWithValue("$usuario_id", usuarioId);

        var result = command.ExecuteScalar();
        if (result != null && result != DBNull.Value)
        {
            return DateTime.Parse(result.ToString()!);
        }

        return null;
    }

    /// <summary>
    /// Builds the on-screen closing summary for the user's open register. With no open register it
    /// returns only the operator name, and every total keeps its default.
    /// </summary>
    public PreviewFechamentoCaixa BuscarPreviewFechamentoCaixa(int usuarioId, string operador)
    {
        var preview = new PreviewFechamentoCaixa
        {
            Operador = string.IsNullOrWhiteSpace(operador) ? "Operador" : operador.Trim()
        };

        var caixaAberto = BuscarCaixaAberto(usuarioId);
        if (caixaAberto is null)
            return preview;

        preview.NumeroCaixa = caixaAberto.Id;
        if (DateTime.TryParse(caixaAberto.CreatedAt, out var aberturaParsed))
            preview.DataAbertura = aberturaParsed;

        // Commas become dots before an invariant-culture parse, so "150,50" reads as 150.50. A
        // null ValorAbertura is treated as "0", and a failed parse leaves ValorAbertura at its
        // default.
        if (decimal.TryParse((caixaAberto.ValorAbertura ?? "0").Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var va))
            preview.ValorAbertura = va;

        // When the opening time did not parse, the period starts at midnight today.
        var dataInicio = preview.DataAbertura != default(DateTime)
            ? preview.DataAbertura.ToString("yyyy-MM-dd HH:mm:ss")
            : DateTime.Today.ToString("yyyy-MM-dd") + " 00:00:00";

        var resumoTurno = BuscarResumoVendas(caixaAberto.Id, dataInicio);
        preview.VendaBruta = resumoTurno["venda_bruta"];
        preview.Desconto = resumoTurno["desconto"];
        preview.Acrescimo = resumoTurno["acrescimo"];
        preview.VendaLiquida = resumoTurno["venda_liquida"];
        preview.TotalTroco = resumoTurno["troco"];

        preview.FormasPagamento = BuscarFormasPagamento(caixaAberto.Id, dataInicio);
        // The total is the sum of the per-type rows, so it covers only payments recorded in
        // cupom_pagamento.
        preview.TotalVendasFormas = preview.FormasPagamento.Sum(f => f.valor);
        preview.ProdutosVendidos = BuscarProdutosVendidosTurno(caixaAberto.Id, dataInicio);
        preview.VendasSemFiscal = BuscarVendasSemFiscal(caixaAberto.Id, dataInicio);
        preview.ValorDinheiroSistema = BuscarValorDinheiro(caixaAberto.Id, dataInicio);

        using var connection = new SqliteConnection(_connectionString);
        connection.Open();
        var contaCommand = connection.CreateCommand();
        // A null tipo_venda is treated as NAO_FISCAL, so it falls in the dav count. Because every
        // row is either FISCAL or not, total equals nfce plus dav.
        contaCommand.CommandText = @"
                    SELECT
                        COUNT(*) AS total,
                        COALESCE(SUM(CASE WHEN UPPER(COALESCE(c.tipo_venda, 'NAO_FISCAL')) = 'FISCAL' THEN 1 ELSE 0 END), 0) AS nfce,
                        COALESCE(SUM(CASE WHEN UPPER(COALESCE(c.tipo_venda, 'NAO_FISCAL')) <> 'FISCAL' THEN 1 ELSE 0 END), 0) AS dav
                    FROM cupom c
                    WHERE c.status = 'FINALIZADA'
                    AND datetime(c.data_venda) >= datetime($data_inicio)
                    AND (
                        c.caixa_id = $caixa_id
                        OR c.caixa_id IS NULL
                    )";
        contaCommand.Parameters.AddWithValue("$data_inicio", dataInicio);
        contaCommand.Parameters.AddWithValue("$caixa_id", caixaAberto.Id);

        // The reader is closed in its own block before the next commands run on the same
        // connection.
        using (var readerConta = contaCommand.ExecuteReader())
        {
            if (readerConta.Read())
            {
                preview.QuantidadeVendas = readerConta.IsDBNull(0) ? 0 : readerConta.GetInt32(0);
                preview.QuantidadeNfce = readerConta.IsDBNull(1) ? 0 : readerConta.GetInt32(1);
                preview.QuantidadeDav = readerConta.IsDBNull(2) ? 0 : readerConta.GetInt32(2);
            }
        }

        // Suprimento e sangria do caixa atual
        var caixaDataAbertura = preview.DataAbertura != default(DateTime)
            ? preview.DataAbertura.ToString("yyyy-MM-dd HH:mm:ss")
            : dataInicio + " 00:00:00";

        var suprCmd = connection.CreateCommand();
        // created_at is compared as text, not through datetime(). This orders correctly when both
        // values use the "yyyy-MM-dd HH:mm:ss" layout that SalvarNaoFiscal writes. Entries match
        // the register through codvendedor, which holds the caixaId given to SalvarNaoFiscal.
        suprCmd.CommandText = @"
                    SELECT COALESCE(SUM(valor), 0) FROM nao_fiscal
                    WHERE UPPER(descricao) = 'SUPRIMENTO'
                      AND codvendedor = $caixa_id
                      AND created_at >= $data_inicio";
        suprCmd.Parameters.AddWithValue("$caixa_id", caixaAberto.Id);
        suprCmd.Parameters.AddWithValue("$data_inicio", caixaDataAbertura);
        var suprObj = suprCmd.ExecuteScalar();
        preview.TotalSuprimento = suprObj == null || suprObj == DBNull.Value ? 0m : Convert.ToDecimal(suprObj);

        var sangCmd = connection.CreateCommand();
        sangCmd.CommandText = @"
                    SELECT COALESCE(SUM(valor), 0) FROM nao_fiscal
                    WHERE UPPER(descricao) = 'SANGRIA'
                      AND codvendedor = $caixa_id
                      AND created_at >= $data_inicio";
        sangCmd.Parameters.AddWithValue("$caixa_id", caixaAberto.Id);
        sangCmd.Parameters.AddWithValue("$data_inicio", caixaDataAbertura);
        var sangObj = sangCmd.ExecuteScalar();
        preview.TotalSangria = sangObj == null || sangObj == DBNull.Value ? 0m : Convert.ToDecimal(sangObj);

        return preview;
    }

    /// <summary>
    /// Closes every register of the user that has status 1, setting status 0 and stamping both
    /// timestamps with the same local time. The amounts are stored as given, and null amounts
    /// become SQL NULL. Returns false when the user had no open register.
    /// </summary>
    public bool FecharCaixaLocal(int usuarioId, string valorFechamento, string? valorDinheiro, string? valorCheque, string? valorOutros)
    {
        using var connection = new SqliteConnection(_connectionString);
        connection.Open();
        var command = connection.CreateCommand();
        var agora = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        command.CommandText = @"
                UPDATE caixa SET
                    status = 0,
                    data_fechamento = $data_fechamento,
                    valor_fechamento = $valor_fechamento,
                    valor_dinheiro = $valor_dinheiro,
                    valor_cheque = $valor_cheque,
                    valor_outros = $valor_outros,
                    updated_at = $updated_at
                WHERE usuario_id = $usuario_id AND status = 1";
        command.Parameters.AddWithValue("$usuario_id", usuarioId);
        command.Parameters.AddWithValue("$data_fechamento", agora);
        command.Parameters.AddWithValue("$valor_fechamento", valorFechamento);
        command.Parameters.AddWithValue("$valor_dinheiro", (object?)valorDinheiro ?? DBNull.Value);
        command.Parameters.AddWithValue("$valor_cheque", (object?)valorCheque ?? DBNull.Value);
        command.Parameters.AddWithValue("$valor_outros", (object?)valorOutros ?? DBNull.Value);
        command.Parameters.AddWithValue("$updated_at", agora);

        return command.ExecuteNonQuery() > 0;
    }

    /// <summary>
    /// Lists the non-fiscal entries not yet sent (ex = 0), oldest first. Each one is a dictionary
    /// keyed by column name, and nullable columns hold null.
    /// </summary>
    public List<Dictionary<string, object?>> BuscarNaoFiscalNaoEnviados()
    {
        var lista = new List<Dictionary<string, object?>>();
        using var connection = new SqliteConnection(_connectionString);
        connection.Open();
        var command = connection.CreateCommand();
        command.CommandText = @"
                SELECT id, descricao, valor, observacao, codvendedor, conta_id, tipo_pagamento, ex
                FROM nao_fiscal
                WHERE ex = 0
                ORDER BY created_at";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var item = new Dictionary<string, object?>
            {
                ["id"] = reader.GetInt32(0),
                ["descricao"] = reader.GetString(1),
                ["valor"] = reader.GetDecimal(2),
                ["observacao"] = reader.IsDBNull(3) ? null : reader.GetString(3),
                ["codvendedor"] = reader.IsDBNull(4) ? null : (object?)reader.GetInt32(4),
                ["conta_id"] = reader.IsDBNull(5) ? null : (object?)reader.GetInt32(5),
                ["tipo_pagamento"] = reader.IsDBNull(6) ? null : (object?)reader.GetInt32(6),
                ["ex"] = reader.GetInt32(7)
            };
            lista.Add(item);
        }
        return lista;
    }

    /// <summary>
    /// Sets ex = 1 on one entry so the unsent listing no longer returns it. An id with no row
    /// changes nothing and raises no error.
    /// </summary>
    public void MarcarNaoFiscalEnviado(int id)
    {
        using var connection = new SqliteConnection(_connectionString);
        connection.Open();
        var command = connection.CreateCommand();
        var agora = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        command.CommandText = @"
                UPDATE nao_fiscal 
                SET ex = 1, updated_at = $updated_at 
                WHERE id = $id";
        command.Parameters.AddWithValue("$id", id);
        command.Parameters.AddWithValue("$updated_at", agora);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Inserts an unsent entry (ex = 0) and returns its new row id. The caixaId goes into
    /// codvendedor, the column that the supply and withdrawal totals filter on. Null optionals are
    /// stored as SQL NULL.
    /// </summary>
    public int SalvarNaoFiscal(string descricao, decimal valor, string? observacao,
        int? caixaId, int? contaId, int? tipoPagamento)
    {
        using var connection = new SqliteConnection(_connectionString);
        connection.Open();
        var command = connection.CreateCommand();
        var agora = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        // Both statements run in one command on the same connection, so last_insert_rowid()
        // returns the id of this insert.
        command.CommandText = @"
                INSERT INTO nao_fiscal (descricao, valor, observacao, codvendedor, conta_id, tipo_pagamento, ex, created_at, updated_at)
                VALUES ($descricao, $valor, $observacao, $codvendedor, $conta_id, $tipo_pagamento, 0, $created_at, $updated_at);
                SELECT last_insert_rowid();";
        command.Parameters.AddWithValue("$descricao", descricao);
        command.Parameters.AddWithValue("$valor", valor);
        command.Parameters.AddWithValue("$observacao", observacao ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$codvendedor", caixaId.HasValue ? (object)caixaId.Value : DBNull.Value);
        command.Parameters.AddWithValue("$conta_id", contaId.HasValue ? (object)contaId.Value : DBNull.Value);
        command.Parameters.AddWithValue("$tipo_pagamento", tipoPagamento.HasValue ? (object)tipoPagamento.Value : DBNull.Value);
        command.Parameters.AddWithValue("$created_at", agora);
        command.Parameters.AddWithValue("$updated_at", agora);
        return Convert.ToInt32(command.ExecuteScalar());
    }
    /// <summary>
    /// Builds the final closing record from the user's newest register and the amounts the operator
    /// entered, then computes the cash divergence. If the user has no register, only the closing
    /// time and the entered amounts are filled in.
    /// </summary>
    public DadosFechamentoCaixa BuscarDadosFechamento(int usuarioId, decimal valorFechamentoInformado, decimal? valorDinheiroInformado = null)
    {
        var dados = new DadosFechamentoCaixa();

        using (var connection = new SqliteConnection(_connectionString))
        {
            connection.Open();

            // Buscar caixa do funcionário
            var cmdCaixa = connection.CreateCommand();
            // Takes the user's most recent register whatever its status, so a register that was
            // just closed is still found.
            cmdCaixa.CommandText = @"
                    SELECT c.id, c.valor_abertura, c.created_at, u.name
                    FROM caixa c
                    LEFT JOIN usuarios u ON u.usuario_id = $usuario_id
                    WHERE c.usuario_id = $usuario_id
                    ORDER BY c.created_at DESC LIMIT 1";
            cmdCaixa.Parameters.AddWithValue("$usuario_id", usuarioId);

            int caixaId = 0;
            using (var readerCaixa = cmdCaixa.ExecuteReader())
            {
                if (readerCaixa.Read())
                {
                    caixaId = readerCaixa.GetInt32(0);
                    dados.NumeroCaixa = caixaId;
                    // The value is turned into invariant text first, so numeric and text storage
                    // are both parsed. A comma decimal such as "200,00" becomes 200.00. A null or
                    // unparsable value yields 0.
                    dados.ValorAbertura = !readerCaixa.IsDBNull(1) && decimal.TryParse(Convert.ToString(readerCaixa.GetValue(1), System.Globalization.CultureInfo.InvariantCulture)!.Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var va) ? va : 0;
                    if (!readerCaixa.IsDBNull(2) && DateTime.TryParse(readerCaixa.GetString(2), out var d))
                        dados.DataAbertura = d;
                    dados.Operador = readerCaixa.IsDBNull(3) ? "Operador" : readerCaixa.GetString(3);
                }
            }

            dados.DataFechamento = DateTime.Now;
            dados.ValorFechamento = valorFechamentoInformado;
            // When no separate cash amount is given, the whole closing amount counts as the cash
            // the operator declared.
            dados.ValorDinheiroInformadoOperador = valorDinheiroInformado ?? valorFechamentoInformado;

            if (caixaId == 0)
            {
                // Sem caixa — retornar dados mínimos
                return dados;
            }

            // Período de vendas
            var dataInicio = dados.DataAbertura != default(DateTime)
                ? dados.DataAbertura.ToString("yyyy-MM-dd HH:mm:ss")
                : DateTime.Today.ToString("yyyy-MM-dd") + " 00:00:00";

            // Formas de pagamento
            dados.FormasPagamento = BuscarFormasPagamento(caixaId, dataInicio);
            dados.TotalVendas = dados.FormasPagamento.Sum(f => f.valor);

            // With no payment rows, a positive net sales figure from BuscarResumoVendas becomes a
            // single synthetic line. The total sales then equal that figure.
            if (dados.FormasPagamento.Count == 0)
            {
                var resumo = BuscarResumoVendas(caixaId, dataInicio);
                if (resumo["venda_liquida"] > 0)
                {
                    dados.FormasPagamento.Add(("Vendas (total do periodo)", resumo["venda_liquida"]));
                    dados.TotalVendas = resumo["venda_liquida"];
                }
            }

            // Valor dinheiro no sistema
            dados.ValorDinheiroSistema = BuscarValorDinheiro(caixaId, dataInicio);

            // Suprimento e sangria do caixa atual
            var suprCmd = connection.CreateCommand();
            // Uses dataInicio as the period start for the supply and withdrawal filters, the same
            // as for the sales queries.
            suprCmd.CommandText = @"
                    SELECT COALESCE(SUM(valor), 0) FROM nao_fiscal
                    WHERE UPPER(descricao) = 'SUPRIMENTO'
                      AND codvendedor = $caixa_id
                      AND created_at >= $data_inicio";
            suprCmd.Parameters.AddWithValue("$caixa_id", caixaId);
            suprCmd.Parameters.AddWithValue("$data_inicio", dataInicio);
            var suprObj = suprCmd.ExecuteScalar();
            dados.TotalSuprimento = suprObj == null || suprObj == DBNull.Value ? 0m : Convert.ToDecimal(suprObj);

            var sangCmd = connection.CreateCommand();
            sangCmd.CommandText = @"
                    SELECT COALESCE(SUM(valor), 0) FROM nao_fiscal
                    WHERE UPPER(descricao) = 'SANGRIA'
                      AND codvendedor = $caixa_id
                      AND created_at >= $data_inicio";
            sangCmd.Parameters.AddWithValue("$caixa_id", caixaId);
            sangCmd.Parameters.AddWithValue("$data_inicio", dataInicio);
            var sangObj = sangCmd.ExecuteScalar();
            dados.TotalSangria = sangObj == null || sangObj == DBNull.Value ? 0m : Convert.ToDecimal(sangObj);

            // A positive result means the operator declared more cash than the system recorded.
            // For example, 500 declared against 480 in the system gives 20, and 450 gives -30.
            dados.DivergenciaDinheiro = dados.ValorDinheiroInformadoOperador - dados.ValorDinheiroSistema;
        }

        return dados;
    }
}
