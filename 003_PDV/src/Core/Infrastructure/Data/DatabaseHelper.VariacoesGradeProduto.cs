/*
 * Reads and writes product variations and grid fields ("grade", "str_grade", "referencia_grade")
 * in a local SQLite database, and also upserts full product rows and builds a count of pending
 * sync work. The query methods open a connection, check or prepare the table or columns they touch
 * through the Ensure helpers, and then run parameterized SQL, mapping NULL columns to empty
 * strings, zeros or null. When an active price list id is given, listed prices are replaced by
 * what ResolverValorUnitarioVenda returns for the product. Products that arrive with an all-empty
 * grid get the values already stored locally copied onto the same objects in memory.
 * ExecutarUpsertProduto writes through the caller's connection and transaction, so committing is
 * up to the caller.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using PDV.Core.Domain.Entities;

namespace PDV.Core.Infrastructure.Data
{
    /// <summary>
    /// Camada de acesso a dados: SQLite via ADO.NET puro.
    /// </summary>
    public partial class DatabaseHelper
    {
        /// <summary>
        /// Returns the variations of one product sorted by description; a zero or negative id
        /// returns an empty list without opening a connection. NULL text columns become "" and NULL
        /// numbers become 0.
        /// </summary>
        public List<ProdutoVariacao> ListarVariacoesProduto(int produtoId, int? listaPrecoAtivaId = null)
        {
            var lista = new List<ProdutoVariacao>();
            if (produtoId <= 0) return lista;
            using var conn = new SqliteConnection(_connectionString);
            conn.Open();
            EnsureProdutoVariacoesTable(conn);
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"
                SELECT id, produto_id, descricao, valor, codigo_barras, referencia, imagem, estoque_quantidade
                FROM produto_variacoes
                WHERE produto_id = $pid
                ORDER BY descricao";
            cmd.Parameters.AddWithValue("$pid", produtoId);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var v = new ProdutoVariacao
                {
                    Id = r.GetInt32(0),
                    ProdutoId = r.GetInt32(1),
                    Descricao = r.IsDBNull(2) ? "" : r.GetString(2),
                    Valor = r.IsDBNull(3) ? 0m : r.GetDecimal(3),
                    CodigoBarras = r.IsDBNull(4) ? "" : r.GetString(4),
                    Referencia = r.IsDBNull(5) ? "" : r.GetString(5),
                    Imagem = r.IsDBNull(6) ? "" : r.GetString(6),
                    EstoqueQuantidade = r.IsDBNull(7) ? 0m : r.GetDecimal(7),
                };
                // Without a price list the stored variation value is kept as is. With one, the
                // resolver is asked using the parent product id, and this variation's own value
                // goes in as the fallback string.
                if (listaPrecoAtivaId != null)
                {
                    // The decimal is turned into an invariant-culture string, e.g. 12.5m becomes
                    // "12.5", because the resolver works with text prices.
                    var valorPadrao = v.Valor.ToString(CultureInfo.InvariantCulture);
                    var resolvido = ResolverValorUnitarioVenda(listaPrecoAtivaId, produtoId, valorPadrao);
                    // If the resolved text does not parse as a decimal, the variation keeps the
                    // value read from the database.
                    if (decimal.TryParse(resolvido, NumberStyles.Any, CultureInfo.InvariantCulture, out var vr))
                        v.Valor = vr;
                }
                lista.Add(v);
            }

            return lista;
        }

        /// <summary>
        /// Finds one variation by barcode after trimming the input, so " 789 " matches "789". Null
        /// or blank input returns null before any connection is opened, and no matching row also
        /// returns null.
        /// </summary>
        public ProdutoVariacao? BuscarVariacaoPorCodigoBarras(string codigo)
        {
            if (string.IsNullOrWhiteSpace(codigo)) return null;
            using var conn = new SqliteConnection(_connectionString);
            conn.Open();
            EnsureProdutoVariacoesTable(conn);
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"
                SELECT id, produto_id, descricao, valor, codigo_barras, referencia, imagem, estoque_quantidade
                FROM produto_variacoes
                WHERE codigo_barras = $cb
                LIMIT 1";
            cmd.Parameters.AddWithValue("$cb", codigo.Trim());
            using var r = cmd.ExecuteReader();
            if (!r.Read()) return null;
            return new ProdutoVariacao
            {
                Id = r.GetInt32(0),
                ProdutoId = r.GetInt32(1),
                Descricao = r.IsDBNull(2) ? "" : r.GetString(2),
                Valor = r.IsDBNull(3) ? 0m : r.GetDecimal(3),
                CodigoBarras = r.IsDBNull(4) ? "" : r.GetString(4),
                Referencia = r.IsDBNull(5) ? "" : r.GetString(5),
                Imagem = r.IsDBNull(6) ? "" : r.GetString(6),
                EstoqueQuantidade = r.IsDBNull(7) ? 0m : r.GetDecimal(7),
            };
        }

        /// <summary>
        /// Lists the active products that share one grid reference, ordered by grid label and then
        /// name; blank input returns an empty list. A NULL status counts as active through
        /// COALESCE.
        /// </summary>
        public List<Produto> ListarVariacoesGrade(string? referenciaGrade, int? listaPrecoAtivaId = null)
        {
            var lista = new List<Produto>();
            if (string.IsNullOrWhiteSpace(referenciaGrade))
                return lista;

            using var conn = new SqliteConnection(_connectionString);
            conn.Open();
            EnsureProdutosVariacaoColumns(conn);
            using var cmd = conn.CreateCommand();
            // Columns 0 to 9 must stay in the order LerProdutoBasico reads them, and the grid
            // columns must stay at 10, 11 and 12 for the lines below.
            cmd.CommandText = @"
                SELECT id, nome, codigo_barras, valor_unitario,
                       COALESCE(unidade, 'UN') as unidade,
                       referencia, numero_sequencial,
                       COALESCE(estoque_quantidade, 0) as estoque_quantidade,
                       gerenciar_estoque, imgApp, str_grade, grade, referencia_grade
                FROM produtos
                WHERE referencia_grade = $ref AND COALESCE(status, 1) = 1
                ORDER BY str_grade, nome";
            // The reference is trimmed before matching, so stored values with surrounding spaces
            // would not match.
            cmd.Parameters.AddWithValue("$ref", referenciaGrade.Trim());
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var p = LerProdutoBasico(r);
                p.StrGrade = r.IsDBNull(10) ? null : r.GetString(10);
                p.Grade = r.IsDBNull(11) ? 0 : r.GetInt32(11);
                p.ReferenciaGrade = r.IsDBNull(12) ? null : r.GetString(12);
                // Here the price stays text: the resolver's result is assigned directly with no
                // parsing, unlike the decimal path in ListarVariacoesProduto.
                if (listaPrecoAtivaId != null)
                {
                    var valorPadrao = p.ValorUnitario ?? "";
                    var resolvido = ResolverValorUnitarioVenda(listaPrecoAtivaId, p.Id, valorPadrao);
                    p.ValorUnitario = resolvido;
                }

                lista.Add(p);
            }

            return lista;
        }

        /// <summary>
        /// Runs one UPDATE per item on a single connection with no transaction, so rows updated
        /// before a failure stay updated. Returns the sum of affected rows: three items where one
        /// id does not exist give 2, and an empty sequence gives 0.
        /// </summary>
        public int AtualizarGradeProdutos(IEnumerable<(int ProdutoId, int Grade, string? StrGrade, string? ReferenciaGrade)> itens)
        {
            var total = 0;
            using var conn = new SqliteConnection(_connectionString);
            conn.Open();
            EnsureProdutosVariacaoColumns(conn);
            foreach (var item in itens)
            {
                var (produtoId, gradeNum, strGrade, refGrade) = item;
                using var cmd = conn.CreateCommand();
                cmd.CommandText = @"
                    UPDATE produtos
                    SET grade = $grade, str_grade = $str, referencia_grade = $ref
                    WHERE id = $id";
                cmd.Parameters.AddWithValue("$id", produtoId);
                cmd.Parameters.AddWithValue("$grade", gradeNum);
                // Null grid strings are bound as DBNull so the columns are set to SQL NULL rather
                // than left unchanged.
                cmd.Parameters.AddWithValue("$str", (object?)strGrade ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$ref", (object?)refGrade ?? DBNull.Value);
                total += cmd.ExecuteNonQuery();
            }

            return total;
        }

        /// <summary>
        /// Acts only on a product with a positive id whose grid is fully empty (Grade 0 and both
        /// strings blank). Any other product returns before a connection is opened. The stored
        /// values are written onto the passed object itself.
        /// </summary>
        public void PreservarGradeProdutoSeApiVazia(Produto? produto)
        {
            if (produto == null || produto.Id <= 0)
                return;
            if (produto.Grade != 0 || !string.IsNullOrWhiteSpace(produto.StrGrade) || !string.IsNullOrWhiteSpace(produto.ReferenciaGrade))
                return;

            using var conn = Conn();
            EnsureProdutosVariacaoColumns(conn);
            AplicarGradesLocaisSeApiVazia(new[] { produto }, conn);
        }

        /// <summary>
        /// Quando a API envia grade zerada (comum em GET loja /produtos), preserva valores já gravados localmente.
        /// </summary>
        internal void AplicarGradesLocaisSeApiVazia(IReadOnlyList<Produto>? produtos, SqliteConnection connection)
        {
            // A null or empty list returns at once; the connection is supplied and owned by the
            // caller.
            if (produtos == null || produtos.Count == 0) return;
            // Keeps only products whose incoming grid is fully empty, keyed by id; if an id
            // appears twice, the later object wins and is the only one updated.
            var porId = new Dictionary<int, Produto>();
            foreach (var p in produtos)
            {
                if (p == null || p.Id <= 0) continue;
                if (p.Grade != 0 || !string.IsNullOrWhiteSpace(p.StrGrade) || !string.IsNullOrWhiteSpace(p.ReferenciaGrade))
                    continue;
                porId[p.Id] = p;
            }

            if (porId.Count == 0) return;

            var ids = porId.Keys.ToList();
            // Ids are queried in batches of 500 to keep the number of bound parameters per
            // statement under SQLite's limit. For example, 1,200 ids run three queries of 500, 500
            // and 200.
            const int chunk = 500;
            for (var i = 0; i < ids.Count; i += chunk)
            {
                var parte = ids.Skip(i).Take(chunk).ToList();
                // Builds placeholders "$gid0,$gid1,..." for this batch; the numbering restarts at
                // 0 for each batch because each batch has its own command.
                var names = string.Join(",", parte.Select((_, idx) => $"$gid{idx}"));
                using var cmd = connection.CreateCommand();
                cmd.CommandText = $@"
                    SELECT id, COALESCE(grade,0), str_grade, referencia_grade, variacao_modelo_id
                    FROM produtos WHERE id IN ({names});";
                for (var j = 0; j < parte.Count; j++)
                    cmd.Parameters.AddWithValue($"$gid{j}", parte[j]);
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    var id = r.GetInt32(0);
                    // Skips rows whose id is not in the filtered map.
                    if (!porId.TryGetValue(id, out var prod))
                        continue;
                    var g = r.IsDBNull(1) ? 0 : r.GetInt32(1);
                    var sg = r.IsDBNull(2) ? null : r.GetString(2);
                    var rg = r.IsDBNull(3) ? null : r.GetString(3);
                    int? vm = r.IsDBNull(4) ? null : r.GetInt32(4);
                    // The stored grid replaces the incoming one only when at least one stored
                    // field is non-empty, and then all three fields are copied together.
                    if (g != 0 || !string.IsNullOrWhiteSpace(sg) || !string.IsNullOrWhiteSpace(rg))
                    {
                        prod.Grade = g;
                        prod.StrGrade = sg;
                        prod.ReferenciaGrade = rg;
                    }

                    // The model id is handled separately from the grid: it is filled only when the
                    // incoming product has none and the stored value is positive.
                    if (prod.VariacaoModeloId == null && vm != null && vm > 0)
                        prod.VariacaoModeloId = vm;
                }
            }
        }

        /// <summary>
        /// Writes every listed column of one product using INSERT OR REPLACE. In SQLite this
        /// deletes any row that conflicts with the new one, for example by having the same id, and
        /// then inserts, so the whole row is rewritten rather than merged. The command joins the
        /// caller's transaction, and committing or rolling back stays with the caller.
        /// </summary>
        internal static void ExecutarUpsertProduto(
            SqliteConnection connection,
            SqliteTransaction transaction,
            Produto produto)
        {
            using var cmd = connection.CreateCommand();
            cmd.Transaction = transaction;
            cmd.CommandText = @"
                INSERT OR REPLACE INTO produtos (
                    id, nome, codigo_barras, ncm, cest, unidade, perc_icms, perc_pis, perc_cofins, perc_ipi,
                    cst_csosn, cst_pis, cst_cofins, cst_ipi, valor_unitario, origem, perc_red_bc,
                    cfop_estadual, cfop_outro_estado, cEnq, pST, categoria_id, gerenciar_estoque, valor_compra,
                    status, marca_id, cfop_entrada_estadual, cfop_entrada_outro_estado, modBCST, pMVAST, pICMSST,
                    redBCST, balanca_pdv, exportar_balanca, referencia_balanca, updated_at, imgApp, marca, categoria,
                    referencia, numero_sequencial, estoque_quantidade, impressora_producao, impressora_producao_nome,
                    grade, str_grade, referencia_grade, variacao_modelo_id, preco_livre, ocultar_mesas, tipo_carne
                ) VALUES (
                    $id, $nome, $codigo_barras, $ncm, $cest, $unidade, $perc_icms, $perc_pis, $perc_cofins, $perc_ipi,
                    $cst_csosn, $cst_pis, $cst_cofins, $cst_ipi, $valor_unitario, $origem, $perc_red_bc,
                    $cfop_estadual, $cfop_outro_estado, $cEnq, $pST, $categoria_id, $gerenciar_estoque, $valor_compra,
                    $status, $marca_id, $cfop_entrada_estadual, $cfop_entrada_outro_estado, $modBCST, $pMVAST, $pICMSST,
                    $redBCST, $balanca_pdv, $exportar_balanca, $referencia_balanca, $updated_at, $imgApp, $marca, $categoria,
                    $referencia, $numero_sequencial, $estoque_quantidade, $impressora_producao, $impressora_producao_nome,
                    $grade, $str_grade, $referencia_grade, $variacao_modelo_id, $preco_livre, $ocultar_mesas, $tipo_carne
                );";

            // Each placeholder in the SQL above needs a matching parameter here. Null references
            // are sent as DBNull so the column stores SQL NULL.
            cmd.Parameters.AddWithValue("$id", produto.Id);
            cmd.Parameters.AddWithValue("$nome", produto.Nome ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$codigo_barras", produto.CodigoBarras ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$ncm", produto.Ncm ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$cest", produto.Cest ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$unidade", produto.Unidade ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$perc_icms", produto.PercIcms ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$perc_pis", produto.PercPis ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$perc_cofins", produto.PercCofins ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$perc_ipi", produto.PercIpi ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$cst_csosn", produto.CstCsosn ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$cst_pis", produto.CstPis ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$cst_cofins", produto.CstCofins ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$cst_ipi", produto.CstIpi ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$valor_unitario", produto.ValorUnitario ?? (object)DBNull.Value);
            // Value-type fields such as Origem, GerenciarEstoque and Status are bound directly and
            // are never NULL.
            cmd.Parameters.AddWithValue("$origem", produto.Origem);
            cmd.Parameters.AddWithValue("$perc_red_bc", produto.PercRedBc ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$cfop_estadual", produto.CfopEstadual ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$cfop_outro_estado", produto.CfopOutroEstado ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$cEnq", produto.CEnq ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$pST", produto.PST ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$categoria_id", produto.CategoriaId ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$gerenciar_estoque", produto.GerenciarEstoque);
            cmd.Parameters.AddWithValue("$valor_compra", produto.ValorCompra ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$status", produto.Status);
            cmd.Parameters.AddWithValue("$marca_id", produto.MarcaId ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$cfop_entrada_estadual", produto.CfopEntradaEstadual ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$cfop_entrada_outro_estado", produto.CfopEntradaOutroEstado ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$modBCST", produto.ModBCST ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$pMVAST", produto.PMVAST ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$pICMSST", produto.PICMSST ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$redBCST", produto.RedBCST ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$balanca_pdv", produto.BalancaPdv);
            cmd.Parameters.AddWithValue("$exportar_balanca", produto.ExportarBalanca);
            cmd.Parameters.AddWithValue("$referencia_balanca", (object)produto.ReferenciaBalanca ?? DBNull.Value);
            // The timestamp is stored as text with no fractional seconds or time zone.
            cmd.Parameters.AddWithValue("$updated_at", produto.UpdatedAt.ToString("yyyy-MM-dd HH:mm:ss"));
            cmd.Parameters.AddWithValue("$imgApp", produto.ImgApp ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$marca", produto.Marca ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$categoria", produto.Categoria ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$referencia", produto.Referencia ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$numero_sequencial", produto.NumeroSequencial ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$estoque_quantidade", produto.EstoqueQuantidade);
            cmd.Parameters.AddWithValue("$impressora_producao", produto.ImpressoraProducao ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$impressora_producao_nome", produto.ImpressoraProducaoNome ?? (object)DBNull.Value);
            // Grade is always written, so a product whose grid was not restored beforehand
            // overwrites a stored grid with 0 and NULLs.
            cmd.Parameters.AddWithValue("$grade", produto.Grade);
            cmd.Parameters.AddWithValue("$str_grade", produto.StrGrade ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$referencia_grade", produto.ReferenciaGrade ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$variacao_modelo_id", produto.VariacaoModeloId ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$preco_livre", produto.PrecoLivre);
            cmd.Parameters.AddWithValue("$ocultar_mesas", produto.OcultarMesas);
            cmd.Parameters.AddWithValue("$tipo_carne", produto.TipoCarne);

            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Maps reader columns 0 to 9 by position, so the caller's SELECT must list them in that
        /// order. Null price becomes "0" and null unit becomes "UN".
        /// </summary>
        private static Produto LerProdutoBasico(SqliteDataReader reader)
        {
            var estoqueVal = reader.IsDBNull(7) ? 0m : reader.GetDecimal(7);
            var gerenciarEstoque = reader.IsDBNull(8) ? 0 : reader.GetInt32(8);
            var p = new Produto
            {
                Id = reader.IsDBNull(0) ? 0 : reader.GetInt32(0),
                Nome = reader.IsDBNull(1) ? "" : reader.GetString(1),
                CodigoBarras = reader.IsDBNull(2) ? "" : reader.GetString(2),
                ValorUnitario = reader.IsDBNull(3) ? "0" : reader.GetString(3),
                Unidade = reader.IsDBNull(4) ? "UN" : reader.GetString(4),
                Referencia = reader.IsDBNull(5) ? null : reader.GetString(5),
                NumeroSequencial = reader.IsDBNull(6) ? null : reader.GetString(6),
                GerenciarEstoque = gerenciarEstoque,
                Estoque = gerenciarEstoque == 1 ? new EstoqueProduto { Quantidade = estoqueVal } : null,
                ImgApp = reader.IsDBNull(9) ? null : reader.GetString(9)
            };

            return p;
        }

        /// <summary>
        /// Collects counts of pending sync work from seven sources on one shared connection into a
        /// single summary. The filters for clients, quotes and tabs are passed as literal SQL
        /// conditions, e.g. clients with enviado='N' and quotes with sincronizado=0.
        /// </summary>
        public ResumoPendenciasSync ObterResumoPendenciasSync()
        {
            using var conn = Conn();
            return new ResumoPendenciasSync
            {
                FilaMesas = ContarTabela(conn, "mesas_fila_sync"),
                FilaDelivery = ContarTabela(conn, "delivery_fila_sync"),
                CuponsNaoEnviados = ContarCuponsNaoEnviados(conn),
                ClientesNaoEnviados = ContarRegistros(conn, "clientes", "enviado='N'"),
                OrcamentosPendentes = ContarRegistros(conn, "orcamentos", "sincronizado=0"),
                PedidosDeliveryLocais = ContarTabela(conn, "pedidos_delivery"),
                ComandasAbertas = ContarRegistros(conn, "comandas", "em_atendimento=1")
            };
        }
    }
}
