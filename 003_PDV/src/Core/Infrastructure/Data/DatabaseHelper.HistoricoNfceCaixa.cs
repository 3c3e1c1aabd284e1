/*
 * Reads and writes the local SQLite records for issued NFC-e and for cash registers (caixa), with
 * every method opening and disposing its own connection from the shared _connectionString. The
 * NFC-e side filters the emission history and lists the documents still marked CONTINGENCIA. The
 * caixa side saves a register by its id or by the user's open register, renames a local register
 * id inside one transaction and then runs AtualizarCaixaAuditoria, finds a user's open register,
 * and totals the finished sales (FINALIZADA) since a given start time. Dates are stored and
 * compared as text in yyyy-MM-dd HH:mm:ss form.
 */
using Microsoft.Data.Sqlite;
using PDV.Core.Domain.Entities;
using System;
using System.Collections.Generic;
using System.Data;

namespace PDV.Core.Infrastructure.Data
{
    public partial class DatabaseHelper
    {
        /// <summary>
        /// Returns NFC-e history rows, newest first, narrowed by any filters that are given. A null
        /// dataInicio or dataFim leaves that side of the range open, and a null or empty
        /// statusEnvio means any status, so calling with no arguments returns the whole table.
        /// </summary>
        public List<HistoricoNfce> BuscarHistoricoNfce(DateTime? dataInicio = null, DateTime? dataFim = null, string statusEnvio = null)
        {
            var historico = new List<HistoricoNfce>();

            // Each call opens and disposes its own connection, so nothing is held between calls
            // and no transaction spans several of these methods.
            using (var conn = new SqliteConnection(_connectionString))
            {
                conn.Open();
                var cmd = conn.CreateCommand();
                // WHERE 1=1 gives a fixed base, so each optional filter below can be appended as "
                // AND ..." no matter which of the other filters are present.
                string sql = @"
            SELECT id, cupom_id, serie, numero_nfce, chave_acesso, numero_protocolo,
                   valor_total, nome_arquivo_xml, caminho_arquivo_xml, status_envio,
                   codigo_status, mensagem_status, data_emissao, data_autorizacao, ambiente, created_at,
                   tipo_emissao, dh_cont, x_just
            FROM historico_nfce
            WHERE 1=1";
                if (dataInicio.HasValue)
                {
                    // Both sides go through SQLite date(), which drops the time of day, so both
                    // bounds are inclusive for the whole day. With a dataFim of 18:30, an emission
                    // at 23:59 on that same day is still returned.
                    sql += " AND date(data_emissao) >= date($data_inicio)";
                    // Only the yyyy-MM-dd part of the argument is bound, so its time component has
                    // no effect on the result.
                    cmd.Parameters.AddWithValue("$data_inicio", dataInicio.Value.ToString("yyyy-MM-dd"));
                }
                if (dataFim.HasValue)
                {
                    sql += " AND date(data_emissao) <= date($data_fim)";
                    cmd.Parameters.AddWithValue("$data_fim", dataFim.Value.ToString("yyyy-MM-dd"));
                }
                // An empty string is treated like null here and adds no status filter at all.
                if (!string.IsNullOrEmpty(statusEnvio))
                {
                    sql += " AND status_envio = $status_envio";
                    cmd.Parameters.AddWithValue("$status_envio", statusEnvio);
                }

                // The ORDER BY is appended last because it must follow every WHERE clause that was
                // added above.
                sql += " ORDER BY data_emissao DESC";
                cmd.CommandText = sql;

                // Rows are read by column position, so the order of the SELECT list above must
                // match the indexes used in the initializer.
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Columns 0 to 4, 6, 12, 14 and 15 are read as non-null. DateTime.Parse
                        // throws if a stored date string cannot be parsed. Columns 16 to 18 are
                        // read only when the result has them, and a missing emission type defaults
                        // to 1.
                        historico.Add(new HistoricoNfce
                        {
                            Id = reader.GetInt32(0),
                            CupomId = reader.GetInt32(1),
                            Serie = reader.GetInt32(2),
                            NumeroNfce = reader.GetInt32(3),
                            ChaveAcesso = reader.GetString(4),
                            NumeroProtocolo = reader.IsDBNull(5) ? null : reader.GetString(5),
                            ValorTotal = reader.GetDecimal(6),
                            NomeArquivoXml = reader.IsDBNull(7) ? null : reader.GetString(7),
                            CaminhoArquivoXml = reader.IsDBNull(8) ? null : reader.GetString(8),
                            StatusEnvio = reader.IsDBNull(9) ? null : reader.GetString(9),
                            CodigoStatus = reader.IsDBNull(10) ? null : (int?)reader.GetInt32(10),
                            MensagemStatus = reader.IsDBNull(11) ? null : reader.GetString(11),
                            DataEmissao = DateTime.Parse(reader.GetString(12)),
                            DataAutorizacao = reader.IsDBNull(13) ? null : (DateTime?)DateTime.Parse(reader.GetString(13)),
                            Ambiente = reader.GetInt32(14),
                            CreatedAt = DateTime.Parse(reader.GetString(15)),
                            TipoEmissao = reader.FieldCount > 16 && !reader.IsDBNull(16) ? reader.GetInt32(16) : 1,
                            DhCont = reader.FieldCount > 17 && !reader.IsDBNull(17) ? DateTime.Parse(reader.GetString(17)) : (DateTime?)null,
                            XJust = reader.FieldCount > 18 && !reader.IsDBNull(18) ? reader.GetString(18) : null
                        });
                    }
                }
            }

