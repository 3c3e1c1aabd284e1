using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace PDV.Garcom
{
    /// <summary>
    /// An instance holds only the connection string, so several instances over the same path are
    /// interchangeable. Write serialization comes from the static WriteLock, which all instances in
    /// the process share, together with SQLite's own locking across processes.
    /// </summary>
    public class GarcomDb
    {
        /// <summary>
        /// Built once in the constructor and used for every connection. Nothing else is cached per
        /// instance, so each method call sees the database as it is at that moment.
        /// </summary>
        private readonly string _cs;

        /// <summary>Linhas de escrita (comanda, finalização, mesa, fila sync) nunca concorrem no mesmo processo.</summary>
        private static readonly object WriteLock = new();

        public GarcomDb(string dbPath)
        {
            // The path is placed into the string as given. Default Timeout sets the command
            // timeout for this connection string to 30 seconds, which matches the 30 000 ms
            // busy_timeout set in AplicarPragmas.
            _cs = $"Data Source={dbPath};Default Timeout=30";
        }

        private SqliteConnection Conn()
        {
            var cn = new SqliteConnection(_cs);
            cn.Open();
            // Runs on every open, not once per database, because most of these settings last only
            // for the life of the connection.
            AplicarPragmas(cn);
            return cn;
        }

        /// <summary>Pragmas aplicados a cada conexão aberta.</summary>
        private static void AplicarPragmas(SqliteConnection cn)
        {
            // Makes a statement wait up to 30 s for a lock held by another connection or process
            // instead of failing at once with a busy error. The BEGIN IMMEDIATE transactions
            // depend on this wait.
            ExecSemParam(cn, "PRAGMA busy_timeout=30000;");
            // WAL lets readers continue while one writer commits. The mode is stored in the
            // database file, so repeating it on later connections changes nothing.
            ExecSemParam(cn, "PRAGMA journal_mode=WAL;");
            // With WAL, NORMAL syncs less often than FULL. A power loss can drop the last commits,
            // but the database file stays consistent.
            ExecSemParam(cn, "PRAGMA synchronous=NORMAL;");
            // SQLite leaves foreign key enforcement off on each new connection, so it has to be
            // switched on again every time for the schema's constraints to be checked.
            ExecSemParam(cn, "PRAGMA foreign_keys=ON;");
            // A negative cache_size is a size in KiB, so each connection keeps about 16 MB of page
            // cache. temp_store keeps temporary tables and indices in memory.
            ExecSemParam(cn, "PRAGMA temp_store=MEMORY;");
            ExecSemParam(cn, "PRAGMA cache_size=-16000;");
        }

        /// <summary>Cria tabelas e colunas se não existirem.</summary>
        public void GarantirTabelas()
        {
            // Safe to run repeatedly: each table uses IF NOT EXISTS and each column is checked
            // before its ALTER. The ALTERs on comandas and comanda_itens need those tables to
            // exist already, because ColunaExiste returns false for a missing table and the ALTER
            // then throws. LoginGarcom and PodeFinalizarMesa call this method on every call.
            using var cn = Conn();

            // Tabela de garçons (criada pelo servidor se não existir)
            using var cmd = cn.CreateCommand();
            // The PIN is stored as TEXT and LoginGarcom compares it as text after trimming. A
            // row's id comes from AUTOINCREMENT.
            cmd.CommandText = """
                CREATE TABLE IF NOT EXISTS garcons (
                    id   INTEGER PRIMARY KEY AUTOINCREMENT,
                    nome TEXT NOT NULL,
                    pin  TEXT NOT NULL
                );
                """;
            cmd.ExecuteNonQuery();

            // Adding the column with DEFAULT 0 makes existing waiters read as 0, so nobody may
            // finalize until the flag is set to 1. The readers also wrap it in COALESCE.
            if (!ColunaExiste(cn, "garcons", "pode_finalizar_mesa"))
            {
                using var upd = cn.CreateCommand();
                upd.CommandText = "ALTER TABLE garcons ADD COLUMN pode_finalizar_mesa INTEGER DEFAULT 0;";
                upd.ExecuteNonQuery();
            }

            // Each finalized table becomes one row here with status PENDENTE. The items and
            // payments are kept as JSON snapshots because FinalizarMesa deletes the comanda and
            // its item rows in the same transaction.
            ExecSemParam(cn, """
                CREATE TABLE IF NOT EXISTS garcom_finalizacoes (
                    id              INTEGER PRIMARY KEY AUTOINCREMENT,
                    comanda_id      INTEGER NOT NULL,
                    mesa_nome       TEXT,
                    comanda_numero  TEXT,
                    cliente_nome    TEXT,
                    garcom_id       INTEGER,
                    garcom_nome     TEXT,
                    itens_json      TEXT NOT NULL,
                    subtotal        REAL DEFAULT 0,
                    acrescimo       REAL DEFAULT 0,
                    desconto        REAL DEFAULT 0,
                    taxa            REAL DEFAULT 0,
                    total           REAL DEFAULT 0,
                    pagamentos_json TEXT NOT NULL,
                    troco           REAL DEFAULT 0,
                    status          TEXT DEFAULT 'PENDENTE',
                    tentativas      INTEGER DEFAULT 0,
                    erro            TEXT,
                    numero_cupom    TEXT,
                    criado_em       TEXT,
                    processado_em   TEXT
                );
                """);

            // Coluna garcom_nome na comandas (identifica qual garçom abriu a comanda)
            if (!ColunaExiste(cn, "comandas", "garcom_nome"))
            {
                using var cg = cn.CreateCommand();
                cg.CommandText = "ALTER TABLE comandas ADD COLUMN garcom_nome TEXT;";
                cg.ExecuteNonQuery();
            }

            // Garante que adicionais_json exista em comanda_itens
            if (!ColunaExiste(cn, "comanda_itens", "adicionais_json"))
            {
                using var ci = cn.CreateCommand();
                ci.CommandText = "ALTER TABLE comanda_itens ADD COLUMN adicionais_json TEXT;";
                ci.ExecuteNonQuery();
            }

            // Pizza: registro do tamanho e dos sabores escolhidos (listas de ids em JSON)
            if (!ColunaExiste(cn, "comanda_itens", "tamanho_id"))
            {
                // tamanho_id and sabores_json are filled only for pizza items by
                // AdicionarItemCore. sabores_json holds the list of product ids, main product
                // first, which ListarItensPendentesImpressao reads back to print flavor lines.
                using var tz = cn.CreateCommand();
                tz.CommandText = "ALTER TABLE comanda_itens ADD COLUMN tamanho_id INTEGER;";
                tz.ExecuteNonQuery();
            }
            if (!ColunaExiste(cn, "comanda_itens", "sabores_json"))
            {
                using var ss = cn.CreateCommand();
                ss.CommandText = "ALTER TABLE comanda_itens ADD COLUMN sabores_json TEXT;";
                ss.ExecuteNonQuery();
            }

            // Tipo da carne do item: mal passada/ao ponto/bem passada
            if (!ColunaExiste(cn, "comanda_itens", "ponto_carne"))
            {
                // Holds one of the PontosCarne strings in its canonical spelling, or NULL for
                // products that are not meat.
                ExecSemParam(cn, "ALTER TABLE comanda_itens ADD COLUMN ponto_carne TEXT;");
            }

            // Tabelas de adicionais (sync com PDV)
            using var adCmd = cn.CreateCommand();
            // A plain INTEGER PRIMARY KEY without AUTOINCREMENT, so rows keep whatever ids are
            // inserted with them. status 1 means active for ListarAdicionaisProduto.
            adCmd.CommandText = """
                CREATE TABLE IF NOT EXISTS adicionais (
                    id     INTEGER PRIMARY KEY,
                    nome   TEXT NOT NULL,
                    valor  REAL DEFAULT 0,
                    status INTEGER DEFAULT 1
                );
                """;
            adCmd.ExecuteNonQuery();

            using var paCmd = cn.CreateCommand();
            // A link table with no key, so duplicate pairs are possible. ListarAdicionaisProduto
            // groups by adicional id so a repeated link does not list an adicional twice.
            paCmd.CommandText = """
                CREATE TABLE IF NOT EXISTS produto_adicionais (
                    produto_id   INTEGER,
                    adicional_id INTEGER
                );
                """;
            paCmd.ExecuteNonQuery();

            // A value of 0 in minimo_escolha or maximo_escolha means no limit on that side, as
            // ValidarEscolhaAdicionais applies it.
            ExecSemParam(cn, """
                CREATE TABLE IF NOT EXISTS categorias_adicional (
                    id             INTEGER PRIMARY KEY,
                    nome           TEXT NOT NULL,
                    minimo_escolha INTEGER DEFAULT 0,
                    maximo_escolha INTEGER DEFAULT 0
                );
                """);

            // Links an adicional to its category. NULL leaves the adicional outside every min/max
            // rule.
            if (!ColunaExiste(cn, "adicionais", "categoria_id"))
            {
                ExecSemParam(cn, "ALTER TABLE adicionais ADD COLUMN categoria_id INTEGER;");
            }

            // Config de mesas (taxa configurada pelo gerente no PDV)
            using var cfgCmd = cn.CreateCommand();
            // A single settings row is expected. Every reader uses LIMIT 1, so if extra rows
            // exist, whichever one SQLite returns first wins.
            cfgCmd.CommandText = """
                CREATE TABLE IF NOT EXISTS config_mesas (
                    id                      INTEGER PRIMARY KEY AUTOINCREMENT,
                    taxa_servico_percentual REAL    DEFAULT 10,
                    taxa_servico_ativa      INTEGER DEFAULT 1
                );
                """;
            cfgCmd.ExecuteNonQuery();

            // The four production-ticket settings below all default to 0.
            // ObterConfigImpressaoProducao clamps font and spacing to 0..3, LerPizzaUmSabor clamps
            // the pizza mode to 0..2, and ImprimirClienteProducao treats only 1 as on.
            if (!ColunaExiste(cn, "config_mesas", "producao_tamanho_fonte"))
            {
                using var addFonte = cn.CreateCommand();
                addFonte.CommandText = "ALTER TABLE config_mesas ADD COLUMN producao_tamanho_fonte INTEGER DEFAULT 0;";
                addFonte.ExecuteNonQuery();
            }

            if (!ColunaExiste(cn, "config_mesas", "producao_espacamento_itens"))
            {
                using var addEspaco = cn.CreateCommand();
                addEspaco.CommandText = "ALTER TABLE config_mesas ADD COLUMN producao_espacamento_itens INTEGER DEFAULT 0;";
                addEspaco.ExecuteNonQuery();
            }

            if (!ColunaExiste(cn, "config_mesas", "producao_pizza_um_sabor"))
            {
                using var addPizza = cn.CreateCommand();
                addPizza.CommandText = "ALTER TABLE config_mesas ADD COLUMN producao_pizza_um_sabor INTEGER DEFAULT 0;";
                addPizza.ExecuteNonQuery();
            }

            if (!ColunaExiste(cn, "config_mesas", "producao_nome_cliente"))
            {
                using var addNome = cn.CreateCommand();
                addNome.CommandText = "ALTER TABLE config_mesas ADD COLUMN producao_nome_cliente INTEGER DEFAULT 0;";
                addNome.ExecuteNonQuery();
            }

            // Seeds one row with a 10% fee that is active, and only when the table is empty.
            // Repeated runs therefore never add a second row.
            using var checkCfg = cn.CreateCommand();
            checkCfg.CommandText = "SELECT COUNT(*) FROM config_mesas;";
            var cfgCount = Convert.ToInt32(checkCfg.ExecuteScalar() ?? 0);
            if (cfgCount == 0)
            {
                using var insCfg = cn.CreateCommand();
                insCfg.CommandText = "INSERT INTO config_mesas (taxa_servico_percentual, taxa_servico_ativa) VALUES (10, 1);";
                insCfg.ExecuteNonQuery();
            }
        }

        private static bool ColunaExiste(SqliteConnection cn, string tabela, string coluna)
        {
            using var cmd = cn.CreateCommand();
            cmd.CommandText = $"PRAGMA table_info({tabela});";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                if (string.Equals(r.GetString(1), coluna, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        // ── Garçom ────────────────────────────────────────────────────────────

        public GarcomDto? LoginGarcom(string pin)
        {
            // Runs the schema check first so the garcons table and the pode_finalizar_mesa column
            // exist before the SELECT uses them.
            GarantirTabelas();
            using var cn = Conn();
            using var cmd = cn.CreateCommand();
            // LIMIT 1 means that if two waiters share a PIN, SQLite returns whichever row it finds
            // first. A NULL flag reads as 0.
            cmd.CommandText = "SELECT id, nome, COALESCE(pode_finalizar_mesa, 0) FROM garcons WHERE pin = $pin LIMIT 1;";
            // A null PIN becomes an empty string and surrounding spaces are removed, so " 1234 "
            // matches "1234".
            cmd.Parameters.AddWithValue("$pin", (pin ?? "").Trim());
            using var r = cmd.ExecuteReader();
            // Returns null when no row matches. Only a flag of exactly 1 grants permission to
            // finalize.
            if (!r.Read()) return null;
            return new GarcomDto { Id = r.GetInt32(0), Nome = r.GetString(1), PodeFinalizarMesa = r.GetInt32(2) == 1 };
        }

        /// <summary>
        /// An unknown id gives no row, ExecuteScalar returns null, and that is read as 0, so the
        /// result is false.
        /// </summary>
        public bool PodeFinalizarMesa(int garcomId)
        {
            GarantirTabelas();
            using var cn = Conn();
            using var cmd = cn.CreateCommand();
            cmd.CommandText = "SELECT COALESCE(pode_finalizar_mesa, 0) FROM garcons WHERE id = $id LIMIT 1;";
            cmd.Parameters.AddWithValue("$id", garcomId);
            // Only the value 1 counts as permission. 0, 2 or NULL all give false.
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }

        /// <summary>
        /// Opens a fresh connection and does not run GarantirTabelas, because the caixa table is
        /// not created by this class.
        /// </summary>
        public bool CaixaAberto()
        {
            using var cn = Conn();
            using var check = cn.CreateCommand();
            check.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='caixa';";
            // A database without a caixa table counts as closed, so no query is made against a
            // table that does not exist.
            if (Convert.ToInt32(check.ExecuteScalar() ?? 0) == 0) return false;

            using var cmd = cn.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM caixa WHERE status = 1;";
            // Any row with status 1 is enough. With two open rows the result is still true.
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) > 0;
        }

        // ── Mesas ─────────────────────────────────────────────────────────────

        public List<MesaDto> ListarMesas()
        {
            // Loads active tables, attaches their open comandas, then fixes the stored ocupada
            // flag to match. Tables are sorted by name as text, so "Mesa 10" comes before "Mesa
            // 2".
            var mesas = new List<MesaDto>();

            using var cn = Conn();
            using var cmd = cn.CreateCommand();
            cmd.CommandText = "SELECT id, nome, ocupada, status FROM mesas WHERE status=1 ORDER BY nome;";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                mesas.Add(new MesaDto
                {
                    Id      = r.GetInt32(0),
                    Nome    = r.GetString(1),
                    Ocupada = r.GetInt32(2),
                    Comandas = new List<ComandaResumoDto>()
                });
            }

            // Carrega todas as comandas abertas em 1 query, na mesma conexão.
            foreach (var (mesaId, resumo) in LerComandasAbertas(cn))
            {
                // Open comandas with no mesa_id, or whose table is not active, find no match and
                // are dropped here. ListarComandasSemMesa lists them instead.
                var mesa = mesaId.HasValue ? mesas.FirstOrDefault(m => m.Id == mesaId.Value) : null;
                mesa?.Comandas.Add(resumo);
            }

            // Sincroniza flag ocupada no SQLite caso esteja fora de sync
            foreach (var mesa in mesas)
            {
                // A table counts as occupied exactly when it has at least one open comanda. For
                // example, ocupada=1 with no open comanda is rewritten as 0, both in the DTO and
                // in the database.
                int shouldBe = mesa.Comandas.Count > 0 ? 1 : 0;
                if (mesa.Ocupada != shouldBe)
                {
                    mesa.Ocupada = shouldBe;
                    using var upd = cn.CreateCommand();
                    upd.CommandText = "UPDATE mesas SET ocupada=$o WHERE id=$id;";
                    upd.Parameters.AddWithValue("$o", shouldBe);
                    upd.Parameters.AddWithValue("$id", mesa.Id);
                    upd.ExecuteNonQuery();
                }
            }

            return mesas;
        }

        /// <summary>Comandas abertas que não estão presas a nenhuma mesa ativa (avulsas ou de mesa desativada).</summary>
        public List<ComandaResumoDto> ListarComandasSemMesa()
        {
            // Reads the active table ids, then keeps the open comandas whose mesa_id is NULL or
            // not in that set.
            using var cn = Conn();

            // Comandas de mesa ativa ficam na lista de mesas e não aparecem aqui.
            var mesasAtivas = new HashSet<int>();
            using (var q = cn.CreateCommand())
            {
                q.CommandText = "SELECT id FROM mesas WHERE status=1;";
                using var r = q.ExecuteReader();
                while (r.Read()) mesasAtivas.Add(r.GetInt32(0));
            }

            // Numeric card numbers are sorted first by value: "002", "010" and "1001" sort as 2,
            // 10 and 1001. A null or non-numeric number sorts after all of them as int.MaxValue,
            // and ties are broken by id.
            return LerComandasAbertas(cn)
                .Where(x => !x.Item1.HasValue || !mesasAtivas.Contains(x.Item1.Value))
                .Select(x => x.Item2)
                .OrderBy(c => int.TryParse(c.ComandaNumero, out var n) ? n : int.MaxValue)
                .ThenBy(c => c.Id)
                .ToList();
        }

        /// <summary>Comandas abertas pareadas com o ID da mesa (null se for comanda "sem mesa"), ordem por id.</summary>
        private List<(int?, ComandaResumoDto)> LerComandasAbertas(SqliteConnection cn)
        {
            // A comanda is open when both status=1 and em_atendimento=1. The items column is
            // counted by a subquery, so a comanda with no items shows 0.
            var resultado = new List<(int?, ComandaResumoDto)>();

            using var cmd = cn.CreateCommand();
            // The stored total is the sum of item subtotals written by RecalcularTotalComanda.
            // Acréscimo, desconto and the fee are applied on top of it in C#.
            cmd.CommandText = """
                SELECT c.id, c.mesa_id, c.comanda_numero, c.cliente_nome, c.total, c.confirma_mesa,
                       c.acrescimo, c.desconto, c.taxa, c.percentual_taxa, c.taxa_ativa,
                       (SELECT COUNT(*) FROM comanda_itens ci WHERE ci.comanda_id = c.id) AS itens_count,
                       c.aberto_em
                FROM comandas c
                WHERE c.status=1 AND c.em_atendimento=1
                ORDER BY c.id;
                """;

            using var r = cmd.ExecuteReader();
            // The fee settings are read once per call and reused for every row instead of being
            // queried for each comanda.
            var (cfgPercentual, cfgAtiva) = ObterConfigTaxa(cn);
            while (r.Read())
            {
                int? cMesaId = r.IsDBNull(1) ? null : r.GetInt32(1);
                decimal acrescimo = r.IsDBNull(6) ? 0 : r.GetDecimal(6);
                decimal desconto = r.IsDBNull(7) ? 0 : r.GetDecimal(7);
                decimal total = r.GetDecimal(4);
                decimal? percentualDb = r.IsDBNull(9) ? null : r.GetDecimal(9);
                int? taxaAtivaDb = r.IsDBNull(10) ? null : r.GetInt32(10);
                // A stored percentage above zero wins over the config value. A NULL or unset flag
                // falls back to the config, following the rules in ResolverTaxaComanda.
                var (percentualTaxa, taxaAtiva) = ResolverTaxaComanda(percentualDb, taxaAtivaDb, cfgPercentual, cfgAtiva);
                AplicarTotaisComTaxa(total, acrescimo, desconto, percentualTaxa, taxaAtiva,
                    cfgPercentual, cfgAtiva, out var subtotal, out var taxa, out var totalLiquido);
                resultado.Add((cMesaId, new ComandaResumoDto
                {
                    Id             = r.GetInt32(0),
                    ComandaNumero  = r.IsDBNull(2) ? null : r.GetString(2),
                    ClienteNome    = r.IsDBNull(3) ? null : r.GetString(3),
                    Total          = total,
                    ConfirmaMesa   = r.IsDBNull(5) ? 0 : r.GetInt32(5),
                    ItensCount     = r.GetInt32(11),
                    Subtotal       = subtotal,
                    Taxa           = taxa,
                    PercentualTaxa = percentualTaxa,
                    TaxaAtiva      = taxaAtiva,
                    TotalLiquido   = totalLiquido,
                    AbertoEm       = r.IsDBNull(12) ? null : r.GetString(12)
                }));
            }
            return resultado;
        }

        // ── Produtos ──────────────────────────────────────────────────────────

        /// <summary>Produtos ocultos em mesas ficam fora do app do garçom. A coluna só existe após o schema da
        /// aplicação principal criar/migrar o banco; a primeira leitura é cacheada neste processo.</summary>
        private static volatile bool _colunaOcultarMesas;

        /// <summary>
        /// Returns a fragment that starts with " AND" for appending to a WHERE clause, or an empty
        /// string if the column is missing. Once the column is found, the static flag stays true
        /// for the life of the process and the check is skipped. While the column is absent, the
        /// check runs on every call.
        /// </summary>
        private static string FiltroOcultarMesas(SqliteConnection cn)
        {
            if (!_colunaOcultarMesas)
            {
                using var check = cn.CreateCommand();
                check.CommandText = "SELECT 1 FROM pragma_table_info('produtos') WHERE name = 'ocultar_mesas';";
                _colunaOcultarMesas = check.ExecuteScalar() != null;
            }

            return _colunaOcultarMesas ? " AND COALESCE(ocultar_mesas, 0) = 0" : "";
        }

        /// <summary>Produto de carne: o garçom escolhe o ponto na hora do pedido. Como em FiltroOcultarMesas,
        /// a coluna tipo_carne só existe depois que a aplicação principal migrou o banco — sem ela, usa 0
        /// (não é carne). O resultado vem como expressão SQL pronta para o SELECT.</summary>
        private static volatile bool _colunaTipoCarne;

        /// <summary>
        /// Returns a SQL expression, not a value. Before the column exists it yields the literal 0,
        /// so the SELECT still has an eighth column and TipoCarne reads as false. Caching works as
        /// in FiltroOcultarMesas.
        /// </summary>
        private static string ColunaTipoCarne(SqliteConnection cn)
        {
            if (!_colunaTipoCarne)
            {
                using var check = cn.CreateCommand();
                check.CommandText = "SELECT 1 FROM pragma_table_info('produtos') WHERE name = 'tipo_carne';";
                _colunaTipoCarne = check.ExecuteScalar() != null;
            }

            return _colunaTipoCarne ? "COALESCE(tipo_carne, 0)" : "0";
        }

        /// <summary>
        /// Lists each distinct category among active products (status 1 or NULL), excluding
        /// products hidden from tables. A blank or NULL category is reported as "Geral".
        /// </summary>
        public List<string> ListarCategorias()
        {
            var lista = new List<string>();
            using var cn = Conn();
            using var cmd = cn.CreateCommand();
            // The category is normalized the same way here as in BuscarProdutosPorCategoria, so
            // the names returned can be passed back as a filter.
            cmd.CommandText = $"""
                SELECT DISTINCT COALESCE(NULLIF(TRIM(categoria), ''), 'Geral') as cat
                FROM produtos
                WHERE (status = 1 OR status IS NULL){FiltroOcultarMesas(cn)}
                ORDER BY cat;
                """;
            using var r = cmd.ExecuteReader();
            while (r.Read()) lista.Add(r.GetString(0));
            return lista;
        }

        /// <summary>
        /// A null category returns every active, visible product. Any other value is compared with
        /// the normalized category, so "Geral" also matches products whose category is blank.
        /// </summary>
        public List<ProdutoDto> BuscarProdutosPorCategoria(string? categoria)
        {
            var lista = new List<ProdutoDto>();
            using var cn = Conn();
            using var cmd = cn.CreateCommand();
            cmd.CommandText = $"""
                SELECT id, nome, codigo_barras, valor_unitario, unidade,
                       COALESCE(NULLIF(TRIM(categoria), ''), 'Geral') as cat,
                       impressora_producao, {ColunaTipoCarne(cn)}
                FROM produtos
                WHERE (status = 1 OR status IS NULL)
                  AND ($cat IS NULL OR COALESCE(NULLIF(TRIM(categoria), ''), 'Geral') = $cat){FiltroOcultarMesas(cn)}
                ORDER BY nome;
                """;
            // A null category is sent as DBNull so that "$cat IS NULL" is true in the query.
            cmd.Parameters.AddWithValue("$cat", categoria ?? (object)DBNull.Value);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                lista.Add(new ProdutoDto
                {
                    Id             = r.GetInt32(0),
                    Nome           = r.GetString(1),
                    CodigoBarras   = r.IsDBNull(2) ? "" : r.GetString(2),
                    ValorUnitario  = r.IsDBNull(3) ? "0" : r.GetString(3),
                    Unidade        = r.IsDBNull(4) ? "UN" : r.GetString(4),
                    Categoria      = r.IsDBNull(5) ? "Geral" : r.GetString(5),
                    ImpressoraProducao = r.IsDBNull(6) ? "" : r.GetString(6),
                    TipoCarne      = r.GetInt32(7) == 1
                });
            }
            return lista;
        }

        /// <summary>
        /// Unlike the listing methods, this lookup does not filter on status or ocultar_mesas, so
        /// it also returns inactive or hidden products. valor_unitario is returned as text, and
        /// AdicionarItemCore parses it.
        /// </summary>
        public ProdutoDto? BuscarProdutoPorId(int id)
        {
            // Returns null when the id does not exist. A NULL unidade becomes "UN" and a NULL
            // price text becomes "0".
            using var cn = Conn();
            using var cmd = cn.CreateCommand();
            cmd.CommandText = $"""
                SELECT id, nome, codigo_barras, valor_unitario, unidade,
                       COALESCE(NULLIF(TRIM(categoria), ''), 'Geral') as cat,
                       impressora_producao, {ColunaTipoCarne(cn)}
                FROM produtos WHERE id=$id;
                """;
            cmd.Parameters.AddWithValue("$id", id);
            using var r = cmd.ExecuteReader();
            if (!r.Read()) return null;
            return new ProdutoDto
            {
                Id            = r.GetInt32(0),
                Nome          = r.GetString(1),
                CodigoBarras  = r.IsDBNull(2) ? "" : r.GetString(2),
                ValorUnitario = r.IsDBNull(3) ? "0" : r.GetString(3),
                Unidade       = r.IsDBNull(4) ? "UN" : r.GetString(4),
                Categoria     = r.IsDBNull(5) ? "Geral" : r.GetString(5),
                ImpressoraProducao = r.IsDBNull(6) ? "" : r.GetString(6),
                TipoCarne      = r.GetInt32(7) == 1
            };
        }

        // ── Comandas ──────────────────────────────────────────────────────────

        public ComandaDto? BuscarComanda(int id)
        {
            // Loads the comanda header, its items, its partial payments, and derived totals. It
            // accepts either a provisional or a final id.
            using var cn = Conn();
            // A negative id is translated through comandas_remap when a mapping exists. The
            // returned Id is therefore the current one, which can differ from the id passed in.
            id = ResolverIdRemap(cn, "comandas_remap", id);
            using var cmd = cn.CreateCommand();
            cmd.CommandText = """
                SELECT id, mesa_id, mesa_nome, comanda_numero, total, acrescimo, desconto,
                       taxa, percentual_taxa, taxa_ativa,
                       cliente_nome, cliente_fone, em_atendimento, status, confirma_mesa
                FROM comandas WHERE id=$id;
                """;
            cmd.Parameters.AddWithValue("$id", id);
            using var r = cmd.ExecuteReader();
            if (!r.Read()) return null;

            var c = new ComandaDto
            {
                Id               = r.GetInt32(0),
                MesaId           = r.IsDBNull(1) ? null : r.GetInt32(1),
                MesaNome         = r.IsDBNull(2) ? null : r.GetString(2),
                ComandaNumero    = r.IsDBNull(3) ? null : r.GetString(3),
                Total            = r.GetDecimal(4),
                Acrescimo        = r.IsDBNull(5) ? 0 : r.GetDecimal(5),
                Desconto         = r.IsDBNull(6) ? 0 : r.GetDecimal(6),
                Taxa             = r.IsDBNull(7) ? 0 : r.GetDecimal(7),
                PercentualTaxa   = r.IsDBNull(8) ? 0 : r.GetDecimal(8),
                TaxaAtiva        = !r.IsDBNull(9) && r.GetInt32(9) == 1,
                ClienteNome      = r.IsDBNull(10) ? null : r.GetString(10),
                ClienteFone      = r.IsDBNull(11) ? null : r.GetString(11),
                EmAtendimento    = r.GetInt32(12),
                Status           = r.GetInt32(13),
                ConfirmaMesa     = r.IsDBNull(14) ? 0 : r.GetInt32(14),
                Itens            = new List<ItemDto>()
            };

            // Itens
            using var itCmd = cn.CreateCommand();
            // Items are sorted by id, so items still holding negative temporary ids come before
            // those with final ids.
            itCmd.CommandText = """
                SELECT id, produto_id, produto_nome, unidade, quantidade, valor_unitario, sub_total, observacao, adicionais_json, enviado_cozinha, ponto_carne
                FROM comanda_itens WHERE comanda_id=$id ORDER BY id;
                """;
            itCmd.Parameters.AddWithValue("$id", id);
            using var ir = itCmd.ExecuteReader();
            while (ir.Read())
            {
                var adicionais = new List<AdicionalDto>();
                // An unreadable adicionais_json gives an empty list instead of an error, so one
                // bad row does not block loading the comanda.
                if (!ir.IsDBNull(8))
                {
                    try { adicionais = System.Text.Json.JsonSerializer.Deserialize<List<AdicionalDto>>(ir.GetString(8)) ?? new(); }
                    catch { adicionais = new(); }
                }
                c.Itens.Add(new ItemDto
                {
                    Id            = ir.GetInt32(0),
                    ProdutoId     = ir.GetInt32(1),
                    ProdutoNome   = ir.GetString(2),
                    Unidade       = ir.IsDBNull(3) ? "UN" : ir.GetString(3),
                    Quantidade    = ir.GetDecimal(4),
                    ValorUnitario = ir.GetDecimal(5),
                    SubTotal      = ir.GetDecimal(6),
                    Observacao    = ir.IsDBNull(7) ? null : ir.GetString(7),
                    Adicionais    = adicionais,
                    EnviadoCozinha = !ir.IsDBNull(9) && ir.GetInt32(9) == 1,
                    PontoCarne    = ir.IsDBNull(10) ? null : ir.GetString(10)
                });
            }
            // Counts the items not yet sent to the kitchen, meaning enviado_cozinha 0 or NULL.
            c.PendentesImpressao = c.Itens.Count(i => !i.EnviadoCozinha);
            // Partial payments are read over a separate connection. If that read fails, the sum is
            // 0.
            c.PagoParcial = BuscarPagamentosParciais(c.Id).Sum(p => p.Valor);
            var (cfgPercentual, cfgAtiva) = ObterConfigTaxa(cn);
            // Fills Subtotal, Taxa and TotalLiquido. Because TaxaAtiva is passed back as 1 or 0, a
            // comanda with flag 0 and no stored percentage takes its fee state from the config.
            AplicarTotaisComTaxa(c, cfgPercentual, cfgAtiva);
            return c;
        }

        public ComandaDto? AbrirComanda(int? mesaId, string? comandaNumero, string? clienteNome, string? clienteFone, string? garcomNome = null)
        {
            // Runs the whole open under the process-wide lock. BEGIN IMMEDIATE inside it covers
            // other processes.
            lock (WriteLock) return AbrirComandaCore(mesaId, comandaNumero, clienteNome, clienteFone, garcomNome);
        }

        /// <summary>
        /// Validates the request, picks the comanda number, inserts the row with a temporary
        /// negative id, marks the table occupied and queues ABRIR_COMANDA, all in one transaction.
        /// It then reloads the comanda through BuscarComanda.
        /// </summary>
        private ComandaDto? AbrirComandaCore(int? mesaId, string? comandaNumero, string? clienteNome, string? clienteFone, string? garcomNome)
        {
            using var cn = Conn();
            // IMMEDIATE takes the write lock at once, so the "already open" and duplicate-card
            // checks below cannot be invalidated by another writer before the INSERT.
            ExecSemParam(cn, "BEGIN IMMEDIATE;");
            int newId;
            try
            {
                // Já existe comanda aberta para essa mesa? Recusa.
                if (mesaId.HasValue)
                {
                    // For a table, a second open comanda is refused with an exception. The catch
                    // block rolls back and rethrows it.
                    using var existente = cn.CreateCommand();
                    existente.CommandText = "SELECT id FROM comandas WHERE mesa_id=$mid AND status=1 AND em_atendimento=1 LIMIT 1;";
                    existente.Parameters.AddWithValue("$mid", mesaId.Value);
                    var jaAberta = existente.ExecuteScalar();
                    if (jaAberta != null && jaAberta != DBNull.Value)
                        throw new InvalidOperationException("Esta mesa já possui uma comanda aberta.");

                }

                // Comanda de mesa: o número é gerado no servidor (1001, 1002, ...). Comanda avulsa:
                // tem de vir o número do cartão (1..MaiorNumeroCartao) e ele é único.
                string resolvedNumero;
                if (mesaId.HasValue)
                {
                    // Table comandas get the next number from 1001 upward, generated here, and any
                    // number sent by the caller is ignored.
                    resolvedNumero = GerarNumeroComandaMesa(cn);
                }
                else
                {
                    // Keeps only the digits, so "Cartão 12" becomes "12" and then 12. An empty
                    // string, 0, values above 1000, or digit strings too long for int fail the
                    // check and throw.
                    var digits = new string((comandaNumero ?? "").Where(char.IsDigit).ToArray());
                    if (!int.TryParse(digits, out var cartao) || cartao < 1 || cartao > MaiorNumeroCartao)
                        throw new InvalidOperationException(
                            $"Informe o número do cartão da comanda (1 a {MaiorNumeroCartao}).");

                    using var dup = cn.CreateCommand();
                    // Casting to INTEGER lets "012" and "12" count as the same card, whatever zero
                    // padding is stored.
                    dup.CommandText = """
                        SELECT id FROM comandas
                        WHERE CAST(comanda_numero AS INTEGER)=$n AND status=1 AND em_atendimento=1 LIMIT 1;
                        """;
                    dup.Parameters.AddWithValue("$n", cartao);
                    var abertaComMesmoCartao = dup.ExecuteScalar();
                    // Um toque duplicado na lista de cartões: devolve a comanda que já abriu com esse número
                    // em vez de estourar "Comanda já existe" para o segundo clique.
                    if (abertaComMesmoCartao is long idExistente)
                    {
                        // Rolls back the empty transaction before returning, because the catch
                        // block runs only on exceptions. The existing comanda is then read over a
                        // new connection.
                        ExecSemParam(cn, "ROLLBACK;");
                        return BuscarComanda((int)idExistente);
                    }

                    // Pads to three digits, so 7 becomes "007". 1000 keeps four digits.
                    resolvedNumero = cartao.ToString("D3");
                }

                // The new id is negative and lies below every temporary id used so far. It stays
                // in place until a comandas_remap row maps it to a final id.
                newId = ProximoTempComandaId(cn);

                string? mesaNome = null;
                if (mesaId != null)
                {
                    using var mnCmd = cn.CreateCommand();
                    mnCmd.CommandText = "SELECT nome FROM mesas WHERE id=$id;";
                    mnCmd.Parameters.AddWithValue("$id", mesaId.Value);
                    // Stays null if the table id does not exist. The comanda is still created with
                    // mesa_id set.
                    mesaNome = mnCmd.ExecuteScalar() as string;
                }

                // The current fee percentage and flag are stored on the comanda. Later reads keep
                // them, unless the stored percentage is zero or below, in which case the config
                // applies again.
                var (cfgPercentual, cfgAtiva) = ObterConfigTaxa(cn);

                using var insertCmd = cn.CreateCommand();
                insertCmd.CommandText = """
                    INSERT INTO comandas
                        (id, mesa_id, mesa_nome, comanda_numero, total, acrescimo, desconto,
                         taxa, percentual_taxa, taxa_ativa, cliente_nome, cliente_fone,
                         em_atendimento, status, updated_at, aberto_em, confirma_mesa, garcom_nome)
                    VALUES ($id,$mid,$mn,$cn,0,0,0,0,$ptxa,$txa,$cnome,$cfone,1,1,$upd,$abe,0,$garcom);
                    """;
                insertCmd.Parameters.AddWithValue("$id", newId);
                insertCmd.Parameters.AddWithValue("$mid", mesaId.HasValue ? mesaId.Value : DBNull.Value);
                insertCmd.Parameters.AddWithValue("$mn", mesaNome ?? (object)DBNull.Value);
                insertCmd.Parameters.AddWithValue("$cn", resolvedNumero);
                insertCmd.Parameters.AddWithValue("$ptxa", cfgPercentual);
                insertCmd.Parameters.AddWithValue("$txa", cfgAtiva ? 1 : 0);
                insertCmd.Parameters.AddWithValue("$cnome", clienteNome ?? (object)DBNull.Value);
                insertCmd.Parameters.AddWithValue("$cfone", clienteFone ?? (object)DBNull.Value);
                // Both timestamps use UTC in round-trip ISO 8601 format. They come from two
                // separate clock reads, so they can differ by a few ticks.
                insertCmd.Parameters.AddWithValue("$upd", DateTime.UtcNow.ToString("o"));
                insertCmd.Parameters.AddWithValue("$abe", DateTime.UtcNow.ToString("o")); // hora de abertura
                insertCmd.Parameters.AddWithValue("$garcom", garcomNome ?? (object)DBNull.Value);
                insertCmd.ExecuteNonQuery();

                // Set in the same transaction as the INSERT, so a rollback leaves the table's flag
                // unchanged as well.
                if (mesaId != null)
                {
                    using var upd = cn.CreateCommand();
                    upd.CommandText = "UPDATE mesas SET ocupada=1 WHERE id=$id;";
                    upd.Parameters.AddWithValue("$id", mesaId.Value);
                    upd.ExecuteNonQuery();
                }

                using var fila = cn.CreateCommand();
                // pedido_id is the temporary id. The payload carries the resolved number and
                // client details.
                fila.CommandText = "INSERT INTO mesas_fila_sync (pedido_id, tipo, ref_temp_id, payload) VALUES ($pid,'ABRIR_COMANDA',NULL,$pay);";
                fila.Parameters.AddWithValue("$pid", newId);
                fila.Parameters.AddWithValue("$pay", System.Text.Json.JsonSerializer.Serialize(new
                {
                    NumeroComanda = resolvedNumero,
                    MesaId = mesaId,
                    MesaNome = mesaNome,
                    ClienteNome = clienteNome,
                    ClienteFone = clienteFone
                }));
                fila.ExecuteNonQuery();
                // The reload happens after COMMIT, on a new connection, so it sees the committed
                // row.
                ExecSemParam(cn, "COMMIT;");
            }
            catch
            {
                ExecSemParam(cn, "ROLLBACK;");
                throw;
            }

            return BuscarComanda(newId);
        }

        /// <summary>Regra compartilhada: depois que a conta foi pedida, a mesa só recebe pagamento/fechamento.</summary>
        public const string MsgContaSolicitada =
            "Conta já solicitada: não é possível lançar novos itens nesta comanda.";

        /// <summary>Mensagem padronizada quando a comanda já não está aberta (status != 1) — o check de status
        /// precisa vir antes do de conta solicitada, senão uma comanda já fechada/removida cai na msg errada.</summary>
        public const string MsgComandaEncerrada =
            "Esta comanda já foi encerrada. Volte para a lista de mesas.";

        /// <summary>
        /// Cards use 1..1000 and table comandas start at 1001. Because the ranges do not overlap,
        /// the duplicate-card check and GerarNumeroComandaMesa never count each other's numbers.
        /// </summary>
        private const int MaiorNumeroCartao = 1000;
        private const int PrimeiroNumeroMesa = 1001;

        /// <summary>
        /// Must run inside the caller's transaction, after the id is remapped. The status check
        /// comes first: a missing or closed comanda yields no row and MsgComandaEncerrada, and only
        /// an open one is then checked for confirma_mesa=1.
        /// </summary>
        private static void GarantirContaNaoSolicitada(SqliteConnection cn, int comandaId)
        {
            using var check = cn.CreateCommand();
            // COALESCE turns a NULL flag into 0, so a NULL never looks like a missing row.
            check.CommandText = "SELECT COALESCE(confirma_mesa, 0) FROM comandas WHERE id=$id AND status=1;";
            check.Parameters.AddWithValue("$id", comandaId);
            var flag = check.ExecuteScalar();
            if (flag == null || flag == DBNull.Value)
                throw new InvalidOperationException(MsgComandaEncerrada);
            if (Convert.ToInt32(flag) == 1)
                throw new InvalidOperationException(MsgContaSolicitada);
        }

        /// <summary>Altera o nome do cliente da comanda e enfileira ALTERAR_CLIENTE em mesas_fila_sync.
        /// O telefone do cliente não é alterado.</summary>
        public ComandaDto? AlterarClienteNome(int comandaId, string? clienteNome)
        {
            // Trims the name and cuts it to 60 characters. An empty result is stored as NULL,
            // while the queued payload carries an empty string.
            var nome = (clienteNome ?? "").Trim();
            if (nome.Length > 60) nome = nome[..60];
            lock (WriteLock)
            {
                using var cn = Conn();
                ExecSemParam(cn, "BEGIN IMMEDIATE;");
                try
                {
                    // The remap runs inside the transaction, so the update and the queue row both
                    // use the same resolved id.
                    comandaId = ResolverIdRemap(cn, "comandas_remap", comandaId);

                    using var upd = cn.CreateCommand();
                    upd.CommandText = "UPDATE comandas SET cliente_nome = $nome, updated_at = $upd WHERE id = $id AND status = 1;";
                    upd.Parameters.AddWithValue("$id", comandaId);
                    upd.Parameters.AddWithValue("$nome", nome.Length > 0 ? nome : (object)DBNull.Value);
                    upd.Parameters.AddWithValue("$upd", DateTime.UtcNow.ToString("o"));
                    // Zero rows means the comanda does not exist or is no longer open. The
                    // transaction is rolled back and null is returned instead of throwing.
                    if (upd.ExecuteNonQuery() <= 0)
                    {
                        ExecSemParam(cn, "ROLLBACK;");
                        return null;
                    }

                    // Compacta: só uma troca pendente por comanda (a mais recente vence).
                    using var del = cn.CreateCommand();
                    // Deletes any earlier pending rename before inserting the new one, so at most
                    // one ALTERAR_CLIENTE per comanda stays queued. Renaming twice offline sends
                    // only the last name.
                    del.CommandText = "DELETE FROM mesas_fila_sync WHERE pedido_id = $pid AND tipo = 'ALTERAR_CLIENTE';";
                    del.Parameters.AddWithValue("$pid", comandaId);
                    del.ExecuteNonQuery();

                    using var fila = cn.CreateCommand();
                    fila.CommandText = "INSERT INTO mesas_fila_sync (pedido_id, tipo, ref_temp_id, payload) VALUES ($pid,'ALTERAR_CLIENTE',NULL,$pay);";
                    fila.Parameters.AddWithValue("$pid", comandaId);
                    fila.Parameters.AddWithValue("$pay", System.Text.Json.JsonSerializer.Serialize(new { ClienteNome = nome }));
                    fila.ExecuteNonQuery();

                    ExecSemParam(cn, "COMMIT;");
                }
                catch
                {
                    ExecSemParam(cn, "ROLLBACK;");
                    throw;
                }
            }

            return BuscarComanda(comandaId);
        }

        /// <summary>
        /// Sets confirma_mesa=1, after which GarantirContaNaoSolicitada blocks new items and
        /// quantity increases. Nothing in this class sets the flag back to 0.
        /// </summary>
        public bool PedirConta(int comandaId)
        {
            lock (WriteLock)
            {
                using var cn = Conn();
                ExecSemParam(cn, "BEGIN IMMEDIATE;");
                try
                {
                    // Remapping inside the transaction keeps the UPDATE and the queue row on the
                    // same id.
                    comandaId = ResolverIdRemap(cn, "comandas_remap", comandaId);
                    using var cmd = cn.CreateCommand();
                    // There is no status filter, so the only case that affects no rows is an id
                    // that does not exist.
                    cmd.CommandText = "UPDATE comandas SET confirma_mesa = 1, updated_at = $upd WHERE id = $id;";
                    cmd.Parameters.AddWithValue("$id", comandaId);
                    cmd.Parameters.AddWithValue("$upd", DateTime.UtcNow.ToString("o"));
                    // Returns false when no row was updated. Nothing is queued in that case.
                    if (cmd.ExecuteNonQuery() <= 0)
                    {
                        ExecSemParam(cn, "ROLLBACK;");
                        return false;
                    }

                    // Each successful call queues a new PEDIR_CONTA, with no deduplication.
                    using var fila = cn.CreateCommand();
                    fila.CommandText = "INSERT INTO mesas_fila_sync (pedido_id, tipo, ref_temp_id, payload) VALUES ($pid,'PEDIR_CONTA',NULL,$pay);";
                    fila.Parameters.AddWithValue("$pid", comandaId);
                    fila.Parameters.AddWithValue("$pay", System.Text.Json.JsonSerializer.Serialize(new { ComandaId = comandaId }));
                    fila.ExecuteNonQuery();
                    ExecSemParam(cn, "COMMIT;");
                    return true;
                }
                catch
                {
                    ExecSemParam(cn, "ROLLBACK;");
                    throw;
                }
            }
        }

        /// <summary>
        /// Checks the payment against the bill, records a PENDENTE row in garcom_finalizacoes with
        /// item and payment snapshots, then deletes the comanda and its child rows and frees the
        /// table, all in one transaction. Worked example: subtotal 100, fee 10, already paid 30
        /// gives a bill of 110 and 80 left to close.
        /// </summary>
        public FinalizacaoMesaResultado FinalizarMesa(int comandaId, int garcomId, string garcomNome, List<PagamentoFinalizacaoDto> pagamentos, bool cobrarTaxa)
        {
            lock (WriteLock)
            {
                using var cn = Conn();
                // Comanda aberta offline tem id provisório: resolve para o id definido pelo remapeamento.
                comandaId = ResolverIdRemap(cn, "comandas_remap", comandaId);
                // The comanda and its totals are read over BuscarComanda's own connection before
                // the transaction starts. The status is checked again inside it.
                var comanda = BuscarComanda(comandaId);
                // Finalizing a closed, missing or empty comanda throws before anything is written.
                if (comanda == null || comanda.Status != 1)
                    throw new InvalidOperationException("Comanda não encontrada ou já encerrada.");
                if (comanda.Itens.Count == 0)
                    throw new InvalidOperationException("A comanda não tem itens.");

                // The fee applies only when the caller asks for it and the comanda has it enabled.
                // Otherwise it is zero.
                var taxa = cobrarTaxa && comanda.TaxaAtiva ? comanda.Taxa : 0m;
                // Subtotal already includes acréscimo and desconto. The rounded sum becomes the
                // total recorded in garcom_finalizacoes.
                var totalConta = Math.Round(comanda.Subtotal + taxa, 2);
                var jaPago = comanda.PagoParcial;
                // Never negative. If partial payments already cover the bill, 0 is left to close
                // and no payment is required.
                var totalParaFechar = Math.Max(0m, Math.Round(totalConta - jaPago, 2));

                // Trims each payment's form, rounds its amount to cents, and drops zero or
                // negative amounts. A null list is treated as empty.
                var venda = (pagamentos ?? new())
                    .Select(p => new PagamentoFinalizacaoDto { Forma = (p.Forma ?? "").Trim(), Valor = Math.Round(p.Valor, 2) })
                    .Where(p => p.Valor > 0)
                    .ToList();

                // The form must match one entry of FormasPagamentoGarcom exactly, including case
                // and accents.
                if (venda.Any(p => !FormasPagamentoGarcom.Contains(p.Forma)))
                    throw new InvalidOperationException("Forma de pagamento inválida.");
                // With something still owed, at least one positive payment is required.
                if (totalParaFechar > 0 && venda.Count == 0)
                    throw new InvalidOperationException("Informe o pagamento.");

                // Troco só em dinheiro: cartão/PIX não podem passar do valor a fechar.
                var totalSemDinheiro = venda.Where(p => p.Forma != "Dinheiro").Sum(p => p.Valor);
                // Worked example: card 50 and cash 50 with 80 to close. Non-cash 50 is not above
                // 80, so it passes.
                var totalDinheiro = venda.Where(p => p.Forma == "Dinheiro").Sum(p => p.Valor);
                // Change can only come from cash, so card or PIX amounts alone may not exceed what
                // is owed.
                if (totalSemDinheiro > totalParaFechar)
                    throw new InvalidOperationException("Cartão/PIX não pode passar do valor da conta (troco só em dinheiro).");

                // In the example, 100 is received against 80, so the check passes and 20 becomes
                // change.
                var totalRecebido = totalSemDinheiro + totalDinheiro;
                // A shortfall throws with the missing amount formatted with two decimals.
                if (totalRecebido < totalParaFechar)
                    throw new InvalidOperationException($"Falta receber R$ {totalParaFechar - totalRecebido:N2}.");

                // Parciais + pagamentos que não são dinheiro + dinheiro efetivo (sem o troco)
                var todos = BuscarPagamentosParciais(comandaId).Where(p => p.Valor > 0)
                    .Select(p => new PagamentoFinalizacaoDto { Forma = FormaVendaDoParcial(p.TipoPagamento), Valor = Math.Round(p.Valor, 2) })
                    .ToList();
                // Non-cash payments are recorded at face value. Cash is added below net of change.
                todos.AddRange(venda.Where(p => p.Forma != "Dinheiro"));
                // In the example, 100 − 80 = 20 of change.
                var trocoCents = Math.Round(totalRecebido - totalParaFechar, 2);
                // 50 − 20 = 30 of cash is actually kept. Partials 30 + card 50 + cash 30 = 110,
                // the full bill.
                var dinheiroEfetivo = totalDinheiro - trocoCents;
                // Cash that is entirely given back as change, such as cash given when 0 was owed,
                // adds no cash line.
                if (dinheiroEfetivo > 0)
                    todos.Add(new PagamentoFinalizacaoDto { Forma = "Dinheiro", Valor = dinheiroEfetivo });

                // Locks before the second status check, so two finalizations of the same comanda
                // from different processes cannot both pass it.
                ExecSemParam(cn, "BEGIN IMMEDIATE;");
                int finalizacaoId;
                try
                {
                    // A comanda closed between the earlier read and this lock makes the method
                    // throw, and the rollback leaves everything as it was.
                    using var check = cn.CreateCommand();
                    check.CommandText = "SELECT COUNT(*) FROM comandas WHERE id=$id AND status=1;";
                    check.Parameters.AddWithValue("$id", comandaId);
                    if (Convert.ToInt32(check.ExecuteScalar() ?? 0) == 0)
                        throw new InvalidOperationException("Comanda já encerrada.");

                    using var ins = cn.CreateCommand();
                    // The trailing SELECT returns the id of the row just inserted, which
                    // ExecuteScalar reads.
                    ins.CommandText = """
                    INSERT INTO garcom_finalizacoes
                        (comanda_id, mesa_nome, comanda_numero, cliente_nome, garcom_id, garcom_nome, itens_json,
                         subtotal, acrescimo, desconto, taxa, total, pagamentos_json, troco, status, criado_em)
                    VALUES ($cid,$mn,$num,$cli,$gid,$gn,$itens,$sub,$acr,$desc,$taxa,$tot,$pags,$troco,'PENDENTE',$dt);
                    SELECT last_insert_rowid();
                    """;
                    ins.Parameters.AddWithValue("$cid", comandaId);
                    ins.Parameters.AddWithValue("$mn", comanda.MesaNome ?? (object)DBNull.Value);
                    ins.Parameters.AddWithValue("$num", comanda.ComandaNumero ?? (object)DBNull.Value);
                    ins.Parameters.AddWithValue("$cli", comanda.ClienteNome ?? (object)DBNull.Value);
                    ins.Parameters.AddWithValue("$gid", garcomId);
                    ins.Parameters.AddWithValue("$gn", garcomNome ?? "");
                    ins.Parameters.AddWithValue("$itens", System.Text.Json.JsonSerializer.Serialize(comanda.Itens.Select(i => new
                    {
                        i.ProdutoId,
                        i.ProdutoNome,
                        i.Unidade,
                        i.Quantidade,
                        i.ValorUnitario,
                        i.SubTotal
                    })));
                    // subtotal stores the raw item sum from comandas.total, without acréscimo or
                    // desconto. total stores the full bill including the fee.
                    ins.Parameters.AddWithValue("$sub", comanda.Total);
                    ins.Parameters.AddWithValue("$acr", comanda.Acrescimo);
                    ins.Parameters.AddWithValue("$desc", comanda.Desconto);
                    ins.Parameters.AddWithValue("$taxa", taxa);
                    // The payment snapshot is the combined list: partials, non-cash payments and
                    // net cash. The DTO returned at the end carries only the payments entered now.
                    ins.Parameters.AddWithValue("$tot", totalConta);
                    ins.Parameters.AddWithValue("$pags", System.Text.Json.JsonSerializer.Serialize(todos));
                    ins.Parameters.AddWithValue("$troco", trocoCents);
                    // criado_em uses local time in "yyyy-MM-dd HH:mm:ss", unlike the UTC ISO
                    // timestamps used on comandas.
                    ins.Parameters.AddWithValue("$dt", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    finalizacaoId = Convert.ToInt32(ins.ExecuteScalar());

                    // Only a comanda with a final, positive id gets a FECHAR_CONTA, and NOT EXISTS
                    // keeps it to one per comanda.
                    if (comandaId > 0)
                    {
                        using var fila = cn.CreateCommand();
                        fila.CommandText = """
                        INSERT INTO mesas_fila_sync (pedido_id, tipo, ref_temp_id, payload)
                        SELECT $pid, 'FECHAR_CONTA', NULL, '{}'
                        WHERE NOT EXISTS (SELECT 1 FROM mesas_fila_sync WHERE pedido_id=$pid AND tipo='FECHAR_CONTA');
                        """;
                        fila.Parameters.AddWithValue("$pid", comandaId);
                        fila.ExecuteNonQuery();
                    }

                    // Clears every other pending operation for this id. For a synced comanda,
                    // queued item and client changes go and the close remains. For a comanda still
                    // on a temporary id, its ABRIR_COMANDA and ADD_ITEM rows go too.
                    using var clearSync = cn.CreateCommand();
                    clearSync.CommandText = "DELETE FROM mesas_fila_sync WHERE pedido_id=$id AND tipo NOT IN ('FECHAR_CONTA','CANCELAR_COMANDA');";
                    clearSync.Parameters.AddWithValue("$id", comandaId);
                    clearSync.ExecuteNonQuery();

                    // Child tables are cleared before the comanda row itself. Tables missing from
                    // this database are skipped.
                    foreach (var tabela in new[] { "comanda_itens_remap", "comandas_taxa_sync", "comanda_itens", "pagamentos_parciais" })
                    {
                        if (!TabelaExiste(cn, tabela)) continue;
                        using var del = cn.CreateCommand();
                        del.CommandText = $"DELETE FROM {tabela} WHERE comanda_id=$id;";
                        del.Parameters.AddWithValue("$id", comandaId);
                        del.ExecuteNonQuery();
                    }

                    // The comanda is deleted rather than marked closed, which is why its data was
                    // copied into garcom_finalizacoes first.
                    using var depois = cn.CreateCommand();
                    depois.CommandText = "DELETE FROM comandas WHERE id=$id;";
                    depois.Parameters.AddWithValue("$id", comandaId);
                    depois.ExecuteNonQuery();

                    // The table is freed only if no other comanda with status 1 still points to
                    // it.
                    if (comanda.MesaId.HasValue)
                    {
                        using var mesa = cn.CreateCommand();
                        mesa.CommandText = """
                        UPDATE mesas SET ocupada=0 WHERE id=$mid
                        AND NOT EXISTS (SELECT 1 FROM comandas WHERE mesa_id=$mid AND status=1);
                        """;
                        mesa.Parameters.AddWithValue("$mid", comanda.MesaId.Value);
                        mesa.ExecuteNonQuery();
                    }

                    ExecSemParam(cn, "COMMIT;");
                }
                catch
                {
                    ExecSemParam(cn, "ROLLBACK;");
                    throw;
                }

                // Built after COMMIT from values computed before the transaction. The returned
                // Comanda is the snapshot read before deletion.
                return new FinalizacaoMesaResultado
                {
                    FinalizacaoId = finalizacaoId,
                    Comanda = comanda,
                    Taxa = taxa,
                    TotalConta = totalConta,
                    JaPago = jaPago,
                    Pagamentos = venda,
                    Troco = trocoCents
                };
            }
        }

        /// <summary>
        /// Translates a stored partial-payment type code into a sale form name after trimming. Any
        /// unlisted code, or an empty one, becomes "Dinheiro".
        /// </summary>
        private static string FormaVendaDoParcial(string? tipo) => (tipo ?? "").Trim() switch
        {
            "03" => "Cartão de Crédito",
            "04" => "Cartão de Débito",
            "17" => "PIX",
            "06" => "Crediário",
            "15" => "Vale Refeição",
            _ => "Dinheiro"
        };

        /// <summary>
        /// Lists partial payments in insertion order. It opens its own connection, so it does not
        /// see uncommitted changes from a caller's transaction.
        /// </summary>
        public List<PagamentoParcialDto> BuscarPagamentosParciais(int comandaId)
        {
            var lista = new List<PagamentoParcialDto>();
            // Any failure, such as a missing table, is swallowed. The rows read before the failure
            // are returned, usually none.
            try
            {
                using var cn = Conn();
                using var cmd = cn.CreateCommand();
                cmd.CommandText = """
                SELECT valor, tipo_pagamento, tipo_pag_nome
                FROM pagamentos_parciais
                WHERE comanda_id = $cid
                ORDER BY id;
                """;
                cmd.Parameters.AddWithValue("$cid", comandaId);
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    lista.Add(new PagamentoParcialDto
                    {
                        Valor = r.GetDecimal(0),
                        TipoPagamento = r.IsDBNull(1) ? "" : r.GetString(1),
                        TipoPagamentoNome = r.IsDBNull(2) ? "" : r.GetString(2)
                    });
                }
            }
            catch
            {
                // PDV antigo sem a tabela ainda — mostra conta sem descontar parciais, sem derrubar o app.
            }
            return lista;
        }

        // ── Impressão ─────────────────────────────────────────────────────────

        /// <summary>Itens pendentes de impressão: lista para imprimir e já marca enviado_cozinha=1,
        /// na mesma transação BEGIN IMMEDIATE, para que o mesmo item não seja listado de novo.</summary>
        public List<ItemImpressaoDto> ReservarItensPendentesImpressao(int comandaId)
        {
            // Listing and marking happen under both the lock and BEGIN IMMEDIATE, so the UPDATE's
            // "enviado_cozinha = 0" matches exactly the rows just listed, and two print requests
            // cannot take the same item. The id is used as given, with no remap lookup.
            lock (WriteLock)
            {
                using var cn = Conn();
                // If listing throws, for example on a missing joined table, the catch block rolls
                // back and nothing is marked.
                ExecSemParam(cn, "BEGIN IMMEDIATE;");
                try
                {
                    var lista = ListarItensPendentesImpressao(cn, comandaId);
                    // With nothing pending, the UPDATE is skipped, and the COMMIT closes an empty
                    // transaction.
                    if (lista.Count > 0)
                    {
                        using var upd = cn.CreateCommand();
                        // Besides the sent flag, the kitchen state moves to 'produzindo'.
                        upd.CommandText = "UPDATE comanda_itens SET enviado_cozinha = 1, estado = 'produzindo' WHERE comanda_id = $cid AND enviado_cozinha = 0;";
                        upd.Parameters.AddWithValue("$cid", comandaId);
                        upd.ExecuteNonQuery();
                    }
                    ExecSemParam(cn, "COMMIT;");
                    return lista;
                }
                catch
                {
                    ExecSemParam(cn, "ROLLBACK;");
                    throw;
                }
            }
        }

        /// <summary>Só leitura, para quem precisa só do retrato dos pendentes sem efeito colateral de
        /// marcar como enviado.</summary>
        public List<ItemImpressaoDto> ObterItensPendentesImpressao(int comandaId)
        {
            // Runs the same query as the reservation, on its own connection, without a
            // transaction.
            using var cn = Conn();
            return ListarItensPendentesImpressao(cn, comandaId);
        }

        /// <summary>
        /// Transactions are opened and closed with plain BEGIN IMMEDIATE, COMMIT and ROLLBACK
        /// statements through this helper, so the commands created in between run inside them
        /// without a Transaction property.
        /// </summary>
        private static void ExecSemParam(SqliteConnection cn, string sql)
        {
            using var cmd = cn.CreateCommand();
            cmd.CommandText = sql;
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Builds the print lines for unsent items in id order. Pizza items are then renamed and
        /// given flavor lines. The query expects pizza_tamanhos and
        /// produtos.impressora_producao_nome to exist.
        /// </summary>
        private static List<ItemImpressaoDto> ListarItensPendentesImpressao(SqliteConnection cn, int comandaId)
        {
            var lista = new List<ItemImpressaoDto>();
            using var cmd = cn.CreateCommand();
            // LEFT JOINs keep an item whose product or size row is missing. Its printer fields
            // become empty strings and its size name becomes NULL.
            cmd.CommandText = """
            SELECT ci.id, ci.produto_nome, ci.quantidade,
                   COALESCE(NULLIF(TRIM(p.impressora_producao), ''), '') as impressora,
                   COALESCE(NULLIF(TRIM(p.impressora_producao_nome), ''), '') as impressora_nome,
                   ci.observacao, ci.adicionais_json, ci.sabores_json, t.nome as tamanho_nome, ci.ponto_carne
            FROM comanda_itens ci
            LEFT JOIN produtos p ON p.id = ci.produto_id
            LEFT JOIN pizza_tamanhos t ON t.id = ci.tamanho_id
            WHERE ci.comanda_id = $cid AND ci.enviado_cozinha = 0
            ORDER BY ci.id;
            """;
            cmd.Parameters.AddWithValue("$cid", comandaId);

            // Pizza items are only collected while the reader is open. The name lookups run after
            // it closes, each as a separate query on the same connection.
            var itensPizza = new List<(ItemImpressaoDto Item, List<int> Ids, string? Tam)>();
            // The using statement covers the whole while loop, so the reader is disposed before
            // the pizza pass.
            using (var r = cmd.ExecuteReader())
            while (r.Read())
            {
                var adicionais = new List<AdicionalDto>();
                if (!r.IsDBNull(6))
                {
                    // Unreadable adicionais JSON leaves an empty list, and the item still prints.
                    try { adicionais = System.Text.Json.JsonSerializer.Deserialize<List<AdicionalDto>>(r.GetString(6)) ?? new(); }
                    catch { }
                }

                var item = new ItemImpressaoDto
                {
                    Id = r.GetInt32(0),
                    ProdutoNome = r.GetString(1),
                    Quantidade = r.GetDecimal(2),
                    Impressora = r.IsDBNull(3) ? "" : r.GetString(3),
                    ImpressoraNome = r.IsDBNull(4) ? "" : r.GetString(4),
                    Observacao = r.IsDBNull(5) ? null : r.GetString(5),
                    Adicionais = adicionais,
                    PontoCarne = r.IsDBNull(9) ? null : r.GetString(9)
                };
                lista.Add(item);
                // An item counts as a pizza for printing only if sabores_json parses as a list of
                // integers with at least one entry.
                if (!r.IsDBNull(7))
                {
                    List<int>? sabores = null;
                    // Malformed JSON leaves sabores null, and the item prints under its stored
                    // name.
                    try { sabores = System.Text.Json.JsonSerializer.Deserialize<List<int>>(r.GetString(7)); }
                    catch { }
                    if (sabores != null && sabores.Count >= 1)
                        itensPizza.Add((item, sabores, r.IsDBNull(8) ? null : r.GetString(8)));
                }
            }

            // Sabores viram o nome do produto e as linhas da produção (pizza inteira).
            var pizzaUmSabor = itensPizza.Count > 0 ? LerPizzaUmSabor(cn) : 0;
            // The printing mode is read once, and only when at least one pizza exists.
            foreach (var (item, ids, tam) in itensPizza)
            {
                // Each flavor id is mapped to its product name, shortened by NomeCurto, then
                // turned into lines for the configured mode. A missing product shows as "#id".
                var texto = PDV.Garcom.GarcomPizza.LinhasSabores(
                    ids.Select(id => PDV.Garcom.GarcomPizza.NomeCurto(NomeProduto(cn, id))).ToList(),
                    pizzaUmSabor);
                // If the mode produces no lines, the item keeps its stored name and gets no flavor
                // lines.
                if (texto.Count == 0) continue;
                // The size name is trimmed and uppercased, so " grande" prints "PIZZA GRANDE".
                // Without a size, the name is just "PIZZA".
                item.ProdutoNome = string.IsNullOrWhiteSpace(tam)
                    ? "PIZZA"
                    : $"PIZZA {tam.Trim().ToUpperInvariant()}";
                item.SaboresLinhas = texto;
            }

            return lista;
        }

        /// <summary>Modo de impressão dos sabores da pizza na produção (0 a 2).</summary>
        private static int LerPizzaUmSabor(SqliteConnection cn) =>
            Math.Clamp(LerConfigProducao(cn, "producao_pizza_um_sabor", 0), 0, 2);

        // ── Configurações do cupom de produção ──

        public bool ImprimirClienteProducao()
        {
            // Only a stored value of 1 turns on the client name. A missing column or row reads as
            // 0.
            using var cn = Conn();
            return LerConfigProducao(cn, "producao_nome_cliente", 0) == 1;
        }

        /// <summary>
        /// The column name is placed into the SQL text, and every caller passes a literal. No row
        /// or NULL returns the default. Any error, including a missing column or a value
        /// Convert.ToInt32 cannot read, also returns the default.
        /// </summary>
        private static int LerConfigProducao(SqliteConnection cn, string coluna, int padrao)
        {
            try
            {
                using var cmd = cn.CreateCommand();
                cmd.CommandText = $"SELECT {coluna} FROM config_mesas LIMIT 1;";
                var v = cmd.ExecuteScalar();
                return v == null || v is DBNull ? padrao : Convert.ToInt32(v);
            }
            catch
            {
                // coluna ainda não migrada → padrão
                return padrao;
            }
        }

        /// <summary>
        /// Used only for pizza flavor names. An unknown id returns "#" followed by the id, so
        /// printing never fails on a missing product.
        /// </summary>
        private static string NomeProduto(SqliteConnection cn, int produtoId)
        {
            using var cmd = cn.CreateCommand();
            cmd.CommandText = "SELECT nome FROM produtos WHERE id = $id;";
            cmd.Parameters.AddWithValue("$id", produtoId);
            return cmd.ExecuteScalar() as string ?? $"#{produtoId}";
        }

        /// <summary>
        /// Marks every still-pending item of the comanda as sent and producing, without listing
        /// them. It is a single UPDATE, which SQLite applies atomically on its own.
        /// </summary>
        public void MarcarItensImpressos(int comandaId)
        {
            using var cn = Conn();
            using var cmd = cn.CreateCommand();
            cmd.CommandText = "UPDATE comanda_itens SET enviado_cozinha = 1, estado = 'produzindo' WHERE comanda_id = $cid AND enviado_cozinha = 0;";
            cmd.Parameters.AddWithValue("$cid", comandaId);
            cmd.ExecuteNonQuery();
        }

        /// <summary>Pizza grande: o preço e o nome do item são calculados aqui, nunca pelo cliente.</summary>
        public ComandaDto? AdicionarItem(int comandaId, int produtoId, decimal quantidade, string? observacao = null,
            List<int>? adicionaisIds = null, int? tamanhoId = null, List<int>? sabores = null, string? pontoCarne = null)
        {
            // The whole add, including the reads that happen before the transaction, runs under
            // the process-wide lock.
            lock (WriteLock) return AdicionarItemCore(comandaId, produtoId, quantidade, observacao, adicionaisIds, tamanhoId, sabores, pontoCarne);
        }

        /// <summary>
        /// The resolved result for a pizza: size id, flavor ids with the main product first,
        /// subtotal for the quantity, and display name.
        /// </summary>
        private sealed record PizzaResolvida(int? TamanhoId, List<int> Sabores, decimal SubTotal, string Nome);

        /// <summary>
        /// Checks the size and flavors against the pizza menu, prices each flavor for that size,
        /// and combines the prices through GarcomPizza.CalcularValor. Every rule failure throws an
        /// InvalidOperationException with a message meant for the user.
        /// </summary>
        private static PizzaResolvida ResolverPizza(SqliteConnection cn, ProdutoDto produto, int? tamanhoId,
            List<int>? sabores, decimal quantidade)
        {
            // When the menu defines sizes, a size matching tamanhoId is required. Without sizes,
            // tam stays null and the flavor limit is fixed at 2.
            var card = PDV.Garcom.GarcomPizza.Carregar(cn);
            var multiTamanho = card.Tamanhos.Count > 0;
            var tam = multiTamanho
                ? card.Tamanhos.FirstOrDefault(t => t.Id == tamanhoId)
                  ?? throw new InvalidOperationException("Escolha o tamanho da pizza.")
                : null;

            // The ordered product comes first and duplicates are skipped. For product 5 and
            // flavors [5, 7, 7], the ids are [5, 7], counted as two flavors.
            var ids = new List<int> { produto.Id };
            foreach (var s in sabores ?? new()) if (!ids.Contains(s)) ids.Add(s);
            // A size with MaximoSabores 0 or below still allows one flavor.
            var max = multiTamanho ? Math.Max(tam!.MaximoSabores, 1) : 2;
            if (ids.Count > max)
                throw new InvalidOperationException($"Este tamanho aceita no máximo {max} sabor(es).");

            var valores = new List<decimal>();
            var nomes = new List<string>();
            foreach (var id in ids)
            {
                // Every id, including the main product, must be a flavor on the menu.
                var sabor = card.Sabores.FirstOrDefault(s => s.Id == id)
                    ?? throw new InvalidOperationException("Sabor de pizza não encontrado. Sincronize o PDV (F5).");
                // ValorSabor returns null when the flavor has no price for this size, and that is
                // turned into an error naming the flavor.
                var v = PDV.Garcom.GarcomPizza.ValorSabor(sabor, tam, multiTamanho)
                    ?? throw new InvalidOperationException($"{sabor.Nome} não tem preço neste tamanho.");
                valores.Add(v);
                nomes.Add(sabor.Nome);
            }

            // The pizza's unit price comes from the list of flavor prices. A result of zero or
            // below is refused.
            var unit = PDV.Garcom.GarcomPizza.CalcularValor(card, valores);
            if (unit <= 0) throw new InvalidOperationException("Pizza sem preço para este tamanho.");

            // The name is built as the product name, then the uppercased size, then " + SHORT
            // NAME" for each extra flavor. It is cut to 120 characters.
            var nome = (produto.Nome ?? "").Trim();
            if (tam != null) nome += " " + tam.Nome.Trim().ToUpperInvariant();
            foreach (var n in nomes.Skip(1)) nome += " + " + PDV.Garcom.GarcomPizza.NomeCurto(n).ToUpperInvariant();
            if (nome.Length > 120) nome = nome[..120];

            // Rounds half away from zero. A unit of 39.97 with quantity 0.5 gives 19.985, which
            // becomes 19.99.
            return new PizzaResolvida(tam?.Id, ids, Math.Round(unit * quantidade, 2, MidpointRounding.AwayFromZero), nome);
        }

        /// <summary>
        /// Validates the product and options, prices the item, then inserts it with a temporary id,
        /// recalculates the comanda total and queues ADD_ITEM in one transaction. It returns the
        /// reloaded comanda.
        /// </summary>
        private ComandaDto? AdicionarItemCore(int comandaId, int produtoId, decimal quantidade, string? observacao,
            List<int>? adicionaisIds, int? tamanhoId = null, List<int>? sabores = null, string? pontoCarne = null)
        {
            // An unknown product throws a general Exception, not InvalidOperationException.
            var p = BuscarProdutoPorId(produtoId) ?? throw new Exception($"Produto {produtoId} não encontrado.");

            // Produto de carne: o garçom escolhe o ponto na hora do pedido.
            string? pontoValidado = null;
            if (p.TipoCarne)
            {
                // For meat, the given point is trimmed and matched without regard to case. The
                // stored value is the canonical spelling from PontosCarne, so " AO PONTO" is
                // stored as "ao ponto". Without a match, the add throws.
                pontoValidado = PontosCarne.FirstOrDefault(s => string.Equals(s, (pontoCarne ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                    ?? throw new InvalidOperationException("Escolha o ponto da carne.");
            }

            PizzaResolvida? resolvida;
            // The pizza check and pizza pricing use a short-lived connection that closes before
            // the write transaction opens.
            using (var probe = Conn())
            {
                resolvida = PDV.Garcom.GarcomPizza.ProdutoEhPizza(probe, produtoId)
                    ? ResolverPizza(probe, p, tamanhoId, sabores, quantidade)
                    : null;
            }

            // For non-pizza products, any size or flavors sent by the client are discarded. For
            // pizza, adicionais are discarded instead.
            if (resolvida == null)
            {
                tamanhoId = null;
                sabores = null;
                // Normaliza server-side (dedup, não nulo) e valida as regras de categoria antes de abrir a transação.
                adicionaisIds = (adicionaisIds ?? new()).Distinct().ToList();
                // Checks each category's minimum and maximum number of choices before any write,
                // so a bad choice throws with nothing to roll back.
                ValidarEscolhaAdicionais(produtoId, adicionaisIds);
            }
            else
            {
                tamanhoId = resolvida.TamanhoId;
                sabores = resolvida.Sabores;
                adicionaisIds = null;
            }

            // Parse valor unitário
            var vu = decimal.TryParse(p.ValorUnitario, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var valor) ? valor : 0m;

            // Pizza grande: preço calculado em ResolverPizza, nunca pelo cliente.
            // Produto comum: valor unitário + soma dos adicionais escolhidos.
            var adicionaisResolvidos = ResolverAdicionais(adicionaisIds ?? new());
            // Non-pizza example: price "20" with adicionais worth 3 and 2 at quantity 2 gives (20
            // + 5) × 2 = 50. This product is not rounded, unlike the pizza subtotal.
            var adicionaisTotal = adicionaisResolvidos.Sum(a => a.Valor);
            var subTotal = resolvida?.SubTotal ?? (vu + adicionaisTotal) * quantidade;

            // For non-pizza items the stored name is just the product name. Adicionais are kept
            // separately in adicionais_json.
            var nomeComAdicionais = resolvida?.Nome ?? p.Nome ?? "";

            // The write transaction opens only after all validation and pricing, so it holds the
            // lock for a short time.
            using var cn = Conn();
            ExecSemParam(cn, "BEGIN IMMEDIATE;");
            try
            {
                // The remap and the check that the bill was not requested both run inside the
                // transaction, against the current state of the comanda.
                comandaId = ResolverIdRemap(cn, "comandas_remap", comandaId);
                GarantirContaNaoSolicitada(cn, comandaId);

                // The item id is negative and lies below every earlier temporary item id. The
                // queue row references it through ref_temp_id.
                var tempId = ProximoTempItemId(cn);

                // The resolved adicionais, with the names and prices of this moment, are stored as
                // JSON. An empty list is stored as NULL.
                var adicionaisJson = adicionaisResolvidos.Count > 0
                    ? System.Text.Json.JsonSerializer.Serialize(adicionaisResolvidos)
                    : "";

                using var insert = cn.CreateCommand();
                insert.CommandText = """
                INSERT INTO comanda_itens
                    (id, comanda_id, produto_id, produto_nome, unidade, quantidade, valor_unitario, sub_total, observacao, estado, enviado_cozinha, adicionais_json, tamanho_id, sabores_json, ponto_carne)
                VALUES ($id,$cid,$pid,$pnome,$un,$qtd,$vu,$sub,$obs,'novo',0,$adjs,$tam,$sabs,$ponto);
                """;
                insert.Parameters.AddWithValue("$ponto", pontoValidado ?? (object)DBNull.Value);
                insert.Parameters.AddWithValue("$id", tempId);
                insert.Parameters.AddWithValue("$cid", comandaId);
                insert.Parameters.AddWithValue("$pid", p.Id);
                insert.Parameters.AddWithValue("$pnome", nomeComAdicionais);
                insert.Parameters.AddWithValue("$un", p.Unidade);
                insert.Parameters.AddWithValue("$qtd", quantidade);
                // The stored unit price includes adicionais: 50 / 2 = 25. AtualizarItem later
                // recomputes the subtotal as this value times the new quantity, so adicionais stay
                // priced per unit. Quantity 0 stores 0.
                insert.Parameters.AddWithValue("$vu", quantidade > 0 ? subTotal / quantidade : 0m);
                insert.Parameters.AddWithValue("$sub", subTotal);
                insert.Parameters.AddWithValue("$obs", observacao ?? (object)DBNull.Value);
                // An empty string is turned into NULL here, so items without adicionais have no
                // JSON.
                insert.Parameters.AddWithValue("$adjs", !string.IsNullOrEmpty(adicionaisJson) ? adicionaisJson : DBNull.Value);
                insert.Parameters.AddWithValue("$tam", tamanhoId ?? (object)DBNull.Value);
                insert.Parameters.AddWithValue("$sabs", sabores is { Count: > 0 }
                    ? System.Text.Json.JsonSerializer.Serialize(sabores) : DBNull.Value);
                insert.ExecuteNonQuery();

                // Runs in the same transaction, so the stored comanda total always includes the
                // new item.
                RecalcularTotalComanda(cn, comandaId);

                using var fila = cn.CreateCommand();
                // ref_temp_id lets RemoverItem delete this pending row and
                // AtualizarAddItemPendente patch it while the item still has its temporary id.
                fila.CommandText = "INSERT INTO mesas_fila_sync (pedido_id, tipo, ref_temp_id, payload) VALUES ($pid,'ADD_ITEM',$ref,$pay);";
                fila.Parameters.AddWithValue("$pid", comandaId);
                fila.Parameters.AddWithValue("$ref", tempId);
                // The payload carries only adicional ids, not names or prices, and an empty list
                // when there are none.
                fila.Parameters.AddWithValue("$pay", System.Text.Json.JsonSerializer.Serialize(new {
                    TempItemId = tempId,
                    ProdutoId = p.Id,
                    Quantidade = quantidade,
                    SubTotal = subTotal,
                    Observacao = observacao,
                    Adicionais = adicionaisIds ?? new(),
                    TamanhoId = tamanhoId,
                    Sabores = sabores ?? new(),
                    PontoCarne = pontoValidado // já validado contra PontosCarne acima
                }));
                fila.ExecuteNonQuery();
                ExecSemParam(cn, "COMMIT;");
            }
            catch
            {
                ExecSemParam(cn, "ROLLBACK;");
                throw;
            }

            return BuscarComanda(comandaId);
        }

        /// <summary>Carrega DTOs para os ids passados (na ordem dada, ignorando ids ausentes).</summary>
        private List<AdicionalDto> ResolverAdicionais(List<int> ids)
        {
            // Uses its own connection. Duplicates are skipped and unknown ids are silently left
            // out. Status is not checked, so an inactive adicional still resolves.
            var resultado = new List<AdicionalDto>();
            if (ids == null || ids.Count == 0) return resultado;
            using var cn = Conn();
            // Order follows the first occurrence in the input list.
            foreach (var adId in ids.Distinct())
            {
                using var cmd = cn.CreateCommand();
                cmd.CommandText = "SELECT id, nome, valor FROM adicionais WHERE id = $id;";
                cmd.Parameters.AddWithValue("$id", adId);
                using var r = cmd.ExecuteReader();
                if (r.Read())
                    resultado.Add(new AdicionalDto { Id = r.GetInt32(0), Nome = r.GetString(1), Valor = r.GetDecimal(2) });
            }
            return resultado;
        }

        /// <summary>Adicionais + categoria (mín/máx de escolha) por produto.</summary>
        public List<AdicionalProdutoDto> ListarAdicionaisProduto(int produtoId)
        {
            // Lists only active adicionais linked to the product, each with its category limits. A
            // missing category gives NULL category fields and limits of 0.
            var lista = new List<AdicionalProdutoDto>();
            using var cn = Conn();
            using var cmd = cn.CreateCommand();
            // GROUP BY a.id removes repeats from duplicate links. Items with a category come
            // first, ordered by category name and then adicional name, ignoring ASCII case.
            cmd.CommandText = """
            SELECT a.id, a.nome, a.valor, c.id, c.nome, COALESCE(c.minimo_escolha, 0), COALESCE(c.maximo_escolha, 0)
            FROM produto_adicionais pa
            JOIN adicionais a ON a.id = pa.adicional_id
            LEFT JOIN categorias_adicional c ON c.id = a.categoria_id
            WHERE pa.produto_id = $pid AND a.status = 1
            GROUP BY a.id
            ORDER BY c.id IS NULL, c.nome COLLATE NOCASE, a.nome COLLATE NOCASE;
            """;
            cmd.Parameters.AddWithValue("$pid", produtoId);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                lista.Add(new AdicionalProdutoDto
                {
                    Id            = r.GetInt32(0),
                    Nome          = r.GetString(1),
                    Valor         = r.GetDecimal(2),
                    CategoriaId   = r.IsDBNull(3) ? null : r.GetInt32(3),
                    CategoriaNome = r.IsDBNull(4) ? null : r.GetString(4),
                    MinimoEscolha = r.GetInt32(5),
                    MaximoEscolha = r.GetInt32(6)
                });
            }
            return lista;
        }

        /// <summary>Revalida mín/máx de escolha por categoria server-side (a validação do cliente pode ser burlada).</summary>
        private void ValidarEscolhaAdicionais(int produtoId, IReadOnlyCollection<int> escolhidos)
        {
            // Only adicionais with a category are grouped, so uncategorized ones are never
            // limited. Chosen ids that are not linked to the product count toward no group.
            foreach (var grupo in ListarAdicionaisProduto(produtoId).Where(a => a.CategoriaId.HasValue).GroupBy(a => a.CategoriaId!.Value))
            {
                // All rows in a group share the same category, so the first row gives its limits
                // and name.
                var cat = grupo.First();
                var marcados = grupo.Count(a => escolhidos.Contains(a.Id));
                // Example: a category with minimum 1 and none chosen throws "Escolha ao menos 1 em
                // …". A minimum of 0 never throws.
                if (cat.MinimoEscolha > 0 && marcados < cat.MinimoEscolha)
                    throw new InvalidOperationException($"Escolha ao menos {cat.MinimoEscolha} em {cat.CategoriaNome}.");
                // A maximum of 0 means unlimited. With maximum 2, three chosen throws.
                if (cat.MaximoEscolha > 0 && marcados > cat.MaximoEscolha)
                    throw new InvalidOperationException($"Escolha no máximo {cat.MaximoEscolha} em {cat.CategoriaNome}.");
            }
        }

        /// <summary>O produto é pizza grande segundo o banco.</summary>
        public bool ProdutoEhPizza(int produtoId)
        {
            // Opens a connection only for the pizza check and disposes it when done.
            using var cn = Conn();
            return PDV.Garcom.GarcomPizza.ProdutoEhPizza(cn, produtoId);
        }

        /// <summary>Cardápio de pizza para o app do garçom.</summary>
        public PizzaCardapioGarcomDto ObterCardapioPizza()
        {
            // Loads the pizza menu and converts it into the DTO sent to the app.
            using var cn = Conn();
            return PizzaCardapioGarcomDto.From(PDV.Garcom.GarcomPizza.Carregar(cn));
        }

        public ComandaDto? RemoverItem(int comandaId, int itemId)
        {
            // Removing is allowed even after the bill was requested, because there is no
            // GarantirContaNaoSolicitada call here.
            lock (WriteLock)
            {
                using var cn = Conn();
                ExecSemParam(cn, "BEGIN IMMEDIATE;");
                try
                {
                    // Both ids are remapped inside the transaction. A temporary item id that
                    // already has a mapping becomes positive and is handled as a synced item.
                    comandaId = ResolverIdRemap(cn, "comandas_remap", comandaId);
                    itemId = ResolverIdRemap(cn, "comanda_itens_remap", itemId);
                    // An item still on its temporary id was never synced. Deleting its pending
                    // ADD_ITEM means the add and the removal cancel out, and no REMOVE_ITEM is
                    // queued.
                    if (itemId < 0)
                    {
                        using var delAdd = cn.CreateCommand();
                        delAdd.CommandText = "DELETE FROM mesas_fila_sync WHERE ref_temp_id=$t AND tipo='ADD_ITEM';";
                        delAdd.Parameters.AddWithValue("$t", itemId);
                        delAdd.ExecuteNonQuery();
                    }

                    // The comanda_id condition means an item from another comanda is never
                    // deleted. An unknown item deletes nothing.
                    using var del = cn.CreateCommand();
                    del.CommandText = "DELETE FROM comanda_itens WHERE id=$id AND comanda_id=$cid;";
                    del.Parameters.AddWithValue("$id", itemId);
                    del.Parameters.AddWithValue("$cid", comandaId);
                    del.ExecuteNonQuery();

                    // Recalculated even when no row was deleted, which keeps the stored total
                    // matching the items.
                    RecalcularTotalComanda(cn, comandaId);

                    // For a positive item id, REMOVE_ITEM is queued whether or not a row was
                    // actually deleted.
                    if (itemId > 0)
                    {
                        using var fila = cn.CreateCommand();
                        fila.CommandText = "INSERT INTO mesas_fila_sync (pedido_id, tipo, ref_temp_id, payload) VALUES ($pid,'REMOVE_ITEM',NULL,$pay);";
                        fila.Parameters.AddWithValue("$pid", comandaId);
                        fila.Parameters.AddWithValue("$pay", System.Text.Json.JsonSerializer.Serialize(new { ItemId = itemId }));
                        fila.ExecuteNonQuery();
                    }
                    ExecSemParam(cn, "COMMIT;");
                }
                catch
                {
                    ExecSemParam(cn, "ROLLBACK;");
                    throw;
                }

                return BuscarComanda(comandaId);
            }
        }

        public ComandaDto? AtualizarItem(int comandaId, int itemId, decimal quantidade)
        {
            // Sets a new quantity and recomputes the subtotal from the stored unit price. The item
            // is sent to production again.
            lock (WriteLock)
            {
                using var cn = Conn();
                ExecSemParam(cn, "BEGIN IMMEDIATE;");
                try
                {
                    // Both ids are remapped inside the transaction, as in RemoverItem.
                    comandaId = ResolverIdRemap(cn, "comandas_remap", comandaId);
                    itemId = ResolverIdRemap(cn, "comanda_itens_remap", itemId);

                    decimal vu = 0m, quantidadeAtual = 0m;
                    // If the item is not found, the unit price and quantity stay 0, and the UPDATE
                    // below matches no row.
                    using var cmd2 = cn.CreateCommand();
                    cmd2.CommandText = "SELECT valor_unitario, quantidade FROM comanda_itens WHERE id=$id AND comanda_id=$cid;";
                    cmd2.Parameters.AddWithValue("$id", itemId);
                    cmd2.Parameters.AddWithValue("$cid", comandaId);
                    using (var r = cmd2.ExecuteReader())
                    {
                        if (r.Read())
                        {
                            vu = r.IsDBNull(0) ? 0m : r.GetDecimal(0);
                            quantidadeAtual = r.IsDBNull(1) ? 0m : r.GetDecimal(1);
                        }
                    }

                    // Aumentar a quantidade conta como novo pedido: bloqueado depois da conta pedida.
                    // Baixar ou manter a quantidade continua liberado.
                    if (quantidade > quantidadeAtual)
                        GarantirContaNaoSolicitada(cn, comandaId);

                    // Quantity 0 is stored as 0, not treated as a removal.
                    using var upd = cn.CreateCommand();
                    // Resets enviado_cozinha and the state, so the whole item, at its full new
                    // quantity, is listed for printing again.
                    upd.CommandText = "UPDATE comanda_itens SET quantidade=$qtd, sub_total=$sub, enviado_cozinha=0, estado='novo' WHERE id=$id AND comanda_id=$cid;";
                    upd.Parameters.AddWithValue("$qtd", quantidade);
                    // Example: unit 25 with quantity 3 gives a subtotal of 75. The value is not
                    // rounded.
                    upd.Parameters.AddWithValue("$sub", vu * quantidade);
                    upd.Parameters.AddWithValue("$id", itemId);
                    upd.Parameters.AddWithValue("$cid", comandaId);
                    upd.ExecuteNonQuery();

                    RecalcularTotalComanda(cn, comandaId);

                    // For synced items, UPDATE_ITEM carries the new quantity and subtotal.
                    if (itemId > 0)
                    {
                        using var fila = cn.CreateCommand();
                        fila.CommandText = "INSERT INTO mesas_fila_sync (pedido_id, tipo, ref_temp_id, payload) VALUES ($pid,'UPDATE_ITEM',NULL,$pay);";
                        fila.Parameters.AddWithValue("$pid", comandaId);
                        fila.Parameters.AddWithValue("$pay", System.Text.Json.JsonSerializer.Serialize(new { ItemId = itemId, Quantidade = quantidade, SubTotal = vu * quantidade }));
                        fila.ExecuteNonQuery();
                    }
                    else
                    {
                        // For an item never synced, the pending ADD_ITEM payload is rewritten
                        // instead, so synchronization sends the final quantity in one add.
                        AtualizarAddItemPendente(cn, itemId, quantidade, vu * quantidade);
                    }
                    ExecSemParam(cn, "COMMIT;");
                }
                catch
                {
                    ExecSemParam(cn, "ROLLBACK;");
                    throw;
                }

                return BuscarComanda(comandaId);
            }
        }

        private static void RecalcularTotalComanda(SqliteConnection cn, int comandaId, SqliteTransaction? tx = null)
        {
            // Recomputes the stored item total and the fee from the item rows and the comanda's
            // fee settings, then writes them back. The optional transaction is attached only when
            // a SqliteTransaction object is in use.
            using var sumCmd = cn.CreateCommand();
            // The callers in this class pass no tx, because their BEGIN IMMEDIATE is a plain
            // statement on the same connection.
            if (tx != null) sumCmd.Transaction = tx;
            sumCmd.CommandText = "SELECT COALESCE(SUM(sub_total),0) FROM comanda_itens WHERE comanda_id=$cid;";
            sumCmd.Parameters.AddWithValue("$cid", comandaId);
            var total = Convert.ToDecimal(sumCmd.ExecuteScalar() ?? 0m);

            using var taxaCmd = cn.CreateCommand();
            if (tx != null) taxaCmd.Transaction = tx;
            // If the comanda row is missing, the config values set above are used, and the final
            // UPDATE then touches no row.
            taxaCmd.CommandText = "SELECT acrescimo, desconto, percentual_taxa, taxa_ativa FROM comandas WHERE id=$id;";
            taxaCmd.Parameters.AddWithValue("$id", comandaId);

            // A missing config row gives 10% and active, as ObterConfigTaxa specifies.
            var (cfgPercentual, cfgAtiva) = ObterConfigTaxa(cn);

            // Example: items 100, acréscimo 5, desconto 15 and an active 10% fee give a subtotal
            // of 90, a fee of 9.00 and a stored total of 100.
            decimal acrescimo = 0, desconto = 0;
            decimal percentualTaxa = cfgPercentual;
            bool taxaAtiva = cfgAtiva;
            using (var tr = taxaCmd.ExecuteReader())
                if (tr.Read())
                {
                    acrescimo = tr.IsDBNull(0) ? 0 : tr.GetDecimal(0);
                    desconto  = tr.IsDBNull(1) ? 0 : tr.GetDecimal(1);
                    var percentualDb = tr.IsDBNull(2) ? (decimal?)null : tr.GetDecimal(2);
                    var taxaAtivaDb = tr.IsDBNull(3) ? (int?)null : tr.GetInt32(3);
                    (percentualTaxa, taxaAtiva) = ResolverTaxaComanda(percentualDb, taxaAtivaDb, cfgPercentual, cfgAtiva);
                }

            // Only the fee is kept here. The total written is the raw item sum, and readers apply
            // acréscimo and desconto again.
            AplicarTotaisComTaxa(total, acrescimo, desconto, percentualTaxa, taxaAtiva,
                cfgPercentual, cfgAtiva, out _, out var taxa, out _);

            using var updCmd = cn.CreateCommand();
            if (tx != null) updCmd.Transaction = tx;
            // The resolved percentage and flag are written back. A comanda whose stored percentage
            // was NULL keeps the config value from then on, even if the config changes later.
            updCmd.CommandText = """
            UPDATE comandas
            SET total=$tot, taxa=$taxa, percentual_taxa=$pt, taxa_ativa=$ta, updated_at=$upd
            WHERE id=$id;
            """;
            updCmd.Parameters.AddWithValue("$tot", total);
            updCmd.Parameters.AddWithValue("$taxa", taxa);
            updCmd.Parameters.AddWithValue("$pt", percentualTaxa);
            updCmd.Parameters.AddWithValue("$ta", taxaAtiva ? 1 : 0);
            updCmd.Parameters.AddWithValue("$upd", DateTime.UtcNow.ToString("o"));
            updCmd.Parameters.AddWithValue("$id", comandaId);
            updCmd.ExecuteNonQuery();
        }

        /// <summary>Config do cupom de produção: tamanho da fonte e espaçamento entre itens (0 a 3).
        /// Sem linha de configuração ou valor ilegível → 0/0.</summary>
        public (int TamanhoFonte, int Espacamento) ObterConfigImpressaoProducao()
        {
            // Returns the font size and item spacing for production tickets. The SELECT throws if
            // the columns do not exist yet, and GarantirTabelas adds them.
            using var cn = Conn();
            using var cmd = cn.CreateCommand();
            cmd.CommandText = "SELECT producao_tamanho_fonte, producao_espacamento_itens FROM config_mesas LIMIT 1;";
            using var r = cmd.ExecuteReader();
            // Without a config row, both values are 0.
            if (!r.Read()) return (0, 0);
            var tamanhoFonte = 0;
            var espacamento = 0;
            // A stored value that cannot be read as an integer makes both values 0, not just the
            // bad one.
            try
            {
                if (!r.IsDBNull(0)) tamanhoFonte = r.GetInt32(0);
                if (!r.IsDBNull(1)) espacamento = r.GetInt32(1);
            }
            catch
            {
                return (0, 0);
            }
            // Both are limited to 0..3, so a stored 7 becomes 3 and −1 becomes 0.
            return (Math.Clamp(tamanhoFonte, 0, 3), Math.Clamp(espacamento, 0, 3));
        }

        /// <summary>
        /// Reads the fee config from the first config_mesas row.
        /// </summary>
        private static (decimal Percentual, bool Ativa) ObterConfigTaxa(SqliteConnection cn)
        {
            using var cmd = cn.CreateCommand();
            cmd.CommandText = "SELECT taxa_servico_percentual, taxa_servico_ativa FROM config_mesas LIMIT 1;";
            using var r = cmd.ExecuteReader();
            // Without a config row the fee is 10% and active, the same values GarantirTabelas
            // seeds.
            if (!r.Read()) return (10m, true);
            var p = r.IsDBNull(0) ? 10m : r.GetDecimal(0);
            // A NULL flag counts as active. Any value other than 1 counts as inactive.
            var a = r.IsDBNull(1) || r.GetInt32(1) == 1;
            return (p, a);
        }

        private static void AplicarTotaisComTaxa(
            ComandaDto c,
            decimal cfgPercentual,
            bool cfgAtiva)
        {
            // Resolves the DTO's own fee fields against the config. A false TaxaAtiva becomes 0,
            // so with no positive percentage the config decides whether the fee is on.
            var (percentualTaxa, taxaAtiva) = ResolverTaxaComanda(
                c.PercentualTaxa,
                c.TaxaAtiva ? 1 : 0,
                cfgPercentual,
                cfgAtiva);
            AplicarTotaisComTaxa(
                c.Total,
                c.Acrescimo,
                c.Desconto,
                percentualTaxa,
                taxaAtiva,
                cfgPercentual,
                cfgAtiva,
                out var subtotal,
                out var taxa,
                out var totalLiquido);

            // The DTO is updated in place with the resolved percentage and flag and the derived
            // totals.
            c.PercentualTaxa = percentualTaxa;
            c.TaxaAtiva = taxaAtiva;
            c.Subtotal = subtotal;
            c.Taxa = taxa;
            c.TotalLiquido = totalLiquido;
        }

        private static (decimal PercentualTaxa, bool TaxaAtiva) ResolverTaxaComanda(
            decimal? percentualDb,
            int? taxaAtivaDb,
            decimal cfgPercentual,
            bool cfgAtiva)
        {
            // A positive stored percentage wins. Otherwise the config percentage is used if
            // positive, and otherwise 10.
            var percentualTaxa = percentualDb ?? 0m;
            if (percentualTaxa <= 0)
                percentualTaxa = cfgPercentual > 0 ? cfgPercentual : 10m;

            // The flag is resolved as follows. NULL uses the config. 0 with no positive stored
            // percentage is taken as never set and uses the config. Otherwise only 1 means active.
            // Examples: (8, 0) stays inactive at 8%; (NULL, 0) with the config at 10% and active
            // gives 10% and active.
            var taxaAtiva = !taxaAtivaDb.HasValue
                ? cfgAtiva
                : taxaAtivaDb == 0 && percentualDb is null or <= 0
                    ? cfgAtiva
                    : taxaAtivaDb.GetValueOrDefault() == 1;

            return (percentualTaxa, taxaAtiva);
        }

        private static void AplicarTotaisComTaxa(
            decimal itensTotal,
            decimal acrescimo,
            decimal desconto,
            decimal percentualTaxa,
            bool taxaAtiva,
            decimal cfgPercentual,
            bool cfgAtiva,
            out decimal subtotal,
            out decimal taxa,
            out decimal totalLiquido)
        {
            // Repeats the fallback to the config percentage or 10, so a direct caller passing 0
            // still gets a valid rate.
            var perc = percentualTaxa > 0 ? percentualTaxa : (cfgPercentual > 0 ? cfgPercentual : 10m);
            // There is no floor. A desconto larger than the items makes the subtotal negative, and
            // the fee then follows its sign.
            subtotal = itensTotal + acrescimo - desconto;
            // Rounded to cents, half away from zero. Example: a subtotal of 45.25 at 10% gives
            // 4.525, which becomes 4.53.
            taxa = taxaAtiva ? Math.Round(subtotal * (perc / 100m), 2, MidpointRounding.AwayFromZero) : 0m;
            totalLiquido = subtotal + taxa;
        }

        private static int ProximoTempComandaId(SqliteConnection cn)
        {
            // The next temporary comanda id lies one below the lowest negative id in comandas and
            // in comandas_remap. Temporary ids that have already been remapped are therefore not
            // reused. Example: −3 in comandas and −7 in the remap table give −8.
            using var cmd = cn.CreateCommand();
            cmd.CommandText = TabelaExiste(cn, "comandas_remap")
                ? """
                SELECT MIN(v) FROM (
                    SELECT MIN(id) AS v FROM comandas WHERE id < 0
                    UNION ALL
                    SELECT MIN(temp_id) FROM comandas_remap
                );
                """
                : "SELECT MIN(id) FROM comandas WHERE id < 0;";
            // MIN over no rows yields NULL, so the first temporary id is −1.
            var r = cmd.ExecuteScalar();
            // Math.Min keeps the result at −1 or below, even when the minimum found is not
            // negative.
            if (r != null && r != DBNull.Value)
                return Math.Min(-1, Convert.ToInt32(r) - 1);
            return -1;
        }

        /// <summary>Atualiza o payload JSON do ADD_ITEM pendente para refletir qtd/valor correto antes do sync.</summary>
        private static void AtualizarAddItemPendente(SqliteConnection cn, int tempItemId, decimal quantidade, decimal subTotal)
        {
            // Rewrites Quantidade and SubTotal in every pending ADD_ITEM for the temporary item.
            // The other payload fields are kept as they are.
            using var q = cn.CreateCommand();
            q.CommandText = "SELECT id, payload FROM mesas_fila_sync WHERE ref_temp_id=$t AND tipo='ADD_ITEM';";
            q.Parameters.AddWithValue("$t", tempItemId);
            var linhas = new List<(long Id, string Payload)>();
            // All matching rows are read and the reader is closed before the updates run on the
            // same connection.
            using (var r = q.ExecuteReader())
                while (r.Read())
                    linhas.Add((r.GetInt64(0), r.IsDBNull(1) ? "{}" : r.GetString(1)));

            foreach (var (linhaId, payloadJson) in linhas)
            {
                // A payload that parses to something other than a JSON object is skipped. Invalid
                // JSON throws, and the caller rolls back.
                var node = System.Text.Json.Nodes.JsonNode.Parse(payloadJson) as System.Text.Json.Nodes.JsonObject;
                if (node is null) continue;
                // The numbers are written as JSON numbers, replacing the old values.
                node["Quantidade"] = quantidade;
                node["SubTotal"] = subTotal;
                using var u = cn.CreateCommand();
                u.CommandText = "UPDATE mesas_fila_sync SET payload=$p WHERE id=$id;";
                u.Parameters.AddWithValue("$p", node.ToJsonString());
                u.Parameters.AddWithValue("$id", linhaId);
                u.ExecuteNonQuery();
            }
        }

        private static int ResolverIdRemap(SqliteConnection cn, string tabelaRemap, int id)
        {
            // Zero and positive ids are returned unchanged. Negative ids are looked up only when
            // the remap table exists. The table name is placed into the SQL text, and callers pass
            // literals.
            if (id >= 0 || !TabelaExiste(cn, tabelaRemap))
                return id;
            using var cmd = cn.CreateCommand();
            cmd.CommandText = $"SELECT novo_id FROM {tabelaRemap} WHERE temp_id=$t;";
            cmd.Parameters.AddWithValue("$t", id);
            var res = cmd.ExecuteScalar();
            // SQLite integers come back as long. With no mapping, the temporary id itself is
            // returned.
            return res is long nid ? (int)nid : id;
        }

        /// <summary>
        /// Works like ProximoTempComandaId for item ids, using comanda_itens and
        /// comanda_itens_remap.
        /// </summary>
        private static int ProximoTempItemId(SqliteConnection cn)
        {
            using var cmd = cn.CreateCommand();
            cmd.CommandText = TabelaExiste(cn, "comanda_itens_remap")
                ? """
                SELECT MIN(v) FROM (
                    SELECT MIN(id) AS v FROM comanda_itens WHERE id < 0
                    UNION ALL
                    SELECT MIN(temp_id) FROM comanda_itens_remap
                );
                """
                : "SELECT MIN(id) FROM comanda_itens WHERE id < 0;";
            var r = cmd.ExecuteScalar();
            if (r != null && r != DBNull.Value)
                return Math.Min(-1, Convert.ToInt32(r) - 1);
            return -1;
        }

        private static bool TabelaExiste(SqliteConnection cn, string tabela)
        {
            using var cmd = cn.CreateCommand();
            // Matches only tables, not views or indexes, by exact name.
            cmd.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name=$t;";
            cmd.Parameters.AddWithValue("$t", tabela);
            return Convert.ToInt64(cmd.ExecuteScalar() ?? 0) > 0;
        }

        private static string GerarNumeroComandaMesa(SqliteConnection cn)
        {
            // Considers only open comandas whose number starts with a digit and is 1001 or higher,
            // so card numbers never count. With none open it returns 1001. With 1001 and 1004 open
            // it returns 1005. Numbers are reused once every higher one has been closed.
            using var cmd = cn.CreateCommand();
            cmd.CommandText = """
            SELECT COALESCE(MAX(CAST(comanda_numero AS INTEGER)), 0) FROM comandas
            WHERE status=1 AND comanda_numero GLOB '[0-9]*' AND CAST(comanda_numero AS INTEGER) >= $min;
            """;
            cmd.Parameters.AddWithValue("$min", PrimeiroNumeroMesa);
            var max = Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
            // Math.Max keeps the result above the card range even when no table number is open.
            return (Math.Max(max, MaiorNumeroCartao) + 1).ToString();
        }

        /// <summary>Pontos de carne aceitos — a whitelist da validação server-side: o ponto vem do
        /// cliente e não pode virar campo arbitrário.</summary>
        public static readonly string[] PontosCarne =
        {
            "mal passada", "ao ponto para mal passada", "ao ponto", "ao ponto para bem passada", "bem passada"
        };

        // ── Pagamento na finalização da mesa (garçom → PDV) ──

        /// <summary>Formas que o garçom pode escolher na finalização da mesa.</summary>
        public static readonly string[] FormasPagamentoGarcom =
        {
            "Dinheiro", "Cartão de Crédito", "Cartão de Débito", "PIX"
        };
    }
}
