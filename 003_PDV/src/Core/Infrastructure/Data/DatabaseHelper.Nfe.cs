/*
 * Stores invoice drafts and their items, payments, events, number ranges and numbering counters in
 * SQLite, and reads them back. CriarTabelasNfe builds the schema and can run repeatedly without
 * losing data. SalvarNfeRascunho writes the header and replaces its item and payment rows in one
 * transaction, and ObterNfeCompleta loads the same graph back. AtualizarNfeNumeracao later fills
 * in serie, numero and chave, and AtualizarNfeRetorno records status results; the draft save never
 * touches those fields. Each public method opens its own connection through Conn, so no connection
 * state is shared between calls.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.Sqlite;
using PDV.Core.Domain.Entities;
using PDV.Core.Infrastructure.Configuration;

namespace PDV.Core.Infrastructure.Data;

public partial class DatabaseHelper {
    /// <summary>Impressora de produção do produto; vazio quando não configurada.</summary>
    public (string Porta, string Nome) ObterImpressoraProduto(int produtoId) {
        // Opens a fresh connection for this single query; nothing is kept open between calls.
        using var conn = Conn();
        using var cmd = conn.CreateCommand();
        // TRIM plus NULLIF turns blank or whitespace-only values into NULL, and COALESCE then
        // turns NULL into an empty string, so a product with '  ' configured reads the same as one
        // with nothing configured.
        cmd.CommandText = @"
            SELECT COALESCE(NULLIF(TRIM(impressora_producao), ''), ''),
                   COALESCE(NULLIF(TRIM(impressora_producao_nome), ''), '')
            FROM produtos WHERE id = $id;";
        cmd.Parameters.AddWithValue("$id", produtoId);
        using var r = cmd.ExecuteReader();
        if (r.Read()) {
            return (r.IsDBNull(0) ? "" : r.GetString(0), r.IsDBNull(1) ? "" : r.GetString(1));
        }
        // An unknown product id gives the same pair of empty strings as a product with no printer,
        // so callers cannot tell the two cases apart.
        return ("","");
    }

    /// <summary>
    /// Every statement is guarded by IF NOT EXISTS, OR IGNORE or a column check, so this can run on
    /// each startup against an existing database without dropping or resetting data.
    /// </summary>
    public void CriarTabelasNfe() {
        using var conn = Conn();
        Exec(conn, @"
                CREATE TABLE IF NOT EXISTS nfe (
                    id                 INTEGER PRIMARY KEY AUTOINCREMENT,
                    status             TEXT    NOT NULL DEFAULT 'RASCUNHO',
                    ambiente           INTEGER NOT NULL DEFAULT 2,
                    serie              INTEGER NOT NULL DEFAULT 0,
                    numero             INTEGER NOT NULL DEFAULT 0,
                    chave              TEXT,
                    protocolo          TEXT,
                    recibo             TEXT,
                    cliente_id         INTEGER,
                    dest_nome          TEXT,
                    dest_cpf_cnpj      TEXT,
                    natureza_id        INTEGER,
                    natureza_descricao TEXT,
                    fin_nfe            INTEGER NOT NULL DEFAULT 1,
                    mod_frete          INTEGER NOT NULL DEFAULT 9,
                    id_dest            INTEGER NOT NULL DEFAULT 1,
                    ind_final          INTEGER NOT NULL DEFAULT 1,
                    valor_produtos     REAL    DEFAULT 0,
                    desconto           REAL    DEFAULT 0,
                    acrescimo          REAL    DEFAULT 0,
                    valor_frete        REAL    DEFAULT 0,
                    total              REAL    DEFAULT 0,
                    observacao         TEXT,
                    codigo_status      INTEGER,
                    motivo_status      TEXT,
                    caminho_xml        TEXT,
                    data_emissao       TEXT,
                    data_saida         TEXT,
                    data_autorizacao   TEXT,
                    sequencia_cce      INTEGER NOT NULL DEFAULT 0,
                    enviado            TEXT    NOT NULL DEFAULT 'N',
                    web_id             INTEGER,
                    caixa_id           INTEGER,
                    usuario_id         INTEGER,
                    created_at         TEXT,
                    updated_at         TEXT
                );");
        // CREATE TABLE IF NOT EXISTS leaves an existing nfe table unchanged, so a database created
        // before these two columns existed gets them added here; the check must follow the CREATE
        // so the table is always there to inspect.
        if (!ColunaExiste(conn,"nfe", "dest_nome"))
            Exec(conn,"ALTER TABLE nfe ADD COLUMN dest_nome TEXT;");
        if (!ColunaExiste(conn,"nfe", "dest_cpf_cnpj"))
            Exec(conn,"ALTER TABLE nfe ADD COLUMN dest_cpf_cnpj TEXT;");
        Exec(conn,@"
                CREATE TABLE IF NOT EXISTS nfe_itens (
                    id             INTEGER PRIMARY KEY AUTOINCREMENT,
                    nfe_id         INTEGER NOT NULL,
                    produto_id     INTEGER,
                    codigo         TEXT,
                    descricao      TEXT,
                    codigo_barras  TEXT,
                    unidade        TEXT,
                    ncm            TEXT,
                    cest           TEXT,
                    cfop           TEXT,
                    origem         INTEGER DEFAULT 0,
                    cst_csosn      TEXT,
                    cst_pis        TEXT,
                    cst_cofins     TEXT,
                    cst_ipi        TEXT,
                    perc_icms      REAL DEFAULT 0,
                    perc_pis       REAL DEFAULT 0,
                    perc_cofins    REAL DEFAULT 0,
                    perc_ipi       REAL DEFAULT 0,
                    quantidade     REAL DEFAULT 1,
                    valor_unitario REAL DEFAULT 0,
                    desconto       REAL DEFAULT 0,
                    sub_total      REAL DEFAULT 0,
                    inf_ad_prod    TEXT
                );");
        Exec(conn,@"
                CREATE TABLE IF NOT EXISTS nfe_pagamentos (
                    id                 INTEGER PRIMARY KEY AUTOINCREMENT,
                    nfe_id             INTEGER NOT NULL,
                    tipo_pagamento     TEXT    NOT NULL DEFAULT '01',
                    valor              REAL    DEFAULT 0,
                    vencimento         TEXT,
                    bandeira           TEXT,
                    codigo_autorizacao TEXT
                );");
        Exec(conn,@"
                CREATE TABLE IF NOT EXISTS nfe_eventos (
                    id            INTEGER PRIMARY KEY AUTOINCREMENT,
                    nfe_id        INTEGER NOT NULL,
                    tipo          TEXT    NOT NULL,
                    sequencia     INTEGER NOT NULL DEFAULT 1,
                    texto         TEXT,
                    protocolo     TEXT,
                    codigo_status INTEGER,
                    motivo_status TEXT,
                    caminho_xml   TEXT,
                    data_evento   TEXT,
                    enviado       TEXT    NOT NULL DEFAULT 'N'
                );");
        Exec(conn,@"
                CREATE TABLE IF NOT EXISTS nfe_inutilizacoes (
                    id             INTEGER PRIMARY KEY AUTOINCREMENT,
                    serie          INTEGER NOT NULL,
                    numero_inicial INTEGER NOT NULL,
                    numero_final   INTEGER NOT NULL,
                    justificativa  TEXT,
                    ambiente       INTEGER NOT NULL DEFAULT 2,
                    protocolo      TEXT,
                    codigo_status  INTEGER,
                    motivo_status  TEXT,
                    caminho_xml    TEXT,
                    data           TEXT,
                    enviado        TEXT    NOT NULL DEFAULT 'N'
                );");
        Exec(conn,@"
                CREATE TABLE IF NOT EXISTS controle_nfe (
                    id                        INTEGER PRIMARY KEY,
                    numero_serie              INTEGER NOT NULL DEFAULT 1,
                    numero_ultima_producao    INTEGER NOT NULL DEFAULT 0,
                    numero_ultima_homologacao INTEGER NOT NULL DEFAULT 0,
                    updated_at                TEXT
                );");
        // Seeds the single counter row with id 1 only when it is absent, so rerunning schema
        // creation never resets the stored last numbers.
        Exec(conn,"INSERT OR IGNORE INTO controle_nfe (id, numero_serie, numero_ultima_producao, numero_ultima_homologacao, updated_at) VALUES (1, 1, 0, 0, $ua);",
            ("$ua", Agora()));
        Exec(conn,@"
                CREATE TABLE IF NOT EXISTS naturezas_operacao (
                    id                 INTEGER PRIMARY KEY,
                    descricao          TEXT NOT NULL,
                    cst_csosn          TEXT,
                    cst_pis            TEXT,
                    cst_cofins         TEXT,
                    cst_ipi            TEXT,
                    cfop_estadual      TEXT,
                    cfop_outro_estado  TEXT,
                    perc_icms          REAL,
                    perc_pis           REAL,
                    perc_cofins        REAL,
                    perc_ipi           REAL,
                    sobrescrever_cfop  INTEGER DEFAULT 0,
                    movimentar_estoque INTEGER DEFAULT 1,
                    padrao             INTEGER DEFAULT 0
                );");
        // The composite index on ambiente, serie and numero serves the range lookup in
        // BuscarNumerosNfeEmUsoNaFaixa, which filters on exactly those columns.
        Exec(conn,"CREATE INDEX IF NOT EXISTS idx_nfe_status ON nfe(status);");
        Exec(conn,"CREATE INDEX IF NOT EXISTS idx_nfe_chave ON nfe(chave);");
        Exec(conn,"CREATE INDEX IF NOT EXISTS idx_nfe_serie_numero ON nfe(ambiente, serie, numero);");
        Exec(conn,"CREATE INDEX IF NOT EXISTS idx_nfe_itens_nfe ON nfe_itens(nfe_id);");
        Exec(conn,"CREATE INDEX IF NOT EXISTS idx_nfe_pagamentos_nfe ON nfe_pagamentos(nfe_id);");
        Exec(conn,"CREATE INDEX IF NOT EXISTS idx_nfe_eventos_nfe ON nfe_eventos(nfe_id);");
    }

    /// <summary>
    /// Inserts a new draft when Id is zero or negative, otherwise updates it, then replaces all
    /// item and payment rows; returns the id and also writes it back into nfe, its items and its
    /// payments.
    /// </summary>
    public int SalvarNfeRascunho(Nfe nfe) {
        if (nfe.Id > 0) {
            // The status check runs on its own connection before the transaction starts; a null
            // status (no row found) skips the check instead of failing.
            var statusAtual = ObterStatusNfe(nfe.Id);
            if (statusAtual != null && !NfeStatus.PodeEditar(statusAtual))
                throw new InvalidOperationException($"A NF-e está {statusAtual} e não pode ser alterada.");
        }
        // Totals are recalculated before binding, so the stored valor_produtos and total always
        // come from the current item list rather than from stale values on the object.
        nfe.RecalcularTotais();
        nfe.UpdatedAt = DateTime.Now;

        using var conn = Conn();
        using var tx = conn.BeginTransaction();
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        // New rows always start with enviado 'N', and status, serie and numero come from the
        // object; on update those three columns are left as they are.
        if (nfe.Id <= 0) {
            nfe.CreatedAt = DateTime.Now;
            cmd.CommandText = @"
                    INSERT INTO nfe (status, ambiente, serie, numero, cliente_id, dest_nome, dest_cpf_cnpj, natureza_id, natureza_descricao,
                        fin_nfe, mod_frete, id_dest, ind_final, valor_produtos, desconto, acrescimo, valor_frete, total,
                        observacao, data_saida, enviado, caixa_id, usuario_id, created_at, updated_at)
                    VALUES ($status, $ambiente, $serie, $numero, $cliente_id, $dest_nome, $dest_cpf_cnpj, $natureza_id, $natureza_descricao,
                        $fin_nfe, $mod_frete, $id_dest, $ind_final, $valor_produtos, $desconto, $acrescimo, $valor_frete, $total,
                        $observacao, $data_saida, 'N', $caixa_id, $usuario_id, $created_at, $updated_at);
                    SELECT last_insert_rowid();";
        } else {
            // The update deliberately leaves status, serie, numero, chave and created_at
            // untouched, so editing a draft cannot overwrite numbering set by
            // AtualizarNfeNumeracao.
            cmd.CommandText = @"
                    UPDATE nfe SET ambiente=$ambiente, cliente_id=$cliente_id, dest_nome=$dest_nome,
                        dest_cpf_cnpj=$dest_cpf_cnpj, natureza_id=$natureza_id,
                        natureza_descricao=$natureza_descricao, fin_nfe=$fin_nfe, mod_frete=$mod_frete, id_dest=$id_dest,
                        ind_final=$ind_final, valor_produtos=$valor_produtos, desconto=$desconto, acrescimo=$acrescimo,
                        valor_frete=$valor_frete, total=$total, observacao=$observacao, data_saida=$data_saida,
                        caixa_id=$caixa_id, usuario_id=$usuario_id, updated_at=$updated_at
                    WHERE id=$id;
                    SELECT $id;";
            P(cmd, "$id", nfe.Id);
        }
        P(cmd, "$status", nfe.Status);
        P(cmd, "$ambiente", nfe.Ambiente);
        P(cmd, "$serie", nfe.Serie);
        P(cmd, "$numero", nfe.Numero);
        P(cmd, "$cliente_id", nfe.ClienteId);
        P(cmd, "$dest_nome", nfe.ClienteNome);
        P(cmd, "$dest_cpf_cnpj", nfe.ClienteCpfCnpj);
        P(cmd, "$natureza_id", nfe.NaturezaId);
        P(cmd, "$natureza_descricao", nfe.NaturezaDescricao);
        P(cmd, "$fin_nfe", nfe.FinNfe);
        P(cmd, "$mod_frete", nfe.ModFrete);
        P(cmd, "$id_dest", nfe.IdDest);
        P(cmd, "$ind_final", nfe.IndFinal);
        P(cmd, "$valor_produtos", nfe.ValorProdutos);
        P(cmd, "$desconto", nfe.Desconto);
        P(cmd, "$acrescimo", nfe.Acrescimo);
        P(cmd, "$valor_frete", nfe.ValorFrete);
        P(cmd, "$total", nfe.Total);
        P(cmd, "$observacao", nfe.Observacao);
        P(cmd, "$data_saida", FormatarData(nfe.DataSaida));
        P(cmd, "$caixa_id", nfe.CaixaId);
        P(cmd, "$usuario_id", nfe.UsuarioId);
        P(cmd, "$created_at", FormatarData(nfe.CreatedAt));
        P(cmd, "$updated_at", FormatarData(nfe.UpdatedAt));
        // ExecuteScalar reads the trailing SELECT, giving the new rowid after an insert or the
        // same id after an update.
        nfe.Id = Convert.ToInt32(cmd.ExecuteScalar());

        // Items and payments are replaced wholesale: every row is deleted and reinserted, so row
        // ids change on each save. For example, saving a draft with 3 items, removing one and
        // saving again leaves 2 rows with new ids.
        ExecTx(conn, tx, "DELETE FROM nfe_itens WHERE nfe_id=$id;", ("$id", nfe.Id));
        ExecTx(conn, tx, "DELETE FROM nfe_pagamentos WHERE nfe_id=$id;", ("$id", nfe.Id));
        // Each item gets the header id before insert, and its Id is replaced with the new rowid,
        // keeping the in-memory objects consistent with the database.
        foreach (var item in nfe.Itens) {
            item.NfeId = nfe.Id;
            using var ic = conn.CreateCommand();
            ic.Transaction = tx;
            ic.CommandText = @"
                    INSERT INTO nfe_itens (nfe_id, produto_id, codigo, descricao, codigo_barras, unidade, ncm, cest, cfop,
                        origem, cst_csosn, cst_pis, cst_cofins, cst_ipi, perc_icms, perc_pis, perc_cofins, perc_ipi,
                        quantidade, valor_unitario, desconto, sub_total, inf_ad_prod)
                    VALUES ($nfe_id, $produto_id, $codigo, $descricao, $codigo_barras, $unidade, $ncm, $cest, $cfop,
                        $origem, $cst_csosn, $cst_pis, $cst_cofins, $cst_ipi, $perc_icms, $perc_pis, $perc_cofins, $perc_ipi,
                        $quantidade, $valor_unitario, $desconto, $sub_total, $inf_ad_prod);
                    SELECT last_insert_rowid();";
            P(ic, "$nfe_id", item.NfeId);
            P(ic, "$produto_id", item.ProdutoId);
            P(ic, "$codigo", item.Codigo);
            P(ic, "$descricao", item.Descricao);
            P(ic, "$codigo_barras", item.CodigoBarras);
            P(ic, "$unidade", item.Unidade);
            P(ic, "$ncm", item.Ncm);
            P(ic, "$cest", item.Cest);
            P(ic, "$cfop", item.Cfop);
            P(ic, "$origem", item.Origem);
            P(ic, "$cst_csosn", item.CstCsosn);
            P(ic, "$cst_pis", item.CstPis);
            P(ic, "$cst_cofins", item.CstCofins);
            P(ic, "$cst_ipi", item.CstIpi);
            P(ic, "$perc_icms", item.PercIcms);
            P(ic, "$perc_pis", item.PercPis);
            P(ic, "$perc_cofins", item.PercCofins);
            P(ic, "$perc_ipi", item.PercIpi);
            P(ic, "$quantidade", item.Quantidade);
            P(ic, "$valor_unitario", item.ValorUnitario);
            P(ic, "$desconto", item.Desconto);
            P(ic, "$sub_total", item.SubTotal);
            P(ic, "$inf_ad_prod", item.InfAdProd);
            item.Id = Convert.ToInt32(ic.ExecuteScalar());
        }
        foreach (var pagamento in nfe.Pagamentos) {
            pagamento.NfeId = nfe.Id;
            using var pc = conn.CreateCommand();
            pc.Transaction = tx;
            pc.CommandText = @"
                    INSERT INTO nfe_pagamentos (nfe_id, tipo_pagamento, valor, vencimento, bandeira, codigo_autorizacao)
                    VALUES ($nfe_id, $tipo_pagamento, $valor, $vencimento, $bandeira, $codigo_autorizacao);
                    SELECT last_insert_rowid();";
            P(pc, "$nfe_id", pagamento.NfeId);
            P(pc, "$tipo_pagamento", pagamento.TipoPagamento);
            P(pc, "$valor", pagamento.Valor);
            // Only the date part of the due date is stored; a null due date is passed on as null.
            P(pc, "$vencimento", pagamento.Vencimento?.ToString("yyyy-MM-dd"));
            P(pc, "$bandeira", pagamento.Bandeira);
            P(pc, "$codigo_autorizacao", pagamento.CodigoAutorizacao);
            pagamento.Id = Convert.ToInt32(pc.ExecuteScalar());
        }
        // If any statement before this throws, the transaction is disposed uncommitted, so the
        // header and all child rows roll back together.
        tx.Commit();
        return nfe.Id;
    }

    /// <summary>
    /// Returns null when no row has this id, because ExecuteScalar then yields nothing that casts
    /// to string.
    /// </summary>
    public string? ObterStatusNfe(int nfeId) {
        using var conn = Conn();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT status FROM nfe WHERE id=$id;";
        P(cmd, "$id", nfeId);
        return cmd.ExecuteScalar() as string;
    }

    /// <summary>
    /// Loads the header, then items, payments and events in order over one connection; returns null
    /// when the header row does not exist.
    /// </summary>
    public Nfe? ObterNfeCompleta(int nfeId) {
        using var conn = Conn();
        Nfe? nfe;
        using (var cmd = conn.CreateCommand()) {
            // The recipient name falls back in order: the stored dest_nome, then the client's
            // razao_social, then nome_fantasia; empty strings are skipped via NULLIF. For example,
            // dest_nome '' and razao_social 'ACME' gives 'ACME'. The document number falls back
            // from dest_cpf_cnpj to the client's cpf_cnpj the same way.
            cmd.CommandText = @"
            SELECT n.*,
                COALESCE(NULLIF(n.dest_nome, ''), NULLIF(c.razao_social, ''), c.nome_fantasia) AS cliente_nome,
                COALESCE(NULLIF(n.dest_cpf_cnpj, ''), c.cpf_cnpj) AS cliente_cpf_cnpj
            FROM nfe n
            LEFT JOIN clientes c ON c.id = n.cliente_id WHERE n.id=$id;";
            P(cmd, "$id", nfeId);
            using var r = cmd.ExecuteReader();
            // The child queries are skipped entirely when the header is missing.
            if (!r.Read()) return null;
            nfe = LerNfe(r);
        }
        using (var cmd = conn.CreateCommand()) {
            cmd.CommandText = "SELECT * FROM nfe_itens WHERE nfe_id=$id ORDER BY id;";
            P(cmd, "$id", nfeId);
            using var r = cmd.ExecuteReader();
            while (r.Read()) {
                // Null columns get fixed defaults here (unit "UN", cfop "5102", cst_csosn "102"),
                // so a row saved with nulls reads back with these values instead.
                nfe.Itens.Add(new NfeItem {
                    Id = Int(r, "id"), NfeId = Int(r, "nfe_id"), ProdutoId = IntN(r, "produto_id"),
                    Codigo = Str(r, "codigo") ?? string.Empty, Descricao = Str(r, "descricao") ?? string.Empty,
                    CodigoBarras = Str(r, "codigo_barras"), Unidade = Str(r, "unidade") ?? "UN", Ncm = Str(r, "ncm"),
                    Cest = Str(r, "cest"), Cfop = Str(r, "cfop") ?? "5102", Origem = Int(r, "origem"),
                    CstCsosn = Str(r, "cst_csosn") ?? "102", CstPis = Str(r, "cst_pis"), CstCofins = Str(r, "cst_cofins"),
                    CstIpi = Str(r, "cst_ipi"), PercIcms = Dec(r, "perc_icms"), PercPis = Dec(r, "perc_pis"),
                    PercCofins = Dec(r, "perc_cofins"), PercIpi = Dec(r, "perc_ipi"), Quantidade = Dec(r, "quantidade"),
                    ValorUnitario = Dec(r, "valor_unitario"), Desconto = Dec(r, "desconto"), SubTotal = Dec(r, "sub_total"),
                    InfAdProd = Str(r, "inf_ad_prod")
                });
            }
        }
        using (var cmd = conn.CreateCommand()) {
            cmd.CommandText = "SELECT * FROM nfe_pagamentos WHERE nfe_id=$id ORDER BY id;";
            P(cmd, "$id", nfeId);
            using var r = cmd.ExecuteReader();
            while (r.Read()) {
                // A null payment type reads back as "01"; rows come in id order, which is the
                // order they were inserted by SalvarNfeRascunho.
                nfe.Pagamentos.Add(new NfePagamento {
                    Id = Int(r, "id"), NfeId = Int(r, "nfe_id"), TipoPagamento = Str(r, "tipo_pagamento") ?? "01",
                    Valor = Dec(r, "valor"), Vencimento = Data(r, "vencimento"), Bandeira = Str(r, "bandeira"),
                    CodigoAutorizacao = Str(r, "codigo_autorizacao")
                });
            }
        }
        // Events are read over the same open connection rather than a new one.
        nfe.Eventos = BuscarEventosNfe(conn, nfeId);
        return nfe;
    }

    /// <summary>
    /// Builds the WHERE clause from the filter fields that are set, adding each parameter only
    /// together with its clause, so unused filters leave no stray conditions.
    /// </summary>
    public List<Nfe> BuscarNfes(NfeFiltro filtro) {
        var lista = new List<Nfe>();
        var where = new List<string>();
        using var conn = Conn();
        using var cmd = conn.CreateCommand();
        // Filters by emission date, falling back to created_at when data_emissao is null; date()
        // reduces both sides to the day, so both bounds are inclusive over whole days.
        if (filtro.DataInicial.HasValue) {
            where.Add("date(COALESCE(n.data_emissao, n.created_at)) >= date($ini)");
            P(cmd, "$ini", filtro.DataInicial.Value.ToString("yyyy-MM-dd"));
        }
        if (filtro.DataFinal.HasValue) {
            where.Add("date(COALESCE(n.data_emissao, n.created_at)) <= date($fim)");
            P(cmd, "$fim", filtro.DataFinal.Value.ToString("yyyy-MM-dd"));
        }
        if (!string.IsNullOrWhiteSpace(filtro.Status)) {
            where.Add("n.status = $status");
            P(cmd, "$status", filtro.Status);
        }
        // A number of zero or less is treated as no number filter at all.
        if (filtro.Numero.HasValue) {
            if (filtro.Numero.Value > 0) {
                where.Add("n.numero = $numero");
                P(cmd, "$numero", filtro.Numero.Value);
            }
        }
        if (!string.IsNullOrWhiteSpace(filtro.Cliente)) {
            where.Add("(n.dest_nome LIKE $cli OR n.dest_cpf_cnpj LIKE $cli OR c.razao_social LIKE $cli OR c.nome_fantasia LIKE $cli OR c.cpf_cnpj LIKE $cli)");
            // The trimmed term is wrapped in % for a substring match on the recipient's name and
            // document and on the client's names and document; SQLite LIKE ignores ASCII case by
            // default.
            P(cmd, "$cli", $"%{filtro.Cliente.Trim()}%");
        }
        // The clauses refer to aliases n and c, so SqlSelectNfe must select from nfe as n with
        // clientes joined as c; results are newest first and capped at 500 rows.
        cmd.CommandText = SqlSelectNfe + (where.Count > 0 ? " WHERE " + string.Join(" AND ", where) : string.Empty)
            + " ORDER BY n.id DESC LIMIT 500;";
        using var r = cmd.ExecuteReader();
        while (r.Read()) lista.Add(LerNfe(r));
        return lista;
    }

    /// <summary>
    /// Deletes only rows still in RASCUNHO with numero 0; any other row, or an unknown id, rolls
    /// back and returns false without touching child tables.
    /// </summary>
    public bool ExcluirNfeRascunho(int nfeId) {
        using var conn = Conn();
        using var tx = conn.BeginTransaction();
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "DELETE FROM nfe WHERE id=$id AND status=$status AND numero=0;";
        P(cmd, "$id", nfeId);
        P(cmd, "$status", "RASCUNHO");
        var ok = cmd.ExecuteNonQuery() > 0;
        if (!ok) {
            tx.Rollback();
            return false;
        }
        // Items and payments are removed in the same transaction as the header; rows in
        // nfe_eventos are not deleted here.
        ExecTx(conn, tx, "DELETE FROM nfe_itens WHERE nfe_id=$id;", ("$id", nfeId));
        ExecTx(conn, tx, "DELETE FROM nfe_pagamentos WHERE nfe_id=$id;", ("$id", nfeId));
        tx.Commit();
        return true;
    }

    /// <summary>
    /// Writes numbering and emission data onto an existing row without changing status; an unknown
    /// id updates nothing and raises no error.
    /// </summary>
    public void AtualizarNfeNumeracao(int nfeId, int ambiente, int serie, int numero, string chave, DateTime dataEmissao, int idDest, int indFinal, decimal total) {
        using var conn = Conn();
        Exec(conn,@"
                UPDATE nfe SET ambiente=$amb, serie=$serie, numero=$numero, chave=$chave, data_emissao=$emissao,
                    id_dest=$id_dest, ind_final=$ind_final, total=$total, updated_at=$ua
                WHERE id=$id;",
            ("$amb", ambiente), ("$serie", serie), ("$numero", numero), ("$chave", chave),
            ("$emissao", FormatarData(dataEmissao)), ("$id_dest", idDest), ("$ind_final", indFinal),
            ("$total", total), ("$ua", Agora()), ("$id", nfeId));
    }

    /// <summary>
    /// Only range rows with codigo_status 102 count, and BETWEEN includes both ends. For example, a
    /// row covering 10 to 15 makes numero 10, 12 and 15 return true, and 16 false.
    /// </summary>
    public bool NumeroNfeInutilizado(int ambiente, int serie, int numero) {
        using var conn = Conn();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
                SELECT COUNT(*) FROM nfe_inutilizacoes
                WHERE ambiente=$amb AND serie=$serie AND codigo_status=102 AND $n BETWEEN numero_inicial AND numero_final;";
        P(cmd, "$amb", ambiente);
        P(cmd, "$serie", serie);
        P(cmd, "$n", numero);
        return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
    }

    /// <summary>
    /// Returns the numbers already taken by rows in the range for this ambiente and serie, ignoring
    /// rows with status REJEITADA; the list is ascending and repeats a number if several rows share
    /// it.
    /// </summary>
    public List<int> BuscarNumerosNfeEmUsoNaFaixa(int ambiente, int serie, int inicial, int final) {
        var lista = new List<int>();
        using var conn = Conn();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
                SELECT numero FROM nfe
                WHERE ambiente=$amb AND serie=$serie AND numero BETWEEN $ini AND $fim AND status <> $rejeitada
                ORDER BY numero;";
        P(cmd, "$amb", ambiente);
        P(cmd, "$serie", serie);
        P(cmd, "$ini", inicial);
        P(cmd, "$fim", final);
        P(cmd, "$rejeitada", "REJEITADA");
        using var r = cmd.ExecuteReader();
        while (r.Read()) lista.Add(r.GetInt32(0));
        return lista;
    }

    /// <summary>
    /// status, codigo_status and motivo are always overwritten, even with null, while protocolo,
    /// recibo, caminho_xml and data_autorizacao keep their old values when their argument is null.
    /// </summary>
    public void AtualizarNfeRetorno(int nfeId, string status, int? codigoStatus, string? motivo,
        string? protocolo = null, string? recibo = null, string? caminhoXml = null, DateTime? dataAutorizacao = null) {
        using var conn = Conn();
        // enviado is reset to 'N' only when the new status is APROVADA or DENEGADA; any other
        // status keeps the current flag.
        Exec(conn,@"
                UPDATE nfe SET status=$status, codigo_status=$cs, motivo_status=$motivo,
                    protocolo=COALESCE($protocolo, protocolo), recibo=COALESCE($recibo, recibo),
                    caminho_xml=COALESCE($xml, caminho_xml), data_autorizacao=COALESCE($daut, data_autorizacao),
                    enviado=CASE WHEN $status IN ('APROVADA','DENEGADA') THEN 'N' ELSE enviado END,
                    updated_at=$ua
                WHERE id=$id;",
            ("$status", status), ("$cs", codigoStatus), ("$motivo", motivo), ("$protocolo", protocolo),
            ("$recibo", recibo), ("$xml", caminhoXml), ("$daut", FormatarData(dataAutorizacao)), ("$ua", Agora()), ("$id", nfeId));
    }
}
