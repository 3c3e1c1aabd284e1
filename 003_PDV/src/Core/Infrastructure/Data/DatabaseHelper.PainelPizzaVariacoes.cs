/*
 * Stores and reads several features in the local SQLite database: per-user sets of read note ids,
 * dashboard totals and rankings built from sales, the pizza catalog (sizes, flavors, prices per
 * size and the pricing rule), user ratings, and product variations. Most tables are created on
 * demand with CREATE TABLE IF NOT EXISTS right before use, so each public method works on a fresh
 * database without a separate setup step. The pizza and variation tables are sync targets: their
 * Sincronizar methods delete every row and rewrite them inside one transaction, and the reader
 * methods rebuild the objects from those rows. The note, rating and dashboard methods log or
 * swallow failures and return defaults, while the sync and pizza methods let exceptions reach the
 * caller.
 */
using PDV.Core.Domain.Entities;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;

namespace PDV.Core.Infrastructure.Data
{
    public partial class DatabaseHelper
    {
        /// <summary>
        /// Idempotent; it runs before every read or write of novidades_lidas. The composite primary
        /// key lets a user mark a given note id only once.
        /// </summary>
        private static void GarantirTabelaNovidadesLidas(SqliteConnection connection)
        {
            var cmd = connection.CreateCommand();
            cmd.CommandText = @"
                CREATE TABLE IF NOT EXISTS novidades_lidas (
                    usuario_id INTEGER NOT NULL,
                    nota_id    TEXT    NOT NULL,
                    lido_em    TEXT    NOT NULL DEFAULT CURRENT_TIMESTAMP,
                    PRIMARY KEY (usuario_id, nota_id)
                );";
            cmd.ExecuteNonQuery();
        }

        public HashSet<string> ObterNovidadesLidas(int usuarioId)
        {
            // The set ignores case, so callers can test membership without matching the stored
            // casing.
            var lidos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                using (var connection = Conn())
                {
                    GarantirTabelaNovidadesLidas(connection);

                    var cmd = connection.CreateCommand();
                    cmd.CommandText = @"SELECT nota_id FROM novidades_lidas WHERE usuario_id = $usuario_id;";
                    cmd.Parameters.AddWithValue("$usuario_id", usuarioId);

                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                            lidos.Add(reader.GetString(0));
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged, not thrown: the caller gets an empty set, or whatever rows
                // were read before the failure.
                Logger.Error("Erro ao ler novidades lidas", ex, nameof(DatabaseHelper) + "." + nameof(ObterNovidadesLidas));
            }

            return lidos;
        }

