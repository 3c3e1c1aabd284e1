/*
 * Reads products from the SQLite produtos table into Produto objects and records sales: a cupom
 * with its items and payments, TEF transaction rows, and later status changes to a cupom. Every
 * method opens its own connection from _connectionString and disposes it before returning, so no
 * connection or transaction is shared between calls. The three product queries map columns by
 * position into the same Produto shape, and each creates an EstoqueProduto only when
 * gerenciar_estoque is 1. SalvarCupom returns the new cupom id that the update methods and
 * ObterUltimoCupomPagamentoId take as input. AtualizarCupomComNfce sets tipo_venda to FISCAL,
 * which drops that cupom from BuscarVendasSemFiscal, whose query selects only NAO_FISCAL rows.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using PDV.Core.Domain.Entities;

namespace PDV.Core.Infrastructure.Data
{
    public partial class DatabaseHelper
    {
        /// <summary>
        /// Returns the first row whose codigo_barras equals the argument exactly, or null when none
        /// matches. The query has no ORDER BY, so if two products share a barcode, which one comes
        /// back is not fixed. Unlike the two list methods, there is no try/catch here, so
        /// connection and read errors reach the caller.
        /// </summary>
        public Produto? BuscarProdutoPorCodigoBarras(string codigo)
        {
            using var conn = new SqliteConnection(_connectionString);
            conn.Open();

            var cmd = conn.CreateCommand();
            // Column positions in this SELECT are the indexes the reader uses below, so adding or
            // reordering a column means shifting every GetXxx index after it. COALESCE makes
            // unidade, estoque_quantidade and preco_livre come back non-null, so the IsDBNull
            // checks on positions 4, 9 and 11 only matter if a COALESCE is removed.
            cmd.CommandText = @"
                    SELECT id, nome, codigo_barras, valor_unitario,
                           COALESCE(unidade, 'UN') as unidade,
                           balanca_pdv, referencia_balanca,
                           referencia, numero_sequencial,
                           COALESCE(estoque_quantidade, 0) as estoque_quantidade,
                           gerenciar_estoque, COALESCE(preco_livre, 0) as preco_livre
                    FROM produtos
                    WHERE codigo_barras = $codigo";
            cmd.Parameters.AddWithValue("$codigo", codigo);

            using var reader = cmd.ExecuteReader();
            if (reader.Read())
            {
                // Ler valor numérico original do banco
                decimal valorEstoqueOriginal = reader.IsDBNull(9) ? 0m : reader.GetDecimal(9);
                // Stock management is on only when the flag is exactly 1. Any other value,
                // including a null read as 0, leaves Estoque null even when estoque_quantidade
                // holds a number, so callers must null-check Estoque before reading a quantity.
                int gerenciarEstoque = reader.IsDBNull(10) ? 0 : reader.GetInt32(10);

                // ValorUnitario stays as text, with "0" when the price is null. ReferenciaBalanca,
                // Referencia and NumeroSequencial stay null when absent instead of getting
                // defaults.
                return new Produto
                {
                    Id = reader.IsDBNull(0) ? 0 : reader.GetInt32(0),
                    Nome = reader.IsDBNull(1) ? "" : reader.GetString(1),
                    CodigoBarras = reader.IsDBNull(2) ? "" : reader.GetString(2),
                    ValorUnitario = reader.IsDBNull(3) ? "0" : reader.GetString(3),
                    Unidade = reader.IsDBNull(4) ? "UN" : reader.GetString(4),
                    BalancaPdv = reader.IsDBNull(5) ? 0 : reader.GetInt32(5),
                    ReferenciaBalanca = reader.IsDBNull(6) ? (int?)null : reader.GetInt32(6),
                    Referencia = reader.IsDBNull(7) ? null : reader.GetString(7),
                    NumeroSequencial = reader.IsDBNull(8) ? null : reader.GetString(8),
                    GerenciarEstoque = gerenciarEstoque,
                    //instanciar do estoque 
                    Estoque = gerenciarEstoque == 1 ? new EstoqueProduto
                    {
                        Quantidade = valorEstoqueOriginal
                    } : null,
                    PrecoLivre = reader.IsDBNull(11) ? 0 : reader.GetInt32(11)
                };
            }
            return null;
        }

        /// <summary>
        /// Returns every product sorted by nome. Compared with the barcode lookup, imgApp is added
        /// at position 11, which moves preco_livre to position 12.
        /// </summary>
        public List<Produto> BuscarTodosProdutos()
        {
            var produtos = new List<Produto>();

            // Any exception, from opening the connection to reading a row, is swallowed. The
            // caller gets the rows read before the failure, or an empty list, and cannot tell this
            // apart from a table that simply has fewer rows.
            try
            {
                using var conn = new SqliteConnection(_connectionString);
                conn.Open();

                var cmd = conn.CreateCommand();
                cmd.CommandText = @"
                    SELECT id, nome, codigo_barras, valor_unitario,
                           COALESCE(unidade, 'UN') as unidade,
                           balanca_pdv, referencia_balanca,
                           referencia, numero_sequencial,
                           COALESCE(estoque_quantidade, 0) as estoque_quantidade,
                           gerenciar_estoque,
                           imgApp, COALESCE(preco_livre, 0) as preco_livre
                    FROM produtos
                    ORDER BY nome";
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    // Ler valor numérico original do banco
                    decimal valorEstoqueOriginal = reader.IsDBNull(9) ? 0m : reader.GetDecimal(9);
                    int gerenciarEstoque = reader.IsDBNull(10) ? 0 : reader.GetInt32(10);

                    produtos.Add(new Produto
                    {
                        Id = reader.IsDBNull(0) ? 0 : reader.GetInt32(0),
                        Nome = reader.IsDBNull(1) ? "" : reader.GetString(1),
                        CodigoBarras = reader.IsDBNull(2) ? "" : reader.GetString(2),
                        ValorUnitario = reader.IsDBNull(3) ? "0" : reader.GetString(3),
                        Unidade = reader.IsDBNull(4) ? "UN" : reader.GetString(4),
                        BalancaPdv = reader.IsDBNull(5) ? 0 : reader.GetInt32(5),
                        ReferenciaBalanca = reader.IsDBNull(6) ? (int?)null : reader.GetInt32(6),
                        Referencia = reader.IsDBNull(7) ? null : reader.GetString(7),
                        NumeroSequencial = reader.IsDBNull(8) ? null : reader.GetString(8),
                        GerenciarEstoque = gerenciarEstoque,
                        Estoque = gerenciarEstoque == 1 ? new EstoqueProduto
                        {
                            Quantidade = valorEstoqueOriginal
                        } : null,
                        ImgApp = reader.IsDBNull(11) ? null : reader.GetString(11),
                        PrecoLivre = reader.IsDBNull(12) ? 0 : reader.GetInt32(12)
                    });
                }
            }
            catch (Exception)
            {
            }

            return produtos;
        }

        /// <summary>
        /// Pages through products that match a free-text filter, sorted by name ignoring case.
        /// limite and offset go straight into LIMIT and OFFSET, so with the default limite of 200 a
        /// call with offset 200 returns the second page. Errors are swallowed as in
        /// BuscarTodosProdutos, and the method returns whatever was read before the failure.
        /// </summary>
        public List<Produto> BuscarProdutos(string filtro, int limite = 200, int offset = 0)
        {
            var produtos = new List<Produto>();

            try
            {
                using var conn = new SqliteConnection(_connectionString);
                conn.Open();

                var cmd = conn.CreateCommand();
                // A row matches when the filter is empty, when the filter appears anywhere in
                // nome, codigo_barras, referencia, numero_sequencial or ncm, or when it equals the
                // id as text. For example, filtro "12" matches a barcode "7891234" and the product
                // with id 12, but the id test alone would not match id 120. ncm and categoria are
                // read at positions 13 and 14, after preco_livre.
                cmd.CommandText = @"
                    SELECT id, nome, codigo_barras, valor_unitario,
                           COALESCE(unidade, 'UN') as unidade,
                           balanca_pdv, referencia_balanca,
                           referencia, numero_sequencial,
                           COALESCE(estoque_quantidade, 0) as estoque_quantidade,
                           gerenciar_estoque,
                           imgApp, COALESCE(preco_livre, 0) as preco_livre,
                           ncm, categoria
                    FROM produtos
                    WHERE ($filtro = '' OR 
                           nome COLLATE NOCASE LIKE $like OR
                           codigo_barras LIKE $like OR
                           referencia LIKE $like OR
                           numero_sequencial LIKE $like OR
                           ncm LIKE $like OR
                           CAST(id AS TEXT) = $filtro)
                    ORDER BY nome COLLATE NOCASE
                    LIMIT $limite OFFSET $offset";
                // A null filter is sent as "", which makes the first condition true and returns
                // all products up to limite.
                cmd.Parameters.AddWithValue("$filtro", filtro ?? "");
                // A whitespace-only filter is not trimmed for $filtro, so the '' test fails. $like
                // becomes "%", however, and that matches any row where one of the LIKE columns is
                // non-null. The filter text is not escaped, so a % or _ typed by the user acts as
                // a LIKE wildcard.
                cmd.Parameters.AddWithValue("$like",
                    string.IsNullOrWhiteSpace(filtro) ? "%" : $"%{filtro}%");
                cmd.Parameters.AddWithValue("$limite", limite);
                cmd.Parameters.AddWithValue("$offset", offset);

                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    decimal valorEstoqueOriginal = reader.IsDBNull(9) ? 0m : reader.GetDecimal(9);
                    int gerenciarEstoque = reader.IsDBNull(10) ? 0 : reader.GetInt32(10);

                    produtos.Add(new Produto
                    {
                        Id = reader.IsDBNull(0) ? 0 : reader.GetInt32(0),
                        Nome = reader.IsDBNull(1) ? "" : reader.GetString(1),
                        CodigoBarras = reader.IsDBNull(2) ? "" : reader.GetString(2),
                        ValorUnitario = reader.IsDBNull(3) ? "0" : reader.GetString(3),
                        Unidade = reader.IsDBNull(4) ? "UN" : reader.GetString(4),
                        BalancaPdv = reader.IsDBNull(5) ? 0 : reader.GetInt32(5),
                        ReferenciaBalanca = reader.IsDBNull(6) ? (int?)null : reader.GetInt32(6),
                        Referencia = reader.IsDBNull(7) ? null : reader.GetString(7),
                        NumeroSequencial = reader.IsDBNull(8) ? null : reader.GetString(8),
                        GerenciarEstoque = gerenciarEstoque,
                        Estoque = gerenciarEstoque == 1
                            ? new EstoqueProduto { Quantidade = valorEstoqueOriginal }
                            : null,
                        ImgApp = reader.IsDBNull(11) ? null : reader.GetString(11),
                        PrecoLivre = reader.IsDBNull(12) ? 0 : reader.GetInt32(12),
                        Ncm = reader.IsDBNull(13) ? null : reader.GetString(13),
                        Categoria = reader.IsDBNull(14) ? null : reader.GetString(14),
                    });
                }
            }
            catch (Exception)
            {
            }

            return produtos;
        }

        /// <summary>
        /// Salva um cupom completo no banco em uma transação
        /// </summary>
        public int SalvarCupom(Cupom cupom)
        {
            // Garantir que as colunas de pizza existam antes de salvar
            this.GarantirColunasCupomItemPizza();
            // The connection and transaction below exist only for this call. The caixa lookup, the
            // cupom insert, the item inserts and the payment inserts either all commit together
            // or, on any exception, are rolled back, and the exception is rethrown unchanged to
            // the caller.
            using var conn = new SqliteConnection(_connectionString);
            conn.Open();

            using var transaction = conn.BeginTransaction();
            try
            {
                // Busca caixa do operador logado (status = 1)
                int? caixaId = null;
                var cmdCaixa = conn.CreateCommand();
                // Picks the most recently created open caixa (status 1) of the session user. If
                // that user has none, caixaId stays null and the cupom is stored with a NULL
                // caixa_id, which BuscarVendasSemFiscal still includes when it filters by a caixa.
                cmdCaixa.CommandText = "SELECT id FROM caixa WHERE usuario_id = $usuario_id AND status = 1 ORDER BY created_at DESC LIMIT 1";
                cmdCaixa.Parameters.AddWithValue("$usuario_id", Sessao.UsuarioID);
                var resultCaixa = cmdCaixa.ExecuteScalar();
                if (resultCaixa != null && resultCaixa != DBNull.Value)
                {
                    caixaId = Convert.ToInt32(resultCaixa);
                }

                var cmd = conn.CreateCommand();

                var agora = DateTime.Now;
                // Both timestamps are written as "yyyy-MM-dd HH:mm:ss" text, the form that
                // BuscarVendasSemFiscal compares with datetime() and parses back. data_venda comes
                // from the cupom, while created_at and updated_at take the current clock.
                var dataVendaStr = cupom.DataVenda.ToString("yyyy-MM-dd HH:mm:ss");
                var dataStr = agora.ToString("yyyy-MM-dd HH:mm:ss");

                // The INSERT and last_insert_rowid() run as one command, so ExecuteScalar returns
                // the id of the row just inserted on this connection. Every new cupom starts as
                // NAO_FISCAL with enviado 'N', whatever the Cupom object holds.
                cmd.CommandText = @"
                    INSERT INTO cupom (data_venda, numero_cupom, subtotal, total, status, cliente_id, emitente_id, caixa_id, tipo_venda, cpf_cnpj_consumidor, enviado, created_at, updated_at)
                    VALUES ($data_venda, $numero_cupom, $subtotal, $total, $status, $cliente_id, $emitente_id, $caixa_id, $tipo_venda, $cpf_cnpj_consumidor, 'N', $created_at, $updated_at);
                    SELECT last_insert_rowid();";
                cmd.Parameters.AddWithValue("$data_venda", dataVendaStr);
                // Each nullable field passes through (object?) … ?? DBNull.Value so that a missing
                // value is stored as SQL NULL.
                cmd.Parameters.AddWithValue("$numero_cupom", (object?)cupom.NumeroCupom ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$subtotal", cupom.Subtotal);
                cmd.Parameters.AddWithValue("$total", cupom.Total);
                cmd.Parameters.AddWithValue("$status", cupom.Status);
                cmd.Parameters.AddWithValue("$cliente_id", (object?)cupom.ClienteId ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$emitente_id", (object?)cupom.EmitenteId ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$caixa_id", (object?)caixaId ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$tipo_venda", "NAO_FISCAL");
                cmd.Parameters.AddWithValue("$cpf_cnpj_consumidor", (object?)cupom.CpfCnpjConsumidor ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$created_at", dataStr);
                cmd.Parameters.AddWithValue("$updated_at", dataStr);

                var cupomId = Convert.ToInt32(cmd.ExecuteScalar());

                // Every item row and payment row references cupomId. An empty Itens or Pagamentos
                // list still commits a cupom with no child rows.
                foreach (var item in cupom.Itens)
                {
                    var itemCmd = conn.CreateCommand();
                    itemCmd.CommandText = @"
                        INSERT INTO cupom_itens (cupom_id, produto_id, quantidade, valor_unitario, subtotal, descricao, tamanho_id, sabores_json)
                        VALUES ($cupom_id, $produto_id, $quantidade, $valor_unitario, $subtotal, $desc, $tam, $sabs)";
                    itemCmd.Parameters.AddWithValue("$cupom_id", cupomId);
                    itemCmd.Parameters.AddWithValue("$produto_id", item.ProdutoId);
                    itemCmd.Parameters.AddWithValue("$quantidade", item.Quantidade);
                    itemCmd.Parameters.AddWithValue("$valor_unitario", item.ValorUnitario);
                    itemCmd.Parameters.AddWithValue("$subtotal", item.Subtotal);
                    itemCmd.Parameters.AddWithValue("$desc", (object?)item.Descricao ?? DBNull.Value);
                    itemCmd.Parameters.AddWithValue("$tam", (object?)item.TamanhoId ?? DBNull.Value);
                    itemCmd.Parameters.AddWithValue("$sabs", (object?)item.SaboresJson ?? DBNull.Value);
                    itemCmd.ExecuteNonQuery();
                }

                foreach (var pagamento in cupom.Pagamentos)
                {
                    var pagCmd = conn.CreateCommand();
                    pagCmd.CommandText = @"
                        INSERT INTO cupom_pagamento (cupom_id, tipo_pagamento_id, valor_total, valor_pago, troco, codigo_autorizacao, nsu_host, nsu_local, bandeira, ultimos_digitos, payment_uniqueid, vencimento)
                        VALUES ($cupom_id, $tipo_pagamento_id, $valor_total, $valor_pago, $troco, $codigo_autorizacao, $nsu_host, $nsu_local, $bandeira, $ultimos_digitos, $payment_uniqueid, $vencimento)";
                    pagCmd.Parameters.AddWithValue("$cupom_id", cupomId);
                    pagCmd.Parameters.AddWithValue("$tipo_pagamento_id", pagamento.TipoPagamentoId);
                    pagCmd.Parameters.AddWithValue("$valor_total", pagamento.ValorTotal);
                    pagCmd.Parameters.AddWithValue("$valor_pago", pagamento.ValorPago);
                    pagCmd.Parameters.AddWithValue("$troco", pagamento.Troco);
                    pagCmd.Parameters.AddWithValue("$codigo_autorizacao", (object?)pagamento.CodigoAutorizacao ?? DBNull.Value);
                    pagCmd.Parameters.AddWithValue("$nsu_host", (object?)pagamento.NsuHost ?? DBNull.Value);
                    pagCmd.Parameters.AddWithValue("$nsu_local", (object?)pagamento.NsuLocal ?? DBNull.Value);
                    pagCmd.Parameters.AddWithValue("$bandeira", (object?)pagamento.Bandeira ?? DBNull.Value);
                    pagCmd.Parameters.AddWithValue("$ultimos_digitos", (object?)pagamento.UltimosDigitos ?? DBNull.Value);
                    pagCmd.Parameters.AddWithValue("$payment_uniqueid", (object?)pagamento.PaymentUniqueid ?? DBNull.Value);
                    // Vencimento keeps only the date part, as "yyyy-MM-dd", and a null Vencimento
                    // is stored as NULL.
                    pagCmd.Parameters.AddWithValue("$vencimento",
                        pagamento.Vencimento.HasValue ? pagamento.Vencimento.Value.ToString("yyyy-MM-dd") : (object)DBNull.Value);
                    pagCmd.ExecuteNonQuery();
                }

                transaction.Commit();
                // The id is returned only after the commit succeeds, so a caller never receives
                // the id of a rolled-back cupom.
                return cupomId;
            }
            catch
            {
                transaction.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Writes one tef_transacao row on its own connection, outside SalvarCupom's transaction. A
        /// failure here therefore leaves an already-committed cupom and its payments in place.
        /// </summary>
        public void SalvarTefTransacao(TefTransacao tef)
        {
            using var conn = new SqliteConnection(_connectionString);
            conn.Open();

            var cmd = conn.CreateCommand();
            cmd.CommandText = @"
                INSERT INTO tef_transacao (cupom_id, cupom_pagamento_id, payment_uniqueid, payment_status, payment_message, payment_created_at, payment_order_json, payment_data_json, created_at)
                VALUES ($cupom_id, $cupom_pagamento_id, $payment_uniqueid, $payment_status, $payment_message, $payment_created_at, $payment_order_json, $payment_data_json, $created_at)";
            cmd.Parameters.AddWithValue("$cupom_id", tef.CupomId);
            cmd.Parameters.AddWithValue("$cupom_pagamento_id", tef.CupomPagamentoId.HasValue ? (object)tef.CupomPagamentoId.Value : DBNull.Value);
            cmd.Parameters.AddWithValue("$payment_uniqueid", tef.PaymentUniqueid);
            cmd.Parameters.AddWithValue("$payment_status", tef.PaymentStatus);
            // A missing message, creation time or JSON payload is stored as an empty string, not
            // NULL, while a missing CupomPagamentoId is stored as NULL. Queries looking for absent
            // values must test these two kinds of column differently.
            cmd.Parameters.AddWithValue("$payment_message", (object?)tef.PaymentMessage ?? "");
            cmd.Parameters.AddWithValue("$payment_created_at", (object?)tef.PaymentCreatedAt ?? "");
            cmd.Parameters.AddWithValue("$payment_order_json", (object?)tef.PaymentOrderJson ?? "");
            cmd.Parameters.AddWithValue("$payment_data_json", (object?)tef.PaymentDataJson ?? "");
            // CreatedAt uses the same "yyyy-MM-dd HH:mm:ss" pattern as the cupom timestamps.
            cmd.Parameters.AddWithValue("$created_at", tef.CreatedAt.ToString("yyyy-MM-dd HH:mm:ss"));
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns the highest cupom_pagamento id for the cupom, or null when it has no payment
        /// rows. The result is an int?, the same shape as the CupomPagamentoId that
        /// SalvarTefTransacao accepts.
        /// </summary>
        public int? ObterUltimoCupomPagamentoId(int cupomId)
        {
            using var conn = new SqliteConnection(_connectionString);
            conn.Open();

            var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT id FROM cupom_pagamento WHERE cupom_id = $cupom_id ORDER BY id DESC LIMIT 1";
            cmd.Parameters.AddWithValue("$cupom_id", cupomId);
            var result = cmd.ExecuteScalar();
            // ExecuteScalar gives null when no row matches; DBNull is also checked before
            // converting.
            return result == null || result == DBNull.Value ? (int?)null : Convert.ToInt32(result);
        }

        // Atualizar status de envio do cupom
        public void AtualizarStatusEnvioCupom(int cupomId, string enviado)
        {
            using var conn = new SqliteConnection(_connectionString);
            conn.Open();

            // The enviado value is written exactly as given, with no check against the 'N' that
            // SalvarCupom stores at first. A cupomId that matches no row changes nothing and
            // raises no error.
            var cmd = conn.CreateCommand();
            var dataStr = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            cmd.CommandText = "UPDATE cupom SET enviado = $enviado, updated_at = $updated_at WHERE id = $id";
            cmd.Parameters.AddWithValue("$enviado", enviado);
            cmd.Parameters.AddWithValue("$updated_at", dataStr);
            cmd.Parameters.AddWithValue("$id", cupomId);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Atualiza um cupom não fiscal com os dados da NFC-e emitida
        /// </summary>
        public void AtualizarCupomComNfce(int cupomId, int nfceId)
        {
            using var conn = new SqliteConnection(_connectionString);
            conn.Open();

            // Switching tipo_venda to FISCAL removes the cupom from BuscarVendasSemFiscal, which
            // lists only NAO_FISCAL rows. As with the other updates, an unknown cupomId silently
            // updates nothing.
            var cmd = conn.CreateCommand();
            cmd.CommandText = @"
                UPDATE cupom 
                SET tipo_venda = 'FISCAL', 
                    nfce_id = $nfce_id, 
                    updated_at = $updated_at 
                WHERE id = $cupom_id";

            var dataStr = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            cmd.Parameters.AddWithValue("$cupom_id", cupomId);
            cmd.Parameters.AddWithValue("$nfce_id", nfceId);
            cmd.Parameters.AddWithValue("$updated_at", dataStr);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Busca vendas não fiscais (cupons) para o ECF do caixa atual
        /// </summary>
        public List<VendaSemFiscal> BuscarVendasSemFiscal(int? caixaId = null, string? dataInicio = null)
        {
            var vendas = new List<VendaSemFiscal>();

            using var conn = new SqliteConnection(_connectionString);
            conn.Open();

            var cmd = conn.CreateCommand();

            // Se não houver caixaId (caixa fechado), NÃO filtra por caixa_id
            // Isso permite ver vendas mesmo depois de fechar o caixa
            string whereCaixa = caixaId.HasValue 
                ? @"AND datetime(c.data_venda) >= datetime($data_inicio)
                AND (c.caixa_id = $caixa_id OR c.caixa_id IS NULL)"
                : string.Empty;

            // When caixaId is null, whereCaixa is empty, so the date filter is dropped as well and
            // dataInicio is ignored: every finalized non-fiscal cupom ever saved is returned. With
            // a caixaId, the query returns that caixa's rows plus rows with no caixa, from
            // dataInicio on. COUNT over the LEFT JOIN gives 0 for a cupom that has no items.
            cmd.CommandText = $@"
                SELECT 
                    c.id,
                    c.numero_cupom,
                    c.data_venda,
                    c.subtotal,
                    c.total,
                    c.tipo_venda,
                    c.status,
                    COUNT(ci.id) as quantidade_itens
                FROM cupom c
                LEFT JOIN cupom_itens ci ON c.id = ci.cupom_id
                WHERE c.tipo_venda = 'NAO_FISCAL'
                AND c.status = 'FINALIZADA'
                {whereCaixa}
                GROUP BY c.id, c.numero_cupom, c.data_venda, c.subtotal, c.total, c.tipo_venda, c.status
                ORDER BY c.data_venda DESC";

            if (caixaId.HasValue)
            {
                cmd.Parameters.AddWithValue("$caixa_id", caixaId.Value);
                // Without dataInicio, the start is today's date followed by 00:00:00. A dataInicio
                // supplied by the caller must be in a form SQLite's datetime() understands;
                // otherwise datetime() yields NULL, the comparison is never true and no row is
                // returned.
                cmd.Parameters.AddWithValue("$data_inicio", dataInicio ?? DateTime.Today.ToString("yyyy-MM-dd 00:00:00"));
            }

            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // Every column except numero_cupom is read without a null check, so those columns
                // must hold values. data_venda goes through DateTime.Parse in the current culture,
                // which reads the "yyyy-MM-dd HH:mm:ss" text that SalvarCupom writes.
                vendas.Add(new VendaSemFiscal
                {
                    Id = reader.GetInt32(0),
                    NumeroCupom = reader.IsDBNull(1) ? null : reader.GetString(1),
                    DataVenda = DateTime.Parse(reader.GetString(2)),
                    Subtotal = reader.GetDecimal(3),
                    Total = reader.GetDecimal(4),
                    TipoVenda = reader.GetString(5),
                    Status = reader.GetString(6),
                    QuantidadeItens = reader.GetInt32(7)
                });
            }

            return vendas;
        }
    }
}