            return historico;
        }

        /// <summary>
        /// Lists every NFC-e whose status_envio is CONTINGENCIA, oldest emission first, so callers
        /// receive the documents in the order they were issued. The method takes no filters and
        /// returns an empty list when nothing is pending.
        /// </summary>
        public List<HistoricoNfce> BuscarNfcePendentesContingencia()
        {
            var historico = new List<HistoricoNfce>();

            using (var conn = new SqliteConnection(_connectionString))
            {
                conn.Open();
                var cmd = conn.CreateCommand();
                cmd.CommandText = @"
            SELECT id, cupom_id, serie, numero_nfce, chave_acesso, numero_protocolo,
                   valor_total, nome_arquivo_xml, caminho_arquivo_xml, status_envio,
                   codigo_status, mensagem_status, data_emissao, data_autorizacao, ambiente, created_at,
                   tipo_emissao, dh_cont, x_just
            FROM historico_nfce
            WHERE status_envio = 'CONTINGENCIA'
            ORDER BY data_emissao ASC";

                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Mapped like BuscarHistoricoNfce, with two differences: status_envio is
                        // read as non-null because the WHERE clause fixes it to CONTINGENCIA, and
                        // a null tipo_emissao defaults to 9 here instead of 1.
                        historico.Add(new HistoricoNfce
                        {
                            Id = reader.GetInt32(0),
                            CupomId = reader.GetInt32(1),
                            Serie = reader.GetInt32(2),
                            NumeroNfce = reader.GetInt32(3),
                            ChaveAcesso = reader.GetString(4),
                            NumeroProtocolo = reader.IsDBNull(5) ? null : reader.GetString(5),
                            ValorTotal = reader.GetDecimal(6),
                            NomeArquivoXml = reader.IsDBNull(7) ? null : reader.GetString(7),
                            CaminhoArquivoXml = reader.IsDBNull(8) ? null : reader.GetString(8),
                            StatusEnvio = reader.GetString(9),
                            CodigoStatus = reader.IsDBNull(10) ? null : (int?)reader.GetInt32(10),
                            MensagemStatus = reader.IsDBNull(11) ? null : reader.GetString(11),
                            DataEmissao = DateTime.Parse(reader.GetString(12)),
                            DataAutorizacao = reader.IsDBNull(13) ? null : (DateTime?)DateTime.Parse(reader.GetString(13)),
                            Ambiente = reader.GetInt32(14),
                            CreatedAt = DateTime.Parse(reader.GetString(15)),
                            TipoEmissao = reader.FieldCount > 16 && !reader.IsDBNull(16) ? reader.GetInt32(16) : 9,
                            DhCont = reader.FieldCount > 17 && !reader.IsDBNull(17) ? DateTime.Parse(reader.GetString(17)) : (DateTime?)null,
                            XJust = reader.FieldCount > 18 && !reader.IsDBNull(18) ? reader.GetString(18) : null
                        });
                    }
                }
            }

            return historico;
        }

        /// <summary>
        /// Inserts or updates one caixa row, choosing the target in three steps: an existing row
        /// with caixa.Id, otherwise this user's open register (status 1), otherwise a new row. For
        /// example, with Id 0 and user 5 already holding an open register, that open register is
        /// updated, and its usuario_id is left unchanged.
        /// </summary>
        public void SalvarCaixa(Caixa caixa)
        {
            using (var conn = new SqliteConnection(_connectionString))
            {
                conn.Open();
                var cmd = conn.CreateCommand();

                // Se o ID do caixa foi fornecido (API do Pai), usamos ele diretamente.
                var existe = false;
                var existePorId = false;
                // An Id of 0 or less skips the lookup by id, so the record can only match through
                // the open-register check or be inserted with an id chosen by SQLite.
                if (caixa.Id > 0)
                {
                    cmd.CommandText = "SELECT COUNT(*) FROM caixa WHERE id = $id";
                    cmd.Parameters.AddWithValue("$id", caixa.Id);
                    existe = Convert.ToInt32(cmd.ExecuteScalar()) > 0;
                    existePorId = existe;
                }

                // This check runs when no id was given or when the given id is not stored yet. A
                // caller that sends a new id for a user who already has an open register therefore
                // updates that open register instead of inserting a new one.
                if (!existe)
                {
                    // Verifica se já existe caixa aberto para este usuário (para novos registros sem ID fixo)
                    cmd.CommandText = "SELECT COUNT(*) FROM caixa WHERE usuario_id = $usuario_id AND status = 1";
                    // Clear is needed because the command still holds the $id parameter from the
                    // lookup by id.
                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("$usuario_id", caixa.UsuarioId);
                    existe = Convert.ToInt32(cmd.ExecuteScalar()) > 0;
                }

                // Computed once so that created_at and updated_at get the same local timestamp
                // whenever the caller leaves them null.
                var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                if (existe)
                {
                    // UPDATE
                    if (existePorId)
                    {
                        // This branch matches the row by id, so every column can be overwritten,
                        // including usuario_id, which moves the register to the user given in
                        // caixa.
                        cmd.CommandText = @"
                        UPDATE caixa SET
                            empresa_id = $empresa_id,
                            usuario_id = $usuario_id,
                            valor_abertura = $valor_abertura,
                            conta_empresa_id = $conta_empresa_id,
                            observacao = $observacao,
                            status = $status,
                            data_fechamento = $data_fechamento,
                            valor_fechamento = $valor_fechamento,
                            valor_dinheiro = $valor_dinheiro,
                            valor_cheque = $valor_cheque,
                            valor_outros = $valor_outros,
                            local_id = $local_id,
                            updated_at = $updated_at
                        WHERE id = $id";
                    }
                    else
                    {
                        // This branch matches on usuario_id and status = 1, so it updates every
                        // open register of that user. Because status is also overwritten, a Status
                        // other than 1 in caixa closes the register and it stops matching this
                        // filter.
                        cmd.CommandText = @"
                        UPDATE caixa SET
                            empresa_id = $empresa_id,
                            valor_abertura = $valor_abertura,
                            conta_empresa_id = $conta_empresa_id,
                            observacao = $observacao,
                            status = $status,
                            data_fechamento = $data_fechamento,
                            valor_fechamento = $valor_fechamento,
                            valor_dinheiro = $valor_dinheiro,
                            valor_cheque = $valor_cheque,
                            valor_outros = $valor_outros,
                            local_id = $local_id,
                            updated_at = $updated_at
                        WHERE usuario_id = $usuario_id AND status = 1";
                    }
                }
                else
                {
                    // INSERT
                    if (caixa.Id > 0)
                    {
                        // The explicit id lets the local row carry the same id as the one supplied
                        // by the caller, instead of an id assigned by SQLite.
                        cmd.CommandText = @"
                        INSERT INTO caixa (
                            id, empresa_id, usuario_id, valor_abertura, conta_empresa_id, observacao,
                            status, data_fechamento, valor_fechamento, valor_dinheiro,
                            valor_cheque, valor_outros, local_id, created_at, updated_at
                        ) VALUES (
                            $id, $empresa_id, $usuario_id, $valor_abertura, $conta_empresa_id, $observacao,
                            $status, $data_fechamento, $valor_fechamento, $valor_dinheiro,
                            $valor_cheque, $valor_outros, $local_id, $created_at, $updated_at
                        )";
                    }
                    else
                    {
                        // With no id given, SQLite assigns the rowid. The new id is not read back,
                        // so caixa.Id stays as it was after this call.
                        cmd.CommandText = @"
                        INSERT INTO caixa (
                            empresa_id, usuario_id, valor_abertura, conta_empresa_id, observacao,
                            status, data_fechamento, valor_fechamento, valor_dinheiro, 
                            valor_cheque, valor_outros, local_id, created_at, updated_at
                        ) VALUES (
                            $empresa_id, $usuario_id, $valor_abertura, $conta_empresa_id, $observacao,
                            $status, $data_fechamento, $valor_fechamento, $valor_dinheiro,
                            $valor_cheque, $valor_outros, $local_id, $created_at, $updated_at
                        )";
                    }
                }

                // The lookup parameters are removed so that the statement chosen above is bound
                // from a clean parameter list.
                cmd.Parameters.Clear();

                if (caixa.Id > 0)
                {
                    if (existe) cmd.Parameters.AddWithValue("$id", caixa.Id);
                    else cmd.Parameters.AddWithValue("$id", caixa.Id);
                }

                cmd.Parameters.AddWithValue("$empresa_id", caixa.EmpresaId);
                cmd.Parameters.AddWithValue("$usuario_id", caixa.UsuarioId);
                // The money fields are stored as strings. A null opening or closing amount is
                // written as "0.00", while the other amounts are written as NULL.
                cmd.Parameters.AddWithValue("$valor_abertura", caixa.ValorAbertura ?? "0.00");
                cmd.Parameters.AddWithValue("$conta_empresa_id", caixa.ContaEmpresaId ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("$observacao", caixa.Observacao ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("$status", caixa.Status);
                cmd.Parameters.AddWithValue("$data_fechamento", caixa.DataFechamento ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("$valor_fechamento", caixa.ValorFechamento ?? "0.00");
                cmd.Parameters.AddWithValue("$valor_dinheiro", caixa.ValorDinheiro ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("$valor_cheque", caixa.ValorCheque ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("$valor_outros", caixa.ValorOutros ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("$local_id", caixa.LocalId ?? (object)DBNull.Value);

                // created_at is bound only for inserts, and neither update statement names it, so
                // an update keeps the register's original creation time.
                if (!existe)
                {
                    cmd.Parameters.AddWithValue("$created_at", caixa.CreatedAt ?? now);
                }
                // updated_at falls back to the current local time when the caller leaves it null,
                // on both insert and update.
                cmd.Parameters.AddWithValue("$updated_at", caixa.UpdatedAt ?? now);

                // The number of affected rows is not checked, so an update that matches no row
                // returns without any error.
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Rebatiza o ID local do caixa (quando o Web gera ID maior que o MAX local) e propaga para as tabelas de vínculo.
        /// </summary>
        public void AtualizarIdCaixaLocal(int idLocalAntigo, int idNovo, Caixa caixaApi)
        {
            // The new row, the repointed references and the removal of the old row either all
            // commit together or all roll back together.
            using (var conn = new SqliteConnection(_connectionString))
            {
                conn.Open();
                using (var trans = conn.BeginTransaction())
                {
                    try
                    {
                        var cmdInsert = conn.CreateCommand();
                        // INSERT OR REPLACE writes the register under idNovo even when a row with
                        // that id already exists, replacing it entirely with the API values.
                        cmdInsert.CommandText = @"
                        INSERT OR REPLACE INTO caixa (
                            id, empresa_id, usuario_id, valor_abertura, conta_empresa_id, observacao,
                            status, data_fechamento, valor_fechamento, valor_dinheiro,
                            valor_cheque, valor_outros, local_id, created_at, updated_at
                        ) VALUES (
                            $id, $empresa_id, $usuario_id, $valor_abertura, $conta_empresa_id, $observacao,
                            $status, $data_fechamento, $valor_fechamento, $valor_dinheiro,
                            $valor_cheque, $valor_outros, $local_id, $created_at, $updated_at
                        )";

                        // All column values come from caixaApi, not from the old local row, so
                        // local edits to the old row do not carry over.
                        cmdInsert.Parameters.AddWithValue("$id", idNovo);
                        cmdInsert.Parameters.AddWithValue("$empresa_id", caixaApi.EmpresaId);
                        cmdInsert.Parameters.AddWithValue("$usuario_id", caixaApi.UsuarioId);
                        cmdInsert.Parameters.AddWithValue("$valor_abertura", caixaApi.ValorAbertura ?? "0.00");
                        cmdInsert.Parameters.AddWithValue("$conta_empresa_id", caixaApi.ContaEmpresaId ?? (object)DBNull.Value);
                        cmdInsert.Parameters.AddWithValue("$observacao", caixaApi.Observacao ?? (object)DBNull.Value);
                        cmdInsert.Parameters.AddWithValue("$status", caixaApi.Status);
                        cmdInsert.Parameters.AddWithValue("$data_fechamento", caixaApi.DataFechamento ?? (object)DBNull.Value);
                        cmdInsert.Parameters.AddWithValue("$valor_fechamento", caixaApi.ValorFechamento ?? "0.00");
                        cmdInsert.Parameters.AddWithValue("$valor_dinheiro", caixaApi.ValorDinheiro ?? (object)DBNull.Value);
                        cmdInsert.Parameters.AddWithValue("$valor_cheque", caixaApi.ValorCheque ?? (object)DBNull.Value);
                        cmdInsert.Parameters.AddWithValue("$valor_outros", caixaApi.ValorOutros ?? (object)DBNull.Value);
                        cmdInsert.Parameters.AddWithValue("$local_id", caixaApi.LocalId ?? (object)DBNull.Value);
                        cmdInsert.Parameters.AddWithValue("$created_at", caixaApi.CreatedAt ?? DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                        cmdInsert.Parameters.AddWithValue("$updated_at", caixaApi.UpdatedAt ?? DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

                        cmdInsert.ExecuteNonQuery();

                        // Sales (cupom) that pointed at the old local id are moved to the new id
                        // before the old row is deleted.
                        var cmdCupom = conn.CreateCommand();
                        cmdCupom.CommandText = "UPDATE cupom SET caixa_id = $id_novo WHERE caixa_id = $id_antigo";
                        cmdCupom.Parameters.AddWithValue("$id_novo", idNovo);
                        cmdCupom.Parameters.AddWithValue("$id_antigo", idLocalAntigo);
                        cmdCupom.ExecuteNonQuery();

                        // nao_fiscal rows whose codvendedor equals the old id are moved to the new
                        // id as well, in the same transaction.
                        var cmdNaoFiscal = conn.CreateCommand();
                        cmdNaoFiscal.CommandText = "UPDATE nao_fiscal SET codvendedor = $id_novo WHERE codvendedor = $id_antigo";
                        cmdNaoFiscal.Parameters.AddWithValue("$id_novo", idNovo);
                        cmdNaoFiscal.Parameters.AddWithValue("$id_antigo", idLocalAntigo);
                        cmdNaoFiscal.ExecuteNonQuery();

                        // When both ids are equal, the INSERT OR REPLACE above already rewrote
                        // that same row in place, and deleting by the old id would remove the
                        // register that was just saved.
                        if (idLocalAntigo != idNovo)
                        {
                            var cmdDel = conn.CreateCommand();
                            cmdDel.CommandText = "DELETE FROM caixa WHERE id = $id_antigo";
                            cmdDel.Parameters.AddWithValue("$id_antigo", idLocalAntigo);
                            cmdDel.ExecuteNonQuery();
                        }

                        trans.Commit();
                    }
                    catch
                    {
                        // Any failure undoes every step above and rethrows the exception, so the
                        // audit update below is skipped in that case.
                        trans.Rollback();
                        throw;
                    }
                }
            }

            // IMPORTANTE: Atualiza as tabelas de auditoria (depois de fechar a conexão atual do UPDATE da PDV)
            AtualizarCaixaAuditoria(idLocalAntigo, idNovo);
        }

        /// <summary>
        /// Returns the most recently created open register (status 1) for the user, or null when
        /// there is none. LIMIT 1 picks a single row even when several are open at once.
        /// </summary>
        public Caixa? BuscarCaixaAberto(int usuarioId)
        {
            using (var conn = new SqliteConnection(_connectionString))
            {
                conn.Open();
                var cmd = conn.CreateCommand();
                cmd.CommandText = @"
                SELECT id, empresa_id, usuario_id, valor_abertura, conta_empresa_id, observacao,
                       status, data_fechamento, valor_fechamento, valor_dinheiro, 
                       valor_cheque, valor_outros, local_id, created_at, updated_at
                FROM caixa
                WHERE usuario_id = $usuario_id AND status = 1
                ORDER BY created_at DESC
                LIMIT 1";
                cmd.Parameters.AddWithValue("$usuario_id", usuarioId);

                using (var reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        // Columns 3, 8, 13 and 14 are read with GetString without a null check, so
                        // a NULL stored in valor_abertura, valor_fechamento, created_at or
                        // updated_at makes this read throw.
                        return new Caixa
                        {
                            Id = reader.GetInt32(0),
                            EmpresaId = reader.GetInt32(1),
                            UsuarioId = reader.GetInt32(2),
                            ValorAbertura = reader.GetString(3),
                            ContaEmpresaId = reader.IsDBNull(4) ? null : (int?)reader.GetInt32(4),
                            Observacao = reader.IsDBNull(5) ? null : reader.GetString(5),
                            Status = reader.GetInt32(6),
                            DataFechamento = reader.IsDBNull(7) ? null : reader.GetString(7),
                            ValorFechamento = reader.GetString(8),
                            ValorDinheiro = reader.IsDBNull(9) ? null : reader.GetString(9),
                            ValorCheque = reader.IsDBNull(10) ? null : reader.GetString(10),
                            ValorOutros = reader.IsDBNull(11) ? null : reader.GetString(11),
                            LocalId = reader.IsDBNull(12) ? null : (int?)reader.GetInt32(12),
                            CreatedAt = reader.GetString(13),
                            UpdatedAt = reader.GetString(14)
                        };
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Runs the full BuscarCaixaAberto query and reports only whether it found a row.
        /// </summary>
        public bool VerificarCaixaAberto(int usuarioId)
        {
            return BuscarCaixaAberto(usuarioId) != null;
        }

        /// <summary>
        /// Totals the finished sales (FINALIZADA) made from dataInicio onward and returns them
        /// under the keys venda_bruta, desconto, acrescimo, venda_liquida and troco. Every key
        /// starts at zero, so callers can index the result without checking whether a key exists.
        /// </summary>
        public Dictionary<string, decimal> BuscarResumoVendas(int caixaId, string dataInicio)
        {
            var resumo = new Dictionary<string, decimal>
            {
                { "venda_bruta", 0m },
                { "desconto", 0m },
                { "acrescimo", 0m },
                { "venda_liquida", 0m },
                { "troco", 0m }
            };

            // A caixaId of 0 or less returns the zeroed totals without opening a connection.
            if (caixaId <= 0) return resumo;

            using (var conn = new SqliteConnection(_connectionString))
            {
                conn.Open();
                var cmd = conn.CreateCommand();
                // Esta query busca tanto vendas vinculadas por caixa_id quanto vendas sem caixa_id a partir do horário de abertura do caixa
                cmd.CommandText = @"
                SELECT 
                    CAST(COALESCE(SUM(cupom.subtotal), 0) AS DECIMAL(15,2)) AS venda_bruta,
                    CAST(COALESCE(SUM(CASE WHEN cupom.subtotal > cupom.total THEN cupom.subtotal - cupom.total ELSE 0 END), 0) AS DECIMAL(15,2)) AS desconto,
                    CAST(COALESCE(SUM(CASE WHEN cupom.total > cupom.subtotal THEN cupom.total - cupom.subtotal ELSE 0 END), 0) AS DECIMAL(15,2)) AS acrescimo,
                    CAST(COALESCE(SUM(cupom.total), 0) AS DECIMAL(15,2)) AS venda_liquida,
                    CAST(COALESCE(SUM((
                        SELECT COALESCE(SUM(cp.troco), 0)
                        FROM cupom_pagamento cp
                        WHERE cp.cupom_id = cupom.id
                    )), 0) AS DECIMAL(15,2)) AS troco
                FROM cupom
                WHERE cupom.status = 'FINALIZADA'
                AND datetime(cupom.data_venda) >= datetime($data_inicio)
                AND (
                    cupom.caixa_id = $caixa_id
                    OR cupom.caixa_id IS NULL
                )";

                // dataInicio is compared through SQLite datetime(). A string that datetime()
                // cannot parse turns into NULL, so no sale matches and every total comes back as
                // 0.
                cmd.Parameters.AddWithValue("$data_inicio", dataInicio);
                cmd.Parameters.AddWithValue("$caixa_id", caixaId);

                // The COALESCE calls turn empty sums into 0, so the GetDecimal reads below do not
                // run into NULL when no sale matches.
                using (var reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        resumo["venda_bruta"] = reader.GetDecimal(0);
                        resumo["desconto"] = reader.GetDecimal(1);
                        resumo["acrescimo"] = reader.GetDecimal(2);
                        resumo["venda_liquida"] = reader.GetDecimal(3);
                        resumo["troco"] = reader.GetDecimal(4);
                    }
                }
            }

            return resumo;
        }
    }
}