        /// <summary>
        /// Writes the whole batch in one transaction, so either every non-blank id is recorded or,
        /// on any error, none are and the error is only logged.
        /// </summary>
        public void MarcarNovidadesComoLidas(int usuarioId, IEnumerable<string> notaIds)
        {
            try
            {
                using (var connection = Conn())
                {
                    GarantirTabelaNovidadesLidas(connection);

                    using (var transaction = connection.BeginTransaction())
                    {
                        var cmd = connection.CreateCommand();
                        cmd.Transaction = transaction;
                        // INSERT OR IGNORE with the (usuario_id, nota_id) key keeps the first
                        // lido_em when an id is marked again. The insert stores local time, not
                        // the UTC value the column default would give.
                        cmd.CommandText = @"
                    INSERT OR IGNORE INTO novidades_lidas (usuario_id, nota_id, lido_em)
                    VALUES ($usuario_id, $nota_id, datetime('now', 'localtime'));";
                        // One command and two parameter objects are reused for every row; only
                        // their values change inside the loop.
                        var pUsuario = cmd.Parameters.Add("$usuario_id", SqliteType.Integer);
                        var pNota = cmd.Parameters.Add("$nota_id", SqliteType.Text);

                        foreach (var notaId in notaIds)
                        {
                            // Blank or null ids are skipped instead of stored as empty keys.
                            if (string.IsNullOrWhiteSpace(notaId))
                                continue;

                            pUsuario.Value = usuarioId;
                            pNota.Value = notaId;
                            cmd.ExecuteNonQuery();
                        }

                        // If an exception happens before this line, disposing the transaction
                        // without a commit rolls back the rows already inserted.
                        transaction.Commit();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Erro ao marcar novidades como lidas", ex, nameof(DatabaseHelper) + "." + nameof(MarcarNovidadesComoLidas));
            }
        }

        /// <summary>
        /// Fills a ResumoPainel from four independent queries. Each goes through Ler, so a missing
        /// table or column leaves only its own fields at their defaults and the rest still load.
        /// </summary>
        public ResumoPainel ObterResumoPainel()
        {
            var r = new ResumoPainel();
            using (var cn = new SqliteConnection(_connectionString))
            {
                cn.Open();

                // date(data_venda) is compared with the local date, so the sum assumes data_venda
                // holds local timestamps in a format SQLite can parse. COALESCE turns an empty day
                // into 0 instead of NULL.
                Ler(cn, @"SELECT COALESCE(SUM(total), 0), COUNT(*) FROM cupom
                      WHERE status = 'FINALIZADA' AND date(data_venda) = date('now', 'localtime')",
                    rd => { r.VendasHoje = rd.GetDecimal(0); r.QtdVendasHoje = rd.GetInt32(1); });

                // Yesterday's total is cut at the current clock time so it can be compared with
                // today so far. Example: at 14:30 it sums yesterday's finalized sales stamped
                // 14:30 or earlier.
                Ler(cn, @"SELECT COALESCE(SUM(total), 0) FROM cupom
                      WHERE status = 'FINALIZADA'
                        AND date(data_venda) = date('now', 'localtime', '-1 day')
                        AND time(data_venda) <= time('now', 'localtime')",           // parcial: até o mesmo horário de agora, ontem
                    rd => { r.VendasOntemAteAgora = rd.GetDecimal(0); });

                Ler(cn, @"SELECT COUNT(*), COALESCE(SUM(total), 0) FROM comandas
                      WHERE status = 1 AND em_atendimento = 1",
                    rd => { r.ComandasAbertas = rd.GetInt32(0); r.ValorComandasAbertas = rd.GetDecimal(1); });

                // Products with a NULL status count as active, the same as status 1.
                Ler(cn, @"SELECT COUNT(*) FROM produtos WHERE COALESCE(status, 1) = 1",
                    rd => { r.ProdutosCadastrados = rd.GetInt32(0); });

                // The result is returned from inside the using block; the connection is disposed
                // on the way out.
                return r;
            }
        }

        /// <summary>Top N clientes por valor total de vendas finalizadas no mês corrente.</summary>
        public List<ClienteRanking> BuscarTopClientesDoMes(int limite = 5)
        {
            // Groups by cliente_id, so a client with several coupons this month appears once with
            // its count, total and latest sale date.
            var lista = new List<ClienteRanking>();
            using (var cn = new SqliteConnection(_connectionString))
            {
                cn.Open();
                var cmd = cn.CreateCommand();
                // The name falls back from trimmed razao_social to trimmed nome_fantasia to
                // "Cliente " plus the id, so column 0 is never NULL. A coupon whose client row is
                // missing still passes the CONSUMIDOR filter, because COALESCE makes razao_social
                // empty, and it is listed under the fallback name.
                cmd.CommandText = @"
                SELECT COALESCE(NULLIF(TRIM(cl.razao_social), ''), NULLIF(TRIM(cl.nome_fantasia), ''), 'Cliente ' || c.cliente_id) AS nome,
                       COUNT(*) AS compras,
                       COALESCE(SUM(c.total), 0) AS total,
                       MAX(c.data_venda) AS ultima
                FROM cupom c
                LEFT JOIN clientes cl ON cl.id = c.cliente_id
                WHERE c.status = 'FINALIZADA'
                  AND c.cliente_id IS NOT NULL AND c.cliente_id > 0
                  AND strftime('%Y-%m', c.data_venda) = strftime('%Y-%m', 'now', 'localtime')
                  AND UPPER(COALESCE(cl.razao_social, '')) NOT LIKE 'CONSUMIDOR%'
                GROUP BY c.cliente_id
                ORDER BY total DESC
                LIMIT $limite";
                // The limit is bound as a parameter. In SQLite a negative LIMIT means no upper
                // bound and 0 returns no rows.
                cmd.Parameters.AddWithValue("$limite", limite);
                using (var rd = cmd.ExecuteReader())
                {
                    while (rd.Read())
                    {
                        // Parsed with the current culture; a NULL or unparseable date leaves
                        // UltimaCompra at DateTime.MinValue instead of throwing.
                        DateTime.TryParse(rd.IsDBNull(3) ? null : rd.GetString(3), out var ultima);
                        lista.Add(new ClienteRanking
                        {
                            Nome        = rd.GetString(0),
                            Compras     = rd.GetInt32(1),
                            Total       = rd.GetDecimal(2),
                            UltimaCompra = ultima
                        });
                    }
                }
            }
            return lista;
        }

        public List<PagamentoDoDia> BuscarPagamentosDoDia()
        {
            // Returns one entry per payment type used today, largest total first.
            var lista = new List<PagamentoDoDia>();
            using (var cn = new SqliteConnection(_connectionString))
            {
                cn.Open();
                // Quebra um cupom que usa mais de uma forma de pagamento por cada uma delas
                // (cupom_pagamento guarda uma linha por forma de pagamento de um mesmo cupom).
                // LEFT JOIN trata o caso de tipo_pagamento_id não existir mais na tabela de tipos.
                var cmd = cn.CreateCommand();
                // COUNT(DISTINCT cupom_id) counts a coupon once per type even if it has several
                // lines of that type. The CAST on both sides matches ids whether they are stored
                // as text or integers. An unknown type shows its own code as the name.
                cmd.CommandText = @"
                SELECT cp.tipo_pagamento_id,
                       COALESCE(tp.nome, cp.tipo_pagamento_id) AS nome,
                       COUNT(DISTINCT cp.cupom_id) AS qtd,
                       COALESCE(SUM(cp.valor_total), 0) AS total
                FROM cupom_pagamento cp
                JOIN cupom c ON c.id = cp.cupom_id
                LEFT JOIN tipos_pagamento tp ON CAST(tp.id AS INTEGER) = CAST(cp.tipo_pagamento_id AS INTEGER)
                WHERE c.status = 'FINALIZADA' AND date(c.data_venda) = date('now', 'localtime')
                GROUP BY cp.tipo_pagamento_id
                ORDER BY total DESC";
                using (var rd = cmd.ExecuteReader())
                {
                    while (rd.Read())
                    {
                        lista.Add(new PagamentoDoDia
                        {
                            Codigo    = rd.IsDBNull(0) ? string.Empty : rd.GetString(0),
                            Nome      = rd.IsDBNull(1) ? "Outros" : rd.GetString(1),
                            Quantidade = rd.GetInt32(2),
                            Total     = rd.GetDecimal(3)
                        });
                    }
                }
            }
            return lista;
        }

        /// <summary>Executa uma query e aplica a primeira linha; ignora o erro se a tabela/coluna não existir.</summary>
        private static void Ler(SqliteConnection cn, string sql, Action<SqliteDataReader> aplicar)
        {
            try
            {
                using (var cmd = cn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    using (var rd = cmd.ExecuteReader())
                        if (rd.Read()) aplicar(rd);
                }
            }
            catch (SqliteException) { /* tabela inexistente — sem dado */ }
        }

        /// <summary>
        /// Cria as tabelas pizza_tamanhos / pizza_sabores / pizza_valores / pizza_config, se não existirem.
        /// </summary>
        public void CriarTabelasPizza()
        {
            // Public entry point that opens a connection just to run the idempotent table creation
            // below.
            using (var cn = Conn())
                CriarTabelasPizza(cn);
        }

        /// <summary>
        /// Each statement is idempotent. Sync, lookup and load call this first, so the pizza
        /// queries never hit a missing table.
        /// </summary>
        private static void CriarTabelasPizza(SqliteConnection cn)
        {
            Exec(cn, @"
                CREATE TABLE IF NOT EXISTS pizza_tamanhos (
                    id                 INTEGER PRIMARY KEY,
                    nome               TEXT NOT NULL,
                    maximo_sabores     INTEGER DEFAULT 1,
                    quantidade_pedacos INTEGER DEFAULT 0,
                    ordem              INTEGER DEFAULT 0
                );");
            // produto_id is the primary key, so a product can be registered as a flavor only once.
            Exec(cn, "CREATE TABLE IF NOT EXISTS pizza_sabores (produto_id INTEGER PRIMARY KEY);");
            Exec(cn, @"
                CREATE TABLE IF NOT EXISTS pizza_valores (
                    produto_id INTEGER NOT NULL,
                    tamanho_id INTEGER NOT NULL,
                    valor      REAL    NOT NULL,
                    PRIMARY KEY (produto_id, tamanho_id)
                );");
            // Key/value store; only the valor_pizza key is read and written in this code.
            Exec(cn, "CREATE TABLE IF NOT EXISTS pizza_config (chave TEXT PRIMARY KEY, valor TEXT);");
        }

        /// <summary>
        /// Substitui todas as tabelas pizza_* localmente numa única transação.
        /// Sempre sobrescreve com a configuração recebida.
        /// </summary>
        public void SincronizarPizza(PizzaConfigApiDto config)
        {
            // No exception is caught here: if any statement fails, the transaction is disposed
            // without a commit, the old pizza data stays in place, and the error reaches the
            // caller.
            using (var cn = Conn())
            {
                CriarTabelasPizza(cn);
                using (var tx = cn.BeginTransaction())
                {
                    // pizza_config is not cleared; its single key is overwritten further down.
                    ExecPizza(cn, tx, "DELETE FROM pizza_tamanhos;");
                    ExecPizza(cn, tx, "DELETE FROM pizza_sabores;");
                    ExecPizza(cn, tx, "DELETE FROM pizza_valores;");

                    // ordem follows the position in config.Tamanhos: the first size gets 0, the
                    // next 1, and so on. CarregarCardapioPizza sorts by it.
                    int ordem = 0;
                    foreach (var t in config.Tamanhos)
                        ExecPizza(cn, tx,
                            "INSERT OR REPLACE INTO pizza_tamanhos (id, nome, maximo_sabores, quantidade_pedacos, ordem) VALUES ($id, $nome, $max, $pedacos, $ordem);",
                            ("$id", t.Id), ("$nome", t.Nome ?? ""), ("$max", t.MaximoSabores), ("$pedacos", t.QuantidadePedacos), ("$ordem", ordem++));

                    // Distinct is required because pizza_sabores has produto_id as its primary key
                    // and this is a plain INSERT; a repeated id would fail and roll back the whole
                    // sync.
                    foreach (var sid in config.Sabores.Distinct())
                        ExecPizza(cn, tx,
                            "INSERT INTO pizza_sabores (produto_id) VALUES ($id);",
                            ("$id", sid));

                    // INSERT OR REPLACE on (produto_id, tamanho_id) means the last duplicate pair
                    // in config.Valores wins.
                    foreach (var v in config.Valores)
                        ExecPizza(cn, tx,
                            "INSERT OR REPLACE INTO pizza_valores (produto_id, tamanho_id, valor) VALUES ($p, $t, $v);",
                            ("$p", v.ProdutoId), ("$t", v.TamanhoId), ("$v", v.Valor));

                    // Normalizes the rule to two values: only the exact text "valor_maior" is
                    // kept, and anything else, including null, is stored as "divide".
                    ExecPizza(cn, tx,
                        "INSERT OR REPLACE INTO pizza_config (chave, valor) VALUES ('valor_pizza', $v);",
                        ("$v", config.ValorPizza == "valor_maior" ? "valor_maior" : "divide"));

                    tx.Commit();
                }
            }
        }

        /// <summary>
        /// Runs one statement inside the given transaction. Each tuple is a parameter name and
        /// value, and a null value is sent as SQL NULL through DBNull.Value.
        /// </summary>
        private static void ExecPizza(SqliteConnection cn, SqliteTransaction tx, string sql, params (string, object?)[] ps)
        {
            using (var cmd = cn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = sql;
                foreach (var (n, v) in ps)
                    cmd.Parameters.AddWithValue(n, v ?? (object)DBNull.Value);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>True se o produto está cadastrado como sabor de pizza (pizza_sabores).</summary>
        public bool ProdutoEhPizza(int produtoId)
        {
            // Ids of zero or less return false without opening a connection.
            if (produtoId <= 0) return false;
            using (var cn = Conn())
            {
                CriarTabelasPizza(cn);
                var cmd = cn.CreateCommand();
                cmd.CommandText = "SELECT 1 FROM pizza_sabores WHERE produto_id = $id LIMIT 1;";
                cmd.Parameters.AddWithValue("$id", produtoId);
                // The query selects a constant 1, so any matching row gives a non-null scalar; no
                // row gives null.
                return cmd.ExecuteScalar() != null;
            }
        }

        /// <summary>
        /// Carrega tamanhos, valores de cada sabor por tamanho e a configuração de rateio de
        /// sabor maior. Se as tabelas pizza_* ainda estiverem vazias, retorna
        /// cardápio vazio + ValorMaior=false.
        /// </summary>
        public PizzaCardapio CarregarCardapioPizza()
        {
            // Empty tables produce an empty catalog rather than an error, because the tables are
            // created first.
            var cardapio = new PizzaCardapio();
            using (var cn = Conn())
            {
                CriarTabelasPizza(cn);

                var cmd = cn.CreateCommand();
                cmd.CommandText = "SELECT valor FROM pizza_config WHERE chave = 'valor_pizza';";
                // A missing row makes ExecuteScalar return null, so ValorMaior is false; only the
                // exact text "valor_maior" sets it.
                cardapio.ValorMaior = (cmd.ExecuteScalar() as string) == "valor_maior";

                cmd = cn.CreateCommand();
                // Sorted by ordem, the sync position, with id as tiebreaker. The NULL fallbacks
                // below match the column defaults.
                cmd.CommandText = "SELECT id, nome, maximo_sabores, quantidade_pedacos FROM pizza_tamanhos ORDER BY ordem, id;";
                using (var rd = cmd.ExecuteReader())
                    while (rd.Read())
                        cardapio.Tamanhos.Add(new PizzaTamanho
                        {
                            Id                = rd.GetInt32(0),
                            Nome              = rd.IsDBNull(1) ? "" : rd.GetString(1),
                            MaximoSabores     = rd.IsDBNull(2) ? 1 : rd.GetInt32(2),
                            QuantidadePedacos = rd.IsDBNull(3) ? 0 : rd.GetInt32(3)
                        });

                // Indexes the loaded flavors by product id so the price rows can be attached to
                // them in the last query.
                var saboresPorId = new Dictionary<int, PizzaSabor>();
                cmd = cn.CreateCommand();
                // Only flavors whose product is active (status 1 or NULL) are loaded. A flavor id
                // with no produtos row drops out of the inner join.
                cmd.CommandText = @"
                SELECT p.id, p.nome, p.valor_unitario
                FROM pizza_sabores s
                JOIN produtos p ON p.id = s.produto_id
                WHERE (p.status = 1 OR p.status IS NULL)
                ORDER BY p.nome;";
                using (var rd = cmd.ExecuteReader())
                    while (rd.Read())
                    {
                        // valor_unitario is read as a raw value and turned into invariant text, so
                        // a REAL or a TEXT column both parse. Example: 12.5 becomes "12.5", which
                        // parses as 12.5m. A value that cannot be parsed gives 0.
                        decimal.TryParse(rd.IsDBNull(2) ? "0" : Convert.ToString(rd.GetValue(2), CultureInfo.InvariantCulture), NumberStyles.Any,
                            CultureInfo.InvariantCulture, out var unit);
                        var s = new PizzaSabor
                        {
                            ProdutoId     = rd.GetInt32(0),
                            Nome          = rd.IsDBNull(1) ? "" : rd.GetString(1),
                            ValorUnitario = unit
                        };
                        // Keyed by id; the list and the dictionary share the same objects, so
                        // prices added through the dictionary show up in cardapio.Sabores.
                        saboresPorId[s.ProdutoId] = s;
                        cardapio.Sabores.Add(s);
                    }

                cmd = cn.CreateCommand();
                cmd.CommandText = "SELECT produto_id, tamanho_id, valor FROM pizza_valores;";
                using (var rd = cmd.ExecuteReader())
                    while (rd.Read())
                        if (saboresPorId.TryGetValue(rd.GetInt32(0), out var s))
                            s.Valores[rd.GetInt32(1)] = rd.GetDecimal(2);
            }
            return cardapio;
        }

        /// <summary>
        /// Idempotent; creates the ratings table with enviado defaulting to 0 for each new row.
        /// </summary>
        private static void GarantirTabelaPlenaAvaliacoes(SqliteConnection connection)
        {
            var cmd = connection.CreateCommand();
            cmd.CommandText = @"
                CREATE TABLE IF NOT EXISTS plena_avaliacoes (
                    id          INTEGER PRIMARY KEY AUTOINCREMENT,
                    usuario_id  INTEGER NOT NULL,
                    nota        INTEGER NOT NULL,
                    comentario  TEXT,
                    versao      TEXT,
                    criado_em   TEXT    NOT NULL DEFAULT CURRENT_TIMESTAMP,
                    enviado     INTEGER NOT NULL DEFAULT 0
                );";
            cmd.ExecuteNonQuery();
        }

        public bool SalvarAvaliacaoPlena(int usuarioId, int nota, string comentario, string versao)
        {
            // Scores outside 1 to 5 return false before any database access.
            if (nota < 1 || nota > 5)
                return false;

            try
            {
                using (var connection = Conn())
                {
                    GarantirTabelaPlenaAvaliacoes(connection);

                    var cmd = connection.CreateCommand();
                    cmd.CommandText = @"
                    INSERT INTO plena_avaliacoes (usuario_id, nota, comentario, versao, criado_em)
                    VALUES ($usuario_id, $nota, $comentario, $versao, datetime('now', 'localtime'));";
                    cmd.Parameters.AddWithValue("$usuario_id", usuarioId);
                    cmd.Parameters.AddWithValue("$nota", nota);
                    // A blank comment is stored as NULL; any other comment is trimmed first.
                    cmd.Parameters.AddWithValue("$comentario",
                        !string.IsNullOrWhiteSpace(comentario) ? comentario.Trim() : (object)DBNull.Value);
                    // A null version becomes an empty string rather than NULL.
                    cmd.Parameters.AddWithValue("$versao", versao ?? string.Empty);
                    cmd.ExecuteNonQuery();
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Every database failure is logged and reported as false, so the caller only
                // learns whether the row was saved.
                Logger.Error("Erro ao gravar avaliação da Plena", ex, nameof(DatabaseHelper) + "." + nameof(SalvarAvaliacaoPlena));
                return false;
            }
        }

        /// <summary>
        /// Adiciona as colunas de grade na tabela produtos, se ainda não existirem.
        /// </summary>
        private void EnsureProdutosVariacaoColumns(SqliteConnection connection)
        {
            var cols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var cmd = connection.CreateCommand();
            cmd.CommandText = "PRAGMA table_info(produtos);";
            using (var r = cmd.ExecuteReader())
                while (r.Read()) cols.Add(r.GetString(1));

            // Each column is added only when missing, so the method can run repeatedly. Existing
            // rows get the DEFAULT where one is declared, and NULL otherwise.
            if (!cols.Contains("tipo_carne"))
            {
                var c = connection.CreateCommand();
                c.CommandText = "ALTER TABLE produtos ADD COLUMN tipo_carne INTEGER DEFAULT 0;";
                c.ExecuteNonQuery();
            }
            if (!cols.Contains("grade"))
            {
                var c = connection.CreateCommand();
                c.CommandText = "ALTER TABLE produtos ADD COLUMN grade INTEGER DEFAULT 0;";
                c.ExecuteNonQuery();
            }
            if (!cols.Contains("str_grade"))
            {
                var c = connection.CreateCommand();
                c.CommandText = "ALTER TABLE produtos ADD COLUMN str_grade TEXT;";
                c.ExecuteNonQuery();
            }
            if (!cols.Contains("referencia_grade"))
            {
                var c = connection.CreateCommand();
                c.CommandText = "ALTER TABLE produtos ADD COLUMN referencia_grade TEXT;";
                c.ExecuteNonQuery();
            }
            if (!cols.Contains("variacao_modelo_id"))
            {
                var c = connection.CreateCommand();
                c.CommandText = "ALTER TABLE produtos ADD COLUMN variacao_modelo_id INTEGER;";
                c.ExecuteNonQuery();
            }

            // The index is created after the columns because it needs referencia_grade to exist.
            var idx = connection.CreateCommand();
            idx.CommandText = "CREATE INDEX IF NOT EXISTS idx_produtos_referencia_grade ON produtos(referencia_grade);";
            idx.ExecuteNonQuery();
        }

        private void EnsureProdutoVariacoesTable(SqliteConnection connection)
        {
            var cmd = connection.CreateCommand();
            // Several statements in one command text: the table and its two indexes are created by
            // the single ExecuteNonQuery below.
            cmd.CommandText = @"
                CREATE TABLE IF NOT EXISTS produto_variacoes (
                    id INTEGER PRIMARY KEY,
                    produto_id INTEGER NOT NULL,
                    descricao TEXT,
                    valor REAL DEFAULT 0,
                    codigo_barras TEXT,
                    referencia TEXT,
                    imagem TEXT,
                    estoque_quantidade REAL DEFAULT 0
                );
                CREATE INDEX IF NOT EXISTS idx_produto_variacoes_produto ON produto_variacoes(produto_id);
                CREATE INDEX IF NOT EXISTS idx_produto_variacoes_cb ON produto_variacoes(codigo_barras);";
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Produto tem variações de grade ou variações próprias cadastradas?
        /// Nesse caso o atendente precisa escolher a variação antes de incluir na venda.
        /// </summary>
        public bool ProdutoRequerSelecaoVariacao(Produto produto)
        {
            // A null product never needs a selection.
            if (produto == null)
                return false;
            // A product with a non-blank StrGrade returns false before any lookup.
            if (!string.IsNullOrWhiteSpace(produto.StrGrade))
                return false;
            // Grade variations are checked only when Grade is non-zero and ReferenciaGrade is
            // filled in. Example: Grade 1 with a reference that returns no grade variations falls
            // through to the product's own variations.
            if (produto.Grade != 0 && !string.IsNullOrWhiteSpace(produto.ReferenciaGrade))
            {
                if (ListarVariacoesGrade(produto.ReferenciaGrade).Count >= 1)
                    return true;
            }
            return ListarVariacoesProduto(produto.Id).Count >= 1;
        }

        public void SincronizarProdutoVariacoes(IEnumerable<ProdutoVariacao> itens)
        {
            // Opens its own connection and lets exceptions propagate. A failure before Commit
            // rolls back, so the previous variations stay in place.
            using (var connection = new SqliteConnection(_connectionString))
            {
                connection.Open();
                EnsureProdutoVariacoesTable(connection);
                using (var transaction = connection.BeginTransaction())
                {
                    // Full replace: every existing variation is deleted before the incoming list
                    // is written.
                    var deleteCmd = connection.CreateCommand();
                    deleteCmd.Transaction = transaction;
                    deleteCmd.CommandText = "DELETE FROM produto_variacoes";
                    deleteCmd.ExecuteNonQuery();

                    foreach (var item in itens)
                    {
                        // Items with a non-positive id or product id are skipped silently.
                        if (item.Id <= 0 || item.ProdutoId <= 0)
                            continue;

                        var insertCmd = connection.CreateCommand();
                        insertCmd.Transaction = transaction;
                        // INSERT OR REPLACE on the id key means a repeated Id in the input keeps
                        // the last item.
                        insertCmd.CommandText = @"
                    INSERT OR REPLACE INTO produto_variacoes
                    (id, produto_id, descricao, valor, codigo_barras, referencia, imagem, estoque_quantidade)
                    VALUES ($id, $pid, $desc, $val, $cb, $ref, $img, $est)";
                        insertCmd.Parameters.AddWithValue("$id", item.Id);
                        insertCmd.Parameters.AddWithValue("$pid", item.ProdutoId);
                        // A null description is stored as an empty string, while the barcode,
                        // reference and image keep NULL.
                        insertCmd.Parameters.AddWithValue("$desc", item.Descricao ?? "");
                        insertCmd.Parameters.AddWithValue("$val", item.Valor);
                        insertCmd.Parameters.AddWithValue("$cb", (object?)item.CodigoBarras ?? DBNull.Value);
                        insertCmd.Parameters.AddWithValue("$ref", (object?)item.Referencia ?? DBNull.Value);
                        insertCmd.Parameters.AddWithValue("$img", (object?)item.Imagem ?? DBNull.Value);
                        insertCmd.Parameters.AddWithValue("$est", item.EstoqueQuantidade);
                        insertCmd.ExecuteNonQuery();
                    }

                    transaction.Commit();
                }
            }
        }
    }
}
