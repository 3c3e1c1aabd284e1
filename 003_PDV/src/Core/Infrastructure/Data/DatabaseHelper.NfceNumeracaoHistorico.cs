/*
 * Persists NFC-e numbering and emission history in SQLite, and each method opens and disposes its
 * own connection. A single controle_nfce row with id 1 holds the series and the last number used
 * for each environment, while historico_nfce gets a new row for each emission saved. The next
 * number comes from whichever of the two sources is further ahead, so a stale pointer cannot
 * reissue a number that is already in the history. History rows are inserted, later updated with
 * the authorization result or a moved XML path, and read back to fill a sale's fiscal fields,
 * including the XML text found by searching a list of candidate folders. Timestamps are stored as
 * "yyyy-MM-dd HH:mm:ss" text, which the readers parse back and which sorts chronologically as
 * text.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using Microsoft.Data.Sqlite;
using PDV.Core.Domain.Entities;
using PDV.Core.Shared.Constants;

namespace PDV.Core.Infrastructure.Data
{
    /// <summary>
    /// Classe auxiliar para operações de banco de dados SQLite
    /// </summary>
    public partial class DatabaseHelper
    {
        // ====================================================================
        // MÉTODOS DE CONTROLE NFCE
        // ====================================================================

        public void SincronizarControleNfceDoEmitente(PDV.Core.Domain.Entities.Emitente emitente)
        {
            // A null emitter, or one with no series and no last numbers, leaves the table
            // untouched and does not even create the row.
            if (emitente == null) return;
            if (!emitente.NumeroSerieNfce.HasValue && !emitente.NumeroUltimaNfceProducao.HasValue && !emitente.NumeroUltimaNfceHomologacao.HasValue) return;

            using var conn = new SqliteConnection(_connectionString);
            conn.Open();

            // Garante registro existe
            using var insertCmd = conn.CreateCommand();
            // INSERT OR IGNORE creates the single row with series 1 and both counters at 0 only
            // when id 1 is absent. An existing row keeps its values, so the UPDATE below always
            // has a row to hit.
            insertCmd.CommandText = "INSERT OR IGNORE INTO controle_nfce (id, numero_serie, numero_ultima_producao, numero_ultima_homologacao) VALUES (1, 1, 0, 0);";
            insertCmd.ExecuteNonQuery();

            // The SET list holds only the fields the emitter actually carries, so a null value
            // keeps what is stored instead of overwriting it. For example, an emitter with only
            // NumeroUltimaNfceProducao = 120 yields "numero_ultima_producao = $prod, updated_at =
            // $ua".
            var updates = new List<string>();
            using var cmd = conn.CreateCommand();

            if (emitente.NumeroSerieNfce.HasValue) {
                updates.Add("numero_serie = $serie");
                cmd.Parameters.AddWithValue("$serie", emitente.NumeroSerieNfce.Value);
            }
            if (emitente.NumeroUltimaNfceProducao.HasValue) {
                updates.Add("numero_ultima_producao = $prod");
                cmd.Parameters.AddWithValue("$prod", emitente.NumeroUltimaNfceProducao.Value);
            }
            if (emitente.NumeroUltimaNfceHomologacao.HasValue) {
                updates.Add("numero_ultima_homologacao = $hom");
                cmd.Parameters.AddWithValue("$hom", emitente.NumeroUltimaNfceHomologacao.Value);
            }

            // updated_at is always appended. The early return above already ensures that at least
            // one numbering field is present alongside it.
            updates.Add("updated_at = $ua");
            cmd.Parameters.AddWithValue("$ua", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

            // Only fixed column fragments are concatenated into the SQL, and every value travels
            // as a parameter.
            cmd.CommandText = "UPDATE controle_nfce SET " + string.Join(", ", updates) + " WHERE id = 1";
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Incrementa o número da última NFCe emitida
        /// </summary>
        public void IncrementarNumeroNfce(bool isProducao)
        {
            // The increment is done inside SQL, so the current value is read and written in one
            // statement instead of being loaded into C# first. If row id 1 does not exist, the
            // UPDATE matches nothing and no error is raised.
            using var connection = new SqliteConnection(_connectionString);
            connection.Open();

            var command = connection.CreateCommand();

            // Usar DateTime.Now explícito em vez de datetime('now') do SQLite
            var dataAtual = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            // isProducao picks which of the two independent counters moves, and the other one
            // stays unchanged. For example, production 41 becomes 42 while homologation keeps its
            // value.
            if (isProducao)
            {
                command.CommandText = @"
                UPDATE controle_nfce 
                SET numero_ultima_producao = numero_ultima_producao + 1, 
                    updated_at = $updated_at
                WHERE id = 1";
            }
            else
            {
                command.CommandText = @"
                UPDATE controle_nfce 
                SET numero_ultima_homologacao = numero_ultima_homologacao + 1, 
                    updated_at = $updated_at
                WHERE id = 1";
            }

            command.Parameters.AddWithValue("$updated_at", dataAtual);
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Obtém o MAIOR número de NFCe já usado no histórico por ambiente e série.
        /// Usado como "safety net" para impedir rejeição 539 (duplicidade) mesmo se 
        /// o controle_nfce estiver desatualizado em relação ao histórico (ex: PDV usado em máquinas diferentes).
        /// </summary>
        public int ObterMaxNumeroNfceHistorico(bool isProducao, int serie)
        {
            using var connection = new SqliteConnection(_connectionString);
            connection.Open();

            var command = connection.CreateCommand();
            // IFNULL turns the NULL that MAX returns over zero matching rows into 0. An empty
            // history for this environment and series therefore yields 0 instead of a DBNull that
            // Convert.ToInt32 cannot convert.
            command.CommandText = @"
                    SELECT IFNULL(MAX(numero_nfce), 0)
                    FROM historico_nfce
                    WHERE ambiente = $ambiente AND serie = $serie";
            // Environment is mapped as 1 for production and 2 for homologation. This lookup only
            // matches history rows whose ambiente was written with that same mapping.
            command.Parameters.AddWithValue("$ambiente", isProducao ? 1 : 2);
            command.Parameters.AddWithValue("$serie", serie);

            var result = command.ExecuteScalar();
            return Convert.ToInt32(result);
        }

        /// <summary>
        /// Obtém o próximo número de NFCe válido aplicando a "safety net".
        /// Retorna o MAIOR entre (controle_nfce + 1) e (max_historico + 1).
        /// </summary>
        public int ObterProximoNumeroNfceValido(bool isProducao, int serie)
        {
            // The control pointer is read without a series filter, since controle_nfce has a
            // single row. The history maximum, by contrast, is filtered by the given series.
            var controle = this.GetControleNfce();
            int ultimoControle = isProducao ? controle.NumeroUltimaProducao : controle.NumeroUltimaHomologacao;
            int maxHistorico = this.ObterMaxNumeroNfceHistorico(isProducao, serie);

            // Both values get +1, so the result lies past whichever source is further ahead. For
            // example, control 41 and history 45 give max(42, 46) = 46, and an empty history (0)
            // with control 41 gives 42. Nothing is written here, so calling this twice without
            // recording an emission returns the same number.
            return Math.Max(ultimoControle + 1, maxHistorico + 1);
        }

        /// <summary>
        /// Garante que o registro em controle_nfce esteja sincronizado com o maior número já existente
        /// no histórico_nfce.
        /// Retorna true se houve sincronização/correção, false caso contrário.
        /// </summary>
        public bool SincronizarControleNfceComHistorico(bool isProducao, int serie)
        {
            // These reads use connections that are separate from the write below, and no
            // transaction spans the read and the write.
            int maxHistorico = ObterMaxNumeroNfceHistorico(isProducao, serie);
            var controle = GetControleNfce();
            int ultimoControle = isProducao ? controle.NumeroUltimaProducao : controle.NumeroUltimaHomologacao;

            // The pointer only moves forward. History 45 with control 41 writes 45 and returns
            // true, while control 50 with history 45 returns false and keeps 50.
            if (maxHistorico <= ultimoControle)
            {
                return false;
            }

            // Houve desatualização no controle_nfce -> corrigir ponteiro
            using var connection = new SqliteConnection(_connectionString);
            connection.Open();
            var command = connection.CreateCommand();
            var dataAtual = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            if (isProducao)
            {
                command.CommandText = @"
                        UPDATE controle_nfce
                        SET numero_ultima_producao = $numero,
                            updated_at = $updated_at
                        WHERE id = 1";
            }
            else
            {
                command.CommandText = @"
                        UPDATE controle_nfce
                        SET numero_ultima_homologacao = $numero,
                            updated_at = $updated_at
                        WHERE id = 1";
            }

            // The stored value is the history maximum itself, not max + 1, so controle_nfce keeps
            // its meaning of "last number used".
            command.Parameters.AddWithValue("$numero", maxHistorico);
            command.Parameters.AddWithValue("$updated_at", dataAtual);
            command.ExecuteNonQuery();

            return true;
        }

        // ====================================================================
        // MÉTODOS DE HISTÓRICO NFCE
        // ====================================================================

        /// <summary>
        /// Obtém o maior número de cupom já registrado (0 se não houver).
        /// </summary>
        public int GetUltimoNumeroCupom()
        {
            using var connection = new SqliteConnection(_connectionString);
            connection.Open();

            var command = connection.CreateCommand();
            // numero_cupom is cast to INTEGER so the maximum is numeric; compared as text, "9"
            // would outrank "10". In SQLite, a value with no leading digits casts to 0, and an
            // empty table yields 0 through IFNULL.
            command.CommandText = "SELECT IFNULL(MAX(CAST(numero_cupom AS INTEGER)), 0) FROM cupom";

            var result = command.ExecuteScalar();
            int ultimoNumero = Convert.ToInt32(result);

            return ultimoNumero;
        }

        /// <summary>
        /// Salva o histórico de NFCe emitida
        /// </summary>
        public int SalvarHistoricoNfce(HistoricoNfce historico)
        {
            using var connection = new SqliteConnection(_connectionString);
            connection.Open();

            var command = connection.CreateCommand();
            var agora = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            // The INSERT and SELECT last_insert_rowid() run as one command on the same connection.
            // The scalar read at the end is therefore the id of the row just inserted.
            command.CommandText = @"
            INSERT INTO historico_nfce (
                cupom_id, serie, numero_nfce, chave_acesso, numero_protocolo, 
                valor_total, nome_arquivo_xml, caminho_arquivo_xml, status_envio, 
                codigo_status, mensagem_status, data_emissao, data_autorizacao, ambiente, created_at,
                tipo_emissao, dh_cont, x_just
            ) VALUES (
                $cupom_id, $serie, $numero_nfce, $chave_acesso, $numero_protocolo, 
                $valor_total, $nome_arquivo_xml, $caminho_arquivo_xml, $status_envio, 
                $codigo_status, $mensagem_status, $data_emissao, $data_autorizacao, $ambiente, $created_at,
                $tipo_emissao, $dh_cont, $x_just
            );
            SELECT last_insert_rowid();";

            command.Parameters.AddWithValue("$cupom_id", historico.CupomId);
            command.Parameters.AddWithValue("$serie", historico.Serie);
            command.Parameters.AddWithValue("$numero_nfce", historico.NumeroNfce);
            // Nullable fields are mapped to DBNull.Value so that the column receives SQL NULL.
            command.Parameters.AddWithValue("$chave_acesso", (object?)historico.ChaveAcesso ?? DBNull.Value);
            command.Parameters.AddWithValue("$numero_protocolo", (object?)historico.NumeroProtocolo ?? DBNull.Value);
            command.Parameters.AddWithValue("$valor_total", historico.ValorTotal);
            command.Parameters.AddWithValue("$nome_arquivo_xml", (object?)historico.NomeArquivoXml ?? DBNull.Value);
            command.Parameters.AddWithValue("$caminho_arquivo_xml", (object?)historico.CaminhoArquivoXml ?? DBNull.Value);
            command.Parameters.AddWithValue("$status_envio", (object?)historico.StatusEnvio ?? DBNull.Value);
            command.Parameters.AddWithValue("$codigo_status", (object?)historico.CodigoStatus ?? DBNull.Value);
            command.Parameters.AddWithValue("$mensagem_status", (object?)historico.MensagemStatus ?? DBNull.Value);
            // DataEmissao is required and always formatted, while the two nullable dates are
            // formatted only when they are set. DateTime.Parse in the readers parses this same
            // text format back.
            command.Parameters.AddWithValue("$data_emissao", historico.DataEmissao.ToString("yyyy-MM-dd HH:mm:ss"));
            command.Parameters.AddWithValue("$data_autorizacao", (object?)historico.DataAutorizacao?.ToString("yyyy-MM-dd HH:mm:ss") ?? DBNull.Value);
            command.Parameters.AddWithValue("$ambiente", historico.Ambiente);
            // created_at is the local time of insertion, not the emission date, and
            // BuscarHistoricoPorCupom orders by it.
            command.Parameters.AddWithValue("$created_at", agora);
            command.Parameters.AddWithValue("$tipo_emissao", historico.TipoEmissao);
            command.Parameters.AddWithValue("$dh_cont", (object?)historico.DhCont?.ToString("yyyy-MM-dd HH:mm:ss") ?? DBNull.Value);
            command.Parameters.AddWithValue("$x_just", (object?)historico.XJust ?? DBNull.Value);

            // This id is the key that AtualizarHistoricoNfceAutorizacao and
            // AtualizarHistoricoNfceCaminhoXml expect as historicoId.
            return Convert.ToInt32(command.ExecuteScalar());
        }

        /// <summary>
        /// Atualiza o histórico de NFCe com dados de autorização
        /// </summary>
        public void AtualizarHistoricoNfceAutorizacao(int historicoId, string? numeroProtocolo, int? codigoStatus, string? mensagemStatus, DateTime dataAutorizacao, bool manterContingenciaSeRejeitado = false)
        {
            using var connection = new SqliteConnection(_connectionString);
            connection.Open();

            var command = connection.CreateCommand();
            // Status codes 100 and 150 mark the row AUTORIZADO. Any other code, including null,
            // gives CONTINGENCIA when manterContingenciaSeRejeitado is true and REJEITADO
            // otherwise; for example, code 204 with the flag false gives REJEITADO.
            string novoStatusEnvio = (codigoStatus == 100 || codigoStatus == 150) ? "AUTORIZADO" : (manterContingenciaSeRejeitado ? "CONTINGENCIA" : "REJEITADO");

            command.CommandText = @"
            UPDATE historico_nfce 
            SET numero_protocolo = $numero_protocolo,
                codigo_status = $codigo_status,
                mensagem_status = $mensagem_status,
                data_autorizacao = $data_autorizacao,
                status_envio = $status_envio
            WHERE id = $id";

            command.Parameters.AddWithValue("$numero_protocolo", (object?)numeroProtocolo ?? DBNull.Value);
            command.Parameters.AddWithValue("$codigo_status", (object?)codigoStatus ?? DBNull.Value);
            command.Parameters.AddWithValue("$mensagem_status", (object?)mensagemStatus ?? DBNull.Value);
            // dataAutorizacao is written whatever the outcome, so a rejected or contingency row
            // also receives this timestamp.
            command.Parameters.AddWithValue("$data_autorizacao", dataAutorizacao.ToString("yyyy-MM-dd HH:mm:ss"));
            command.Parameters.AddWithValue("$status_envio", (object?)novoStatusEnvio ?? DBNull.Value);
            // A historicoId with no matching row makes the UPDATE change nothing, and no error is
            // raised.
            command.Parameters.AddWithValue("$id", historicoId);

            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Atualiza o caminho do arquivo XML de um registro NFCe no histórico
        /// </summary>
        public void AtualizarHistoricoNfceCaminhoXml(int historicoId, string novoCaminhoArquivoXml, string novoNomeArquivoXml)
        {
            using var connection = new SqliteConnection(_connectionString);
            connection.Open();

            var command = connection.CreateCommand();
            // Path and file name are replaced together. ResolverCaminhoArquivoXmlNfce falls back
            // to the name when the stored path no longer exists.
            command.CommandText = @"UPDATE historico_nfce SET caminho_arquivo_xml = $caminho, nome_arquivo_xml = $nome WHERE id = $id";
            command.Parameters.AddWithValue("$caminho", (object?)novoCaminhoArquivoXml ?? DBNull.Value);
            command.Parameters.AddWithValue("$nome", (object?)novoNomeArquivoXml ?? DBNull.Value);
            command.Parameters.AddWithValue("$id", historicoId);
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Busca histórico de NFCe por ID do cupom
        /// </summary>
        public HistoricoNfce? BuscarHistoricoPorCupom(int cupomId)
        {
            using var connection = new SqliteConnection(_connectionString);
            connection.Open();

            var command = connection.CreateCommand();
            // Each SalvarHistoricoNfce call inserts a new row, so several rows can share a
            // cupom_id, and this query returns the newest by created_at. The fixed text format
            // makes string ordering chronological. Rows created within the same second tie, and
            // their relative order is undefined.
            command.CommandText = @"
            SELECT id, cupom_id, serie, numero_nfce, chave_acesso, numero_protocolo,
                   valor_total, nome_arquivo_xml, caminho_arquivo_xml, status_envio,
                   codigo_status, mensagem_status, data_emissao, data_autorizacao, ambiente, created_at,
                   tipo_emissao, dh_cont, x_just
            FROM historico_nfce
            WHERE cupom_id = $cupom_id
            ORDER BY created_at DESC
            LIMIT 1";

            command.Parameters.AddWithValue("$cupom_id", cupomId);

            using var reader = command.ExecuteReader();
            if (reader.Read())
            {
                // Reader indexes follow the SELECT list order, so adding or moving a column means
                // updating both. A NULL tipo_emissao becomes 1, while a NULL dh_cont or x_just
                // stays null.
                return new HistoricoNfce
                {
                    Id = reader.GetInt32(0),
                    CupomId = reader.GetInt32(1),
                    Serie = reader.GetInt32(2),
                    NumeroNfce = reader.GetInt32(3),
                    ChaveAcesso = reader.IsDBNull(4) ? null : reader.GetString(4),
                    NumeroProtocolo = reader.IsDBNull(5) ? null : reader.GetString(5),
                    ValorTotal = reader.GetDecimal(6),
                    NomeArquivoXml = reader.IsDBNull(7) ? null : reader.GetString(7),
                    CaminhoArquivoXml = reader.IsDBNull(8) ? null : reader.GetString(8),
                    StatusEnvio = reader.IsDBNull(9) ? null : reader.GetString(9),
                    CodigoStatus = reader.IsDBNull(10) ? null : reader.GetInt32(10),
                    MensagemStatus = reader.IsDBNull(11) ? null : reader.GetString(11),
                    DataEmissao = DateTime.Parse(reader.GetString(12)),
                    DataAutorizacao = reader.IsDBNull(13) ? null : DateTime.Parse(reader.GetString(13)),
                    Ambiente = reader.GetInt32(14),
                    CreatedAt = DateTime.Parse(reader.GetString(15)),
                    TipoEmissao = reader.FieldCount > 16 && !reader.IsDBNull(16) ? reader.GetInt32(16) : 1,
                    DhCont = reader.FieldCount > 17 && !reader.IsDBNull(17) ? DateTime.Parse(reader.GetString(17)) : null,
                    XJust = reader.FieldCount > 18 && !reader.IsDBNull(18) ? reader.GetString(18) : null
                };
            }

            // Null means the coupon has no history row.
            return null;
        }

        /// <summary>
        /// Preenche dados fiscais NFC-e (chave, XML, número) em uma venda a partir do histórico.
        /// </summary>
        public void EnriquecerVendaComDadosFiscaisNfce(Venda venda, int cupomId)
        {
            // A null sale or a non-positive coupon id leaves the sale untouched.
            if (venda == null || cupomId <= 0) return;

            var historico = BuscarHistoricoPorCupom(cupomId);
            // A history row without an access key leaves the sale unchanged, so only rows that
            // received a key fill in fiscal data.
            if (historico == null || string.IsNullOrWhiteSpace(historico.ChaveAcesso)) return;

            venda.chave_nfce = historico.ChaveAcesso;
            venda.numero_nfce = historico.NumeroNfce;
            venda.numero_serie = historico.Serie;
            venda.ambiente = historico.Ambiente;
            venda.data_emissao = historico.DataEmissao.ToString("yyyy-MM-dd HH:mm:ss");
            
            // Only the CONTINGENCIA status, matched case-insensitively, marks the sale as
            // contingency. Every other status, including REJEITADO or null, sets "aprovado".
            if (string.Equals(historico.StatusEnvio, "CONTINGENCIA", StringComparison.OrdinalIgnoreCase))
            {
                venda.estado = "contingência";
                venda.contigencia = true;
            }
            else
            {
                venda.estado = "aprovado";
                venda.contigencia = false;
            }

            // With neither a path nor a name stored, there is nothing to look up. The fiscal
            // fields set above stay, and xml_nfce is not touched.
            if (string.IsNullOrEmpty(historico.CaminhoArquivoXml) && string.IsNullOrEmpty(historico.NomeArquivoXml))
                return;

            // Any failure while resolving or reading the file is swallowed. The sale then keeps
            // its fiscal fields but has no xml_nfce.
            try
            {
                string? caminhoXml = ResolverCaminhoArquivoXmlNfce(historico);
                if (caminhoXml != null && File.Exists(caminhoXml))
                    venda.xml_nfce = File.ReadAllText(caminhoXml);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Resolve o caminho físico do arquivo XML NFC-e a partir do histórico.
        /// Caminhos no banco podem ser relativos (ex: "NFCe/Distribuicao/2026/01/35...-nfe.xml");
        /// esta rotina tenta resolver de múltiplas formas e locais possíveis.
        /// </summary>
        public string? ResolverCaminhoArquivoXmlNfce(HistoricoNfce h)
        {
            // A null history yields null instead of throwing.
            if (h == null) return null;

            // 1. Tentar caminho direto salvo no banco
            if (!string.IsNullOrEmpty(h.CaminhoArquivoXml) && File.Exists(h.CaminhoArquivoXml))
                return h.CaminhoArquivoXml;

            // When the stored path is empty or does not exist, the search continues from the bare
            // file name. A relative stored path was checked by File.Exists against the process's
            // current directory, not the data directory.
            string nomeArquivo = h.NomeArquivoXml;
            // Without a file name, no candidate path can be built.
            if (string.IsNullOrEmpty(nomeArquivo)) return null;

            string baseDir = AppContext.BaseDirectory;
            // Data-directory candidates are listed before the executable's folder, so a copy under
            // the data directory wins when both exist.
            string dataDir = ApplicationConstants.GetDataDirectory();

            // 2. Tentar montar caminho com GetDataDirectory()
            string[] pathsToTry = {
                Path.Combine(dataDir, "NFCe", "Distribuicao", nomeArquivo),
                Path.Combine(dataDir, "NFCe", "Contingencia", nomeArquivo),
                Path.Combine(dataDir, "NFCe", "Contingencia", h.DataEmissao.Year.ToString(), h.DataEmissao.Month.ToString("D2"), nomeArquivo),
                
                // 3. Tentar com BaseDirectory (pasta do executável)
                Path.Combine(baseDir, "NFCe", "Contingencia", nomeArquivo),
                Path.Combine(baseDir, "BKP", "NFCeContingencia", nomeArquivo),
                Path.Combine(baseDir, "NFCe", "Distribuicao", nomeArquivo),
                Path.Combine(baseDir, "NFCe", "Contingencia", h.DataEmissao.Year.ToString(), h.DataEmissao.Month.ToString("D2"), nomeArquivo)
            };

            // Candidates are checked in array order, and the first existing file wins. The dated
            // entries use the emission year and a two-digit month, so month 3 gives the folder
            // "03".
            foreach (var path in pathsToTry)
            {
                if (File.Exists(path))
                    return path;
            }

            // Null means no candidate exists on disk.
            return null;
        }

        /// <summary>
        /// Busca histórico de NFCe por ID
        /// </summary>
        public HistoricoNfce? ObterHistoricoNfcePorId(int id)
        {
            using var connection = new SqliteConnection(_connectionString);
            connection.Open();

            var command = connection.CreateCommand();
            // This uses the same column list and order as BuscarHistoricoPorCupom, so both
            // mappings must change together. The lookup is by primary key, so at most one row can
            // match and no ordering is needed.
            command.CommandText = @"
            SELECT id, cupom_id, serie, numero_nfce, chave_acesso, numero_protocolo,
                   valor_total, nome_arquivo_xml, caminho_arquivo_xml, status_envio,
                   codigo_status, mensagem_status, data_emissao, data_autorizacao, ambiente, created_at,
                   tipo_emissao, dh_cont, x_just
            FROM historico_nfce
            WHERE id = $id
            LIMIT 1";

            command.Parameters.AddWithValue("$id", id);

            using var reader = command.ExecuteReader();
            if (reader.Read())
            {
                // The mapping matches BuscarHistoricoPorCupom: dates are parsed from the stored
                // text, NULL text columns become null, and a NULL tipo_emissao becomes 1.
                return new HistoricoNfce
                {
                    Id = reader.GetInt32(0),
                    CupomId = reader.GetInt32(1),
                    Serie = reader.GetInt32(2),
                    NumeroNfce = reader.GetInt32(3),
                    ChaveAcesso = reader.IsDBNull(4) ? null : reader.GetString(4),
                    NumeroProtocolo = reader.IsDBNull(5) ? null : reader.GetString(5),
                    ValorTotal = reader.GetDecimal(6),
                    NomeArquivoXml = reader.IsDBNull(7) ? null : reader.GetString(7),
                    CaminhoArquivoXml = reader.IsDBNull(8) ? null : reader.GetString(8),
                    StatusEnvio = reader.IsDBNull(9) ? null : reader.GetString(9),
                    CodigoStatus = reader.IsDBNull(10) ? null : reader.GetInt32(10),
                    MensagemStatus = reader.IsDBNull(11) ? null : reader.GetString(11),
                    DataEmissao = DateTime.Parse(reader.GetString(12)),
                    DataAutorizacao = reader.IsDBNull(13) ? null : DateTime.Parse(reader.GetString(13)),
                    Ambiente = reader.GetInt32(14),
                    CreatedAt = DateTime.Parse(reader.GetString(15)),
                    TipoEmissao = reader.FieldCount > 16 && !reader.IsDBNull(16) ? reader.GetInt32(16) : 1,
                    DhCont = reader.FieldCount > 17 && !reader.IsDBNull(17) ? DateTime.Parse(reader.GetString(17)) : null,
                    XJust = reader.FieldCount > 18 && !reader.IsDBNull(18) ? reader.GetString(18) : null
                };
            }

            // Null means no row has this id.
            return null;
        }
    }
}
