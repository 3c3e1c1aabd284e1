/*
 * Stores price lists and the tables-and-bills module in the local SQLite database. Price lists
 * from the API replace a company's rows in one transaction. A product's unit price comes from the
 * active list and falls back to the product's own price when the list has none. The active list is
 * kept as the single row with id 1 of pdv_lista_preco_ativa. CriarTabelasMesas creates and
 * migrates the mesas, comandas, items, payments, kitchen-ticket, sync-queue, remap and add-on
 * tables, and the mesas methods below read and write the table it creates.
 */
using Microsoft.Data.Sqlite;
using Microsoft.VisualBasic;
using PDV.Core.Application.DTOs.ListaPreco;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace PDV.Core.Infrastructure.Data
{
    public partial class DatabaseHelper
    {
        /// <summary>
        /// Replaces every price list of empresaId with the given ones. A null argument returns
        /// before opening a connection. An empty list still deletes the company's lists and items
        /// and inserts nothing. Deletes and inserts share one transaction, so if any step fails the
        /// company's previous lists stay as they were.
        /// </summary>
        public void SalvarListasPreco(int empresaId, List<ListaPrecoApiResponse> listas)
        {
            if (listas == null)
            {
                return;
            }
            using var conn = new SqliteConnection(_connectionString);
            conn.Open();

            using var tx = conn.BeginTransaction();
            try
            {
                // limpa apenas itens da empresa (mantém listas de outras empresas, se existirem no arquivo compartilhado)
                using (var clearItens = conn.CreateCommand())
                {
                    // Each command is enlisted in tx because Microsoft.Data.Sqlite refuses to run
                    // a command on a connection with a pending transaction unless that command
                    // carries it.
                    clearItens.Transaction = tx;
                    // Items are deleted before the lists because this subquery finds them through
                    // tabela_preco. Deleting the lists first would empty the subquery and leave
                    // the items behind.
                    clearItens.CommandText = @"
                        DELETE FROM tabela_preco_itens
                        WHERE lista_id IN (SELECT id FROM tabela_preco WHERE empresa_id = $empresa_id);";
                    clearItens.Parameters.AddWithValue("$empresa_id", empresaId);
                    clearItens.ExecuteNonQuery();
                }

                // Runs only after the item delete above, for the reason given there.
                using (var clear = conn.CreateCommand())
                {
                    clear.Transaction = tx;
                    clear.CommandText = "DELETE FROM tabela_preco WHERE empresa_id = $empresa_id;";
                    clear.Parameters.AddWithValue("$empresa_id", empresaId);
                    clear.ExecuteNonQuery();
                }

            
                // Each list keeps the id sent by the API. If any insert here fails, the catch also
                // undoes the deletes above.
                foreach (var lista in listas)
                {
                    using (var cmdLista = conn.CreateCommand())
                    {
                        cmdLista.Transaction = tx;
                        cmdLista.CommandText = @"
                            INSERT INTO tabela_preco (
                                id, empresa_id, nome, ajuste_sobre, tipo, percentual_alteracao,
                                tipo_pagamento, funcionario_id, created_at, updated_at, status, valor_alteracao
                            ) VALUES (
                                $id, $empresa_id, $nome, $ajuste_sobre, $tipo, $percentual_alteracao,
                                $tipo_pagamento, $funcionario_id, $created_at, $updated_at, $status, $valor_alteracao
                            );";

                        cmdLista.Parameters.AddWithValue("$id", lista.Id);
                        // A positive EmpresaId from the API wins; otherwise the caller's company
                        // is used. For example, EmpresaId 0 with empresaId 7 stores 7. A positive
                        // value that differs is stored under that other company, and a later call
                        // for empresaId will not delete it.
                        cmdLista.Parameters.AddWithValue("$empresa_id", lista.EmpresaId > 0 ? lista.EmpresaId : empresaId);
                        // The cast to object? lets ?? choose between the value and DBNull.Value,
                        // so absent optional fields are stored as NULL.
                        cmdLista.Parameters.AddWithValue("$nome", (object?)lista.Nome ?? DBNull.Value);
                        cmdLista.Parameters.AddWithValue("$ajuste_sobre", (object?)lista.AjusteSobre ?? DBNull.Value);
                        cmdLista.Parameters.AddWithValue("$tipo", (object?)lista.Tipo ?? DBNull.Value);
                        cmdLista.Parameters.AddWithValue("$percentual_alteracao", (object?)lista.PercentualAlteracao ?? DBNull.Value);
                        cmdLista.Parameters.AddWithValue("$tipo_pagamento", (object?)lista.TipoPagamento ?? DBNull.Value);
                        cmdLista.Parameters.AddWithValue("$funcionario_id", (object?)lista.FuncionarioId ?? DBNull.Value);
                        cmdLista.Parameters.AddWithValue("$created_at", (object?)lista.CreatedAt ?? DBNull.Value);
                        cmdLista.Parameters.AddWithValue("$updated_at", (object?)lista.UpdatedAt ?? DBNull.Value);
                        cmdLista.Parameters.AddWithValue("$status", (object?)lista.Status ?? DBNull.Value);
                        cmdLista.Parameters.AddWithValue("$valor_alteracao", (object?)lista.ValorAlteracao ?? DBNull.Value);

                        cmdLista.ExecuteNonQuery();
                    }

                    // A list without Itens is saved as a header with no prices, so lookups for it
                    // fall back to the product's price.
                    if (lista.Itens != null)
                    {
                        foreach (var item in lista.Itens)
                        {
                            // A new command is created per item; `using var` disposes it at the
                            // end of each iteration.
                            using var cmdItem = conn.CreateCommand();
                            cmdItem.Transaction = tx;
                            cmdItem.CommandText = @"
                            INSERT INTO tabela_preco_itens (
                                id, lista_id, produto_id, valor, percentual_lucro, created_at, updated_at
                            ) VALUES (
                                $id, $lista_id, $produto_id, $valor, $percentual_lucro, $created_at, $updated_at
                            );";

                            cmdItem.Parameters.AddWithValue("$id", item.Id);
                            // An item with ListaId 0 or below is attached to the list that
                            // contains it. For example, ListaId 0 under list 5 stores 5.
                            cmdItem.Parameters.AddWithValue("$lista_id", item.ListaId > 0 ? item.ListaId : lista.Id);
                            cmdItem.Parameters.AddWithValue("$produto_id", item.ProdutoId);
                            // A missing valor is stored as an empty string, not NULL.
                            // ObterValorUnitarioLista treats blank text as no price, so the sale
                            // falls back to the product's own price.
                            cmdItem.Parameters.AddWithValue("$valor", item.Valor ?? "");
                            cmdItem.Parameters.AddWithValue("$percentual_lucro", (object?)item.PercentualLucro ?? DBNull.Value);
                            cmdItem.Parameters.AddWithValue("$created_at", (object?)item.CreatedAt ?? DBNull.Value);
                            cmdItem.Parameters.AddWithValue("$updated_at", (object?)item.UpdatedAt ?? DBNull.Value);

                            cmdItem.ExecuteNonQuery();
                        }
                    }
                    
                }
                // Commits only after every list and item is inserted, so readers never see a
                // half-written set.
                tx.Commit();

            }
            catch
            {
                // Rolls back, then rethrows the original exception to the caller.
                tx.Rollback();
                throw;
            }

           
        }

        /// <summary>
        /// Listas gravadas em <c>tabela_preco</c> para a empresa atual (sync).
        /// </summary>
        public List<(int Id, string Nome)> ListarTabelasPrecoDisponiveis(int empresaId)
        {
            // Active lists are those with status NULL or 1, sorted by name ignoring case. Errors
            // are only logged, so the caller gets whatever rows were read before the failure,
            // which may be none.
            var lista = new List<(int Id, string Nome)>();
            try
            {
                using var conn = new SqliteConnection(_connectionString);
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = @"
                    SELECT id, nome FROM tabela_preco
                    WHERE empresa_id = $e AND (status IS NULL OR status = 1)
                    ORDER BY nome COLLATE NOCASE;";
                cmd.Parameters.AddWithValue("$e", empresaId);
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    var id = reader.GetInt32(0);
                    // A list without a name gets a label from its id. For example, id 12 becomes
                    // "Lista #12".
                    var nome = reader.IsDBNull(1) ? $"Lista #{id}" : reader.GetString(1);
                    lista.Add((id, nome));
                }
            }
            catch (Exception ex)
            {
                Logger.Warning("ListarTabelasPrecoDisponiveis: " + ex.Message, "DatabaseHelper");
            }

            return lista;
        }

        /// <summary>
        /// Checks only id and company, not status, so inactive lists also count. Any database error
        /// returns false, which looks the same as "not found".
        /// </summary>
        public bool TabelaPrecoExisteNaEmpresa(int listaId, int empresaId)
        {
            try
            {
                using var conn = new SqliteConnection(_connectionString);
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT 1 FROM tabela_preco WHERE id = $id AND empresa_id = $e LIMIT 1;";
                cmd.Parameters.AddWithValue("$id", listaId);
                cmd.Parameters.AddWithValue("$e", empresaId);
                var o = cmd.ExecuteScalar();
                return o != null && o != DBNull.Value;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the item's valor as text. It returns null when there is no row, the value is
        /// NULL or blank, or the query fails. It does not check the list's company or status.
        /// Without ORDER BY, if several rows match the same product, which one is returned is
        /// unspecified.
        /// </summary>
        public string? ObterValorUnitarioLista(int listaId, int produtoId)
        {
            try
            {
                using var conn = new SqliteConnection(_connectionString);
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = @"
                    SELECT valor FROM tabela_preco_itens
                    WHERE lista_id = $l AND produto_id = $p
                    LIMIT 1;";
                cmd.Parameters.AddWithValue("$l", listaId);
                cmd.Parameters.AddWithValue("$p", produtoId);
                var o = cmd.ExecuteScalar();
                if (o == null || o == DBNull.Value)
                {
                    return null;
                }

                var s = o.ToString();
                return string.IsNullOrWhiteSpace(s) ? null : s;
            }
            catch (Exception ex)
            {
                Logger.Warning("ObterValorUnitarioLista: " + ex.Message, "DatabaseHelper");
                return null;
            }
        }

        /// <summary>
        /// Valor unitário do catálogo para venda; se a lista não tiver preço para o produto, devolve o do cadastro.
        /// </summary>
        public string? ResolverValorUnitarioVenda(int? listaAtivaId, int produtoId, string? valorPadraoProduto)
        {
            // Without an active list the product's own price is used and the database is not
            // queried.
            if (!listaAtivaId.HasValue)
            {
                return valorPadraoProduto;
            }

            var doLista = ObterValorUnitarioLista(listaAtivaId.Value, produtoId);
            // If the list holds a non-blank value such as "12.50", that value wins. If it has no
            // row or a blank value, valorPadraoProduto is returned, and that may itself be null.
            return !string.IsNullOrWhiteSpace(doLista) ? doLista : valorPadraoProduto;
        }

        /// <summary>
        /// This file never creates pdv_lista_preco_ativa, so the table is first looked up in
        /// sqlite_master. A missing table, a missing row 1 or any error all return (null, null).
        /// </summary>
        public (int? ListaId, string ListaNome) ObterPdvListaPrecoAtiva()
        {
            try
            {
                using var conn = new SqliteConnection(_connectionString);
                conn.Open();
                using (var check = conn.CreateCommand())
                {
                    check.CommandText =
                        "SELECT name FROM sqlite_master WHERE type='table' AND name='pdv_lista_preco_ativa';";
                    if (check.ExecuteScalar() == null)
                    {
                        return (null, null);
                    }
                }

                using var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT lista_id, lista_nome FROM pdv_lista_preco_ativa WHERE id = 1;";
                using var reader = cmd.ExecuteReader();
                if (!reader.Read())
                {
                    return (null, null);
                }

                // Both columns can be NULL, for example after DefinirPdvListaPrecoAtiva(null,
                // null) has cleared the selection.
                int? id = reader.IsDBNull(0) ? null : reader.GetInt32(0);
                string? n = reader.IsDBNull(1) ? null : reader.GetString(1);
                return (id, n);
            }
            catch (Exception ex)
            {
                Logger.Warning("ObterPdvListaPrecoAtiva: " + ex.Message, "DatabaseHelper");
                return (null, null);
            }
        }

        /// <summary>
        /// Upserts row 1. The first call inserts it and later calls overwrite it, and passing nulls
        /// clears the selection. Any failure, including a missing table, is logged and not
        /// rethrown, so callers cannot tell whether the write happened.
        /// </summary>
        public void DefinirPdvListaPrecoAtiva(int? listaId, string? listaNome)
        {
            try
            {
                using var conn = new SqliteConnection(_connectionString);
                conn.Open();
                using var cmd = conn.CreateCommand();
                // datetime('now') is SQLite's current UTC time as 'YYYY-MM-DD HH:MM:SS' text.
                cmd.CommandText = @"
                    INSERT INTO pdv_lista_preco_ativa (id, lista_id, lista_nome, updated_at)
                    VALUES (1, $lista_id, $nome, datetime('now'))
                    ON CONFLICT(id) DO UPDATE SET
                        lista_id = excluded.lista_id,
                        lista_nome = excluded.lista_nome,
                        updated_at = excluded.updated_at;";
                cmd.Parameters.AddWithValue("$lista_id", (object?)listaId ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$nome", (object?)listaNome ?? DBNull.Value);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                Logger.Error("Erro ao gravar lista de preço ativa", ex, "DatabaseHelper.DefinirPdvListaPrecoAtiva");
            }
        }

        // ══════════════════════════════════════════════
        // MESAS E COMANDAS
        // ══════════════════════════════════════════════
        public void CriarTabelasMesas()
        {
            // Safe to run on every start. CREATE TABLE IF NOT EXISTS skips tables that already
            // exist, and each ALTER is guarded by ColunaExiste, so older databases are brought up
            // to date and current ones are left alone.
            using var cn = Conn();

            // id is INTEGER PRIMARY KEY, which is the key that INSERT OR REPLACE in SalvarMesas
            // matches on.
            Exec(cn, @"
            CREATE TABLE IF NOT EXISTS mesas (
                id          INTEGER PRIMARY KEY,
                nome        TEXT    NOT NULL,
                hash        TEXT,
                status      INTEGER DEFAULT 1,
                ocupada     INTEGER DEFAULT 0,
                empresa_id  INTEGER,
                updated_at  TEXT
            );");

            Exec(cn, @"
            CREATE TABLE IF NOT EXISTS comandas (
                id              INTEGER PRIMARY KEY,
                mesa_id         INTEGER,
                mesa_nome       TEXT,
                comanda_numero  TEXT,
                total           REAL    DEFAULT 0,
                acrescimo       REAL    DEFAULT 0,
                desconto        REAL    DEFAULT 0,
                taxa            REAL    DEFAULT 0,
                percentual_taxa REAL    DEFAULT 0,
                taxa_ativa      INTEGER DEFAULT 1,
                cliente_nome    TEXT,
                cliente_fone    TEXT,
                em_atendimento  INTEGER DEFAULT 1,
                status          INTEGER DEFAULT 1,
                updated_at      TEXT
            );");

            // adicionais_json is already in this CREATE, so the check at the next step only
            // changes databases created before the column existed.
            Exec(cn, @"
            CREATE TABLE IF NOT EXISTS comanda_itens (
                id              INTEGER PRIMARY KEY,
                comanda_id      INTEGER NOT NULL,
                produto_id      INTEGER NOT NULL,
                produto_nome    TEXT,
                unidade         TEXT    DEFAULT 'UN',
                quantidade      REAL    DEFAULT 1,
                valor_unitario  REAL    DEFAULT 0,
                sub_total       REAL    DEFAULT 0,
                observacao      TEXT,
                estado          TEXT    DEFAULT 'novo',
                enviado_cozinha INTEGER DEFAULT 0,
                adicionais_json TEXT
            );");

            // SQLite's ADD COLUMN has no IF NOT EXISTS, and adding an existing column fails. Every
            // migration therefore checks first.
            if (!ColunaExiste(cn, "comanda_itens", "adicionais_json"))
            {
                Exec(cn, "ALTER TABLE comanda_itens ADD COLUMN adicionais_json TEXT;");
            }

            // tamanho_id, sabores_json and ponto_carne appear only in these ALTERs, so new
            // databases get them here too. These steps must stay after the CREATE above.
            if (!ColunaExiste(cn, "comanda_itens", "tamanho_id"))
            {
                Exec(cn, "ALTER TABLE comanda_itens ADD COLUMN tamanho_id INTEGER;");
            }
            if (!ColunaExiste(cn, "comanda_itens", "sabores_json"))
            {
                Exec(cn, "ALTER TABLE comanda_itens ADD COLUMN sabores_json TEXT;");
            }
            if (!ColunaExiste(cn, "comanda_itens", "ponto_carne"))
            {
                Exec(cn, "ALTER TABLE comanda_itens ADD COLUMN ponto_carne TEXT;");
            }

            // Tabela de pagamentos parciais da comanda
            Exec(cn, @"
            CREATE TABLE IF NOT EXISTS pagamentos_parciais (
                id              INTEGER PRIMARY KEY AUTOINCREMENT,
                comanda_id      INTEGER NOT NULL,
                valor           REAL    NOT NULL,
                tipo_pagamento  TEXT    NOT NULL,
                tipo_pag_nome   TEXT,
                modalidade      TEXT,
                observacao      TEXT,
                itens_cobertos  TEXT,
                data_hora       TEXT
            );");

            // Tabela para controle de comandas conjuntas
            Exec(cn, @"
            CREATE TABLE IF NOT EXISTS comandas_conjuntas (
                id              INTEGER PRIMARY KEY,
                numero          TEXT,
                cliente_nome    TEXT,
                taxa            REAL DEFAULT 0,
                data_hora       TEXT,
                subtotais_json  TEXT
            );");

            // AUTOINCREMENT keeps SQLite from reusing the ids of deleted tickets.
            Exec(cn, @"
            CREATE TABLE IF NOT EXISTS tickets_cozinha (
                id              INTEGER PRIMARY KEY AUTOINCREMENT,
                comanda_id      INTEGER NOT NULL,
                mesa_nome       TEXT,
                comanda_numero  TEXT,
                itens_json      TEXT,
                data_hora       TEXT,
                impresso        INTEGER DEFAULT 0
            );");

            // Configurações do módulo de mesas/comandas
            Exec(cn, @"
            CREATE TABLE IF NOT EXISTS config_mesas (
                id                      INTEGER PRIMARY KEY AUTOINCREMENT,
                taxa_servico_percentual REAL    DEFAULT 10,
                taxa_servico_ativa      INTEGER DEFAULT 1
            );");

            // Migração: coluna de tamanho do ticket de cozinha
            if (!ColunaExiste(cn, "config_mesas", "producao_tamanho_fonte"))
                Exec(cn, "ALTER TABLE config_mesas ADD COLUMN producao_tamanho_fonte INTEGER DEFAULT 0;");

            // Migração: espaçamento entre itens no ticket de cozinha
            if (!ColunaExiste(cn, "config_mesas", "producao_espacamento_itens"))
                Exec(cn, "ALTER TABLE config_mesas ADD COLUMN producao_espacamento_itens INTEGER DEFAULT 0;");

            // Migração: pizza de 1 sabor no ticket de cozinha
            if (!ColunaExiste(cn, "config_mesas", "producao_pizza_um_sabor"))
                Exec(cn, "ALTER TABLE config_mesas ADD COLUMN producao_pizza_um_sabor INTEGER DEFAULT 0;");
            // When ALTER adds a column with DEFAULT 0, rows that already exist read it as 0.
            if (!ColunaExiste(cn, "config_mesas", "producao_nome_cliente"))
                Exec(cn, "ALTER TABLE config_mesas ADD COLUMN producao_nome_cliente INTEGER DEFAULT 0;");

            // These comandas migrations must follow the comandas CREATE above, because
            // ColunaExiste finds no columns in a table that does not exist.
            if (!ColunaExiste(cn, "comandas", "aberto_em"))
                Exec(cn, "ALTER TABLE comandas ADD COLUMN aberto_em TEXT;");
            if (!ColunaExiste(cn, "comandas", "confirma_mesa"))
                Exec(cn, "ALTER TABLE comandas ADD COLUMN confirma_mesa INTEGER DEFAULT 0;");

            // garcom_nome has no default, so existing comandas read NULL.
            if (!ColunaExiste(cn, "comandas", "garcom_nome"))
                Exec(cn, "ALTER TABLE comandas ADD COLUMN garcom_nome TEXT;");

            // Fila offline de sincronização (PDV → Backend) para mesas/comandas/itens
            Exec(cn, @"
            CREATE TABLE IF NOT EXISTS mesas_fila_sync (
                id              INTEGER PRIMARY KEY AUTOINCREMENT,
                pedido_id       INTEGER NOT NULL,
                tipo            TEXT    NOT NULL,
                ref_temp_id     INTEGER,
                payload         TEXT    NOT NULL,
                criado_em       TEXT    DEFAULT (datetime('now')),
                tentativas      INTEGER DEFAULT 0,
                ultimo_erro     TEXT
            );");
            // Index for looking up queued entries by pedido_id. It must come after the table is
            // created.
            Exec(cn, "CREATE INDEX IF NOT EXISTS idx_mesas_fila_pedido ON mesas_fila_sync(pedido_id);");

            // Mapeamento temp_id -> id real após sincronização de itens offline
            Exec(cn, @"
            CREATE TABLE IF NOT EXISTS comanda_itens_remap (
                temp_id    INTEGER PRIMARY KEY,
                novo_id    INTEGER NOT NULL,
                comanda_id INTEGER NOT NULL,
                criado_em  TEXT    DEFAULT (datetime('now'))
            );");

            // Mapeamento temp_id -> id real de comandas offline
            Exec(cn, @"
            CREATE TABLE IF NOT EXISTS comandas_remap (
                temp_id   INTEGER PRIMARY KEY,
                novo_id   INTEGER NOT NULL,
                criado_em TEXT    DEFAULT (datetime('now'))
            );");

            // Taxa de serviço pendente de sync (offline)
            Exec(cn, @"
            CREATE TABLE IF NOT EXISTS comandas_taxa_sync (
                comanda_id INTEGER PRIMARY KEY,
                percentual REAL    NOT NULL
            );");

            // Catálogo de adicionais (independente de produtos)
            Exec(cn, @"
            CREATE TABLE IF NOT EXISTS adicionais (
                id     INTEGER PRIMARY KEY,
                nome   TEXT NOT NULL,
                valor  REAL DEFAULT 0,
                status INTEGER DEFAULT 1
            );");

            // Vínculo produto ↔ adicional
            Exec(cn, @"
            CREATE TABLE IF NOT EXISTS produto_adicionais (
                produto_id   INTEGER,
                adicional_id INTEGER
            );");
            // Index for finding a product's add-ons by produto_id.
            Exec(cn, "CREATE INDEX IF NOT EXISTS idx_produto_adicionais_produto ON produto_adicionais(produto_id);");

            // Must run after the adicionais CREATE above, because it adds a column to that table.
            GarantirCategoriasAdicional(cn);

            // Indexes for loading a bill's items and a table's bills.
            Exec(cn, "CREATE INDEX IF NOT EXISTS idx_comanda_itens_comanda ON comanda_itens(comanda_id);");
            Exec(cn, "CREATE INDEX IF NOT EXISTS idx_comandas_mesa ON comandas(mesa_id);");
        }

        /// <summary>
        /// Creates the add-on category table and links adicionais to it through categoria_id, using
        /// the same guarded ALTER pattern as the migrations above.
        /// </summary>
        private static void GarantirCategoriasAdicional(SqliteConnection cn)
        {
            Exec(cn, @"
            CREATE TABLE IF NOT EXISTS categorias_adicional (
                id             INTEGER PRIMARY KEY,
                nome           TEXT NOT NULL,
                minimo_escolha INTEGER DEFAULT 0,
                maximo_escolha INTEGER DEFAULT 0
            );");
            if (!ColunaExiste(cn, "adicionais", "categoria_id"))
            {
                Exec(cn, "ALTER TABLE adicionais ADD COLUMN categoria_id INTEGER;");
            }
        }

        private static bool ColunaExiste(SqliteConnection cn, string tabela, string coluna)
        {
            using var cmd = cn.CreateCommand();
            cmd.CommandText = "PRAGMA table_info(" + tabela + ");";
            using var r = cmd.ExecuteReader();
            while (r.Read())
                if (string.Equals(r.GetString(1), coluna, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        /// <summary>Lê uma coluna TEXT de forma segura; devolve null se a coluna ainda não existir ou for NULL.</summary>
        private static string? TryGetString(SqliteDataReader r, string col)
        {
            // GetOrdinal throws when the column is missing from the result set. The catch turns
            // that, and any other read error, into null.
            try { int i = r.GetOrdinal(col); return r.IsDBNull(i) ? null : r.GetString(i); }
            catch { return null; }
        }

        /// <summary>
        /// Writes every given table in one transaction. INSERT OR REPLACE deletes any row with the
        /// same id and inserts the new one, so every column, ocupada included, takes the incoming
        /// value. Tables not in the list are left as they are.
        /// </summary>
        public void SalvarMesas(List<PDV.Core.Domain.Entities.Mesa> mesas)
        {
            using var cn = Conn();
            using var tx = cn.BeginTransaction();
            foreach (var m in mesas)
            {
                var cmd = cn.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = @"
                INSERT OR REPLACE INTO mesas
                    (id, nome, hash, status, ocupada, empresa_id, updated_at)
                VALUES ($id,$nome,$hash,$status,$ocup,$emp,$upd);";
                cmd.Parameters.AddWithValue("$id", m.Id);
                cmd.Parameters.AddWithValue("$nome", m.Nome);
                // A null Hash or UpdatedAt is stored as NULL.
                cmd.Parameters.AddWithValue("$hash", m.Hash ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("$status", m.Status);
                cmd.Parameters.AddWithValue("$ocup", m.Ocupada);
                cmd.Parameters.AddWithValue("$emp", m.EmpresaId);
                cmd.Parameters.AddWithValue("$upd", m.UpdatedAt ?? (object)DBNull.Value);
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }

        /// <summary>
        /// Returns only tables with status 1. The names sort as text, so "Mesa 10" comes before
        /// "Mesa 2". A NULL hash is read as an empty string, while a NULL updated_at stays null.
        /// </summary>
        public List<PDV.Core.Domain.Entities.Mesa> BuscarMesas()
        {
            var lista = new List<PDV.Core.Domain.Entities.Mesa>();
            using var cn = Conn();
            var cmd = cn.CreateCommand();
            cmd.CommandText = "SELECT * FROM mesas WHERE status=1 ORDER BY nome;";
            using var r = cmd.ExecuteReader();
            while (r.Read())
                lista.Add(new PDV.Core.Domain.Entities.Mesa
                {
                    Id = r.GetInt32(r.GetOrdinal("id")),
                    Nome = r.GetString(r.GetOrdinal("nome")),
                    Hash = r.IsDBNull(r.GetOrdinal("hash")) ? string.Empty : r.GetString(r.GetOrdinal("hash")),
                    Status = r.GetInt32(r.GetOrdinal("status")),
                    Ocupada = r.GetInt32(r.GetOrdinal("ocupada")),
                    EmpresaId = r.GetInt32(r.GetOrdinal("empresa_id")),
                    UpdatedAt = r.IsDBNull(r.GetOrdinal("updated_at")) ? null : r.GetString(r.GetOrdinal("updated_at")),
                });
            return lista;
        }

        /// <summary>
        /// Stores true as 1 and false as 0. An id with no matching row updates nothing, and no
        /// error is raised.
        /// </summary>
        public void AtualizarOcupacaoMesa(int mesaId, bool ocupada)
        {
            using var cn = Conn();
            var cmd = cn.CreateCommand();
            cmd.CommandText = "UPDATE mesas SET ocupada=$o WHERE id=$id;";
            cmd.Parameters.AddWithValue("$o", ocupada ? 1 : 0);
            cmd.Parameters.AddWithValue("$id", mesaId);
            cmd.ExecuteNonQuery();
        }
    }
}
