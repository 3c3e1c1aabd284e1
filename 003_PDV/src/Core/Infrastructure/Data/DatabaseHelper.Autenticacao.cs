/*
 * Mirrors authenticated users into the local usuarios table so that login can work without the
 * server. SalvarUsuarioAuth stores a user together with a hash of the plain password from
 * GerarHash. AutenticarOffline later hashes the typed password the same way and compares the two
 * strings. Both, like BuscarUsuarioLocalParaMaster, first call CriarTabelaAuth so that later-added
 * columns exist on older tables before any query names them. Emails are trimmed and lowercased
 * before both saving and lookup, and LerUsuario turns rows back into Usuario objects, relying on
 * the 19-column SELECT order shared by both readers.
 */
using System;
using Microsoft.Data.Sqlite;
using System.Text.Json.Serialization;  
using System.Collections.Generic; // Adicionado para List<>  
using System.Buffers;  
using System.Diagnostics;  
using Microsoft.Data.Sqlite;  
using PDV.Core.Domain.Entities;  
using System.Security.Cryptography;

namespace PDV.Core.Infrastructure.Data
{
    /// <summary>
    /// Suporte a login offline: espelho local de usuários e caixas.
    /// </summary>
    public partial class DatabaseHelper
    {
        #region Login offline

        /// <summary>
        /// Cria a tabela de usuários se não existir. Chamado durante inicialização.
        /// </summary>
        public void CriarTabelaAuth()
        {
            using var backendDb = new SqliteConnection(_connectionString);
            backendDb.Open();

            // Verificar se a tabela usuarios existe
            var checkTable = backendDb.CreateCommand();
            checkTable.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='usuarios'";
            var exists = Convert.ToInt32(checkTable.ExecuteScalar()) > 0;

            // When usuarios does not exist, this returns without creating the table or changing
            // anything. It only adds columns to a table that is already there.
            if (!exists)
            {
                return;
            }

            // Verificar e adicionar novas colunas se necessário
            var checkColumns = backendDb.CreateCommand();
            checkColumns.CommandText = "PRAGMA table_info(usuarios)";

            var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var reader = checkColumns.ExecuteReader())
            {
                while (reader.Read())
                {
                    columns.Add(reader.GetString(1));
                }
            }

            // Adicionar colunas se não existirem
            var novasColunas = new[]
            {
                ("senha_hash", "TEXT"),
                ("empresa_nome", "TEXT"),
                ("app_name", "TEXT"),
                ("app_description", "TEXT")
            };

            // Column names and types come only from the fixed array above, which is why they can
            // be interpolated into the ALTER statement; SQLite cannot bind identifiers as
            // parameters.
            foreach (var (coluna, tipo) in novasColunas)
            {
                if (!columns.Contains(coluna))
                {
                    try
                    {
                        var alterCmd = backendDb.CreateCommand();
                        alterCmd.CommandText = $"ALTER TABLE usuarios ADD COLUMN {coluna} {tipo}";
                        alterCmd.ExecuteNonQuery();
                        Logger.Info($"Coluna {coluna} adicionada à tabela usuarios", "DatabaseHelper.CriarTabelaAuth");
                    }
                    catch (SqliteException ex) when (ex.Message?.Contains("duplicate", StringComparison.OrdinalIgnoreCase) == true)
                    {
                        // A duplicate-column error means the column is already present, so it is
                        // logged at debug level and treated as done.
                        Logger.Debug($"Coluna {coluna} já existe", "DatabaseHelper.CriarTabelaAuth");
                    }
                    catch (SqliteException ex)
                    {
                        // Any other SQLite error is logged and the loop moves on to the next
                        // column. Exceptions of other types are not caught and propagate to the
                        // caller.
                        Logger.Warning($"Não foi possível adicionar coluna {coluna}: {ex.Message}", "DatabaseHelper.CriarTabelaAuth");
                    }
                }
            }
        }

        /// <summary>
        /// Salva usuário autenticado localmente com hash da senha para login offline futuro.
        /// </summary>
        public void SalvarUsuarioAuth(Usuario usuario, string senhaPlana)
        {
            // Runs first so that senha_hash, empresa_nome, app_name and app_description exist
            // before the INSERT names them.
            CriarTabelaAuth();

            var hash = GerarHash(senhaPlana);
            // The same trim and lowercase is applied in AutenticarOffline, so an email typed with
            // extra spaces or capitals finds the row saved here.
            var emailNorm = (usuario.Email ?? "").Trim().ToLowerInvariant();

            using var backendDb = new SqliteConnection(_connectionString);
            backendDb.Open();

            // Remover usuário antigo com mesmo ID ou email
            var deleteCmd = backendDb.CreateCommand();
            // Deleting by id or by email keeps at most one row per user and per email, so a repeat
            // save replaces the stored hash and profile. If the email now sits on a row with a
            // different id, that row is removed too.
            deleteCmd.CommandText = "DELETE FROM usuarios WHERE usuario_id = $usuario_id OR email = $email COLLATE NOCASE";
            deleteCmd.Parameters.AddWithValue("$usuario_id", usuario.Id);
            deleteCmd.Parameters.AddWithValue("$email", emailNorm);
            deleteCmd.ExecuteNonQuery();

            var insertCmd = backendDb.CreateCommand();
            insertCmd.CommandText = @"
                INSERT INTO usuarios 
                    (usuario_id, name, email, admin, notificacao_cardapio, notificacao_marketplace,
                     notificacao_ecommerce, escolher_localidade_venda, status, empresa_id,
                     empresa_nome, app_name, app_description,
                     created_at, updated_at, imagem, tema_padrao, finalizacao_pdv, senha_hash)
                VALUES 
                    ($usuario_id, $name, $email, $admin, $notificacao_cardapio, $notificacao_marketplace,
                     $notificacao_ecommerce, $escolher_localidade_venda, $status, $empresa_id,
                     $empresa_nome, $app_name, $app_description,
                     $created_at, $updated_at, $imagem, $tema_padrao, $finalizacao_pdv, $senha_hash)";
            insertCmd.Parameters.AddWithValue("$usuario_id", usuario.Id);
            insertCmd.Parameters.AddWithValue("$name", usuario.Name ?? "");
            insertCmd.Parameters.AddWithValue("$email", emailNorm);
            insertCmd.Parameters.AddWithValue("$admin", usuario.Admin);
            insertCmd.Parameters.AddWithValue("$notificacao_cardapio", usuario.NotificacaoCardapio);
            insertCmd.Parameters.AddWithValue("$notificacao_marketplace", usuario.NotificacaoMarketplace);
            insertCmd.Parameters.AddWithValue("$notificacao_ecommerce", usuario.NotificacaoEcommerce);
            insertCmd.Parameters.AddWithValue("$escolher_localidade_venda", usuario.EscolherLocalidadeVenda);
            insertCmd.Parameters.AddWithValue("$status", usuario.Status);
            insertCmd.Parameters.AddWithValue("$empresa_id", usuario.EmpresaId);
            insertCmd.Parameters.AddWithValue("$empresa_nome", (object?)usuario.EmpresaNome ?? DBNull.Value);
            insertCmd.Parameters.AddWithValue("$app_name", (object?)usuario.AppName ?? DBNull.Value);
            insertCmd.Parameters.AddWithValue("$app_description", (object?)usuario.AppDescription ?? DBNull.Value);
            insertCmd.Parameters.AddWithValue("$created_at", usuario.CreatedAt.ToString("yyyy-MM-dd HH:mm:ss"));
            insertCmd.Parameters.AddWithValue("$updated_at", usuario.UpdatedAt.ToString("yyyy-MM-dd HH:mm:ss"));
            insertCmd.Parameters.AddWithValue("$imagem", (object?)usuario.Imagem ?? DBNull.Value);
            insertCmd.Parameters.AddWithValue("$tema_padrao", (object?)usuario.TemaPadrao ?? DBNull.Value);
            insertCmd.Parameters.AddWithValue("$finalizacao_pdv", (object?)usuario.FinalizacaoPdv ?? DBNull.Value);
            // Only the hash is stored, never senhaPlana itself.
            insertCmd.Parameters.AddWithValue("$senha_hash", hash);
            insertCmd.ExecuteNonQuery();

            Logger.Info($"Usuário {emailNorm} salvo localmente para login offline", "DatabaseHelper.SalvarUsuarioAuth");
        }

        /// <summary>
        /// Tenta autenticar usuário localmente (modo offline).
        /// Retorna o usuário se encontrado e senha conferir, ou null.
        /// </summary>
        public Usuario? AutenticarOffline(string email, string senhaPlana)
        {
            CriarTabelaAuth();

            var hash = GerarHash(senhaPlana);
            var emailNorm = (email ?? "").Trim().ToLowerInvariant();

            using var backendDb = new SqliteConnection(_connectionString);
            backendDb.Open();

            var cmd = backendDb.CreateCommand();
            cmd.CommandText = @"
                SELECT usuario_id, name, email, admin, notificacao_cardapio, notificacao_marketplace,
                       notificacao_ecommerce, escolher_localidade_venda, status, empresa_id,
                       empresa_nome, app_name, app_description,
                       created_at, updated_at, imagem, tema_padrao, finalizacao_pdv, senha_hash
                FROM usuarios
                WHERE email = $email COLLATE NOCASE
                LIMIT 1";
            cmd.Parameters.AddWithValue("$email", emailNorm);

            using var reader = cmd.ExecuteReader();
            // A missing user and a wrong password both return null; only the log message tells
            // them apart.
            if (!reader.Read())
            {
                Logger.Warning($"Login offline: usuário {emailNorm} não encontrado no banco local", "DatabaseHelper.AutenticarOffline");
                return null;
            }

            // Ordinal 18 is senha_hash, the last column of the SELECT above.
            const int indiceSenhaHash = 18;
            var senhaHashArmazenada = reader.IsDBNull(indiceSenhaHash) ? null : reader.GetString(indiceSenhaHash);

            // A row saved before senha_hash existed has NULL there, so it fails offline login
            // until SalvarUsuarioAuth stores it again.
            if (senhaHashArmazenada == null || senhaHashArmazenada != hash)
            {
                Logger.Warning($"Login offline: senha incorreta para {emailNorm}", "DatabaseHelper.AutenticarOffline");
                return null;
            }

            // The reader is still positioned on the matched row, so LerUsuario maps it while the
            // connection is open.
            var usuario = LerUsuario(reader);
            Logger.Info($"Login offline bem-sucedido: {usuario.Name} (ID: {usuario.Id})", "DatabaseHelper.AutenticarOffline");
            return usuario;
        }

        /// <summary>
        /// Returns a local user without any password check. It takes the row whose email matches
        /// case-insensitively if there is one, otherwise the most recently inserted row for any
        /// email, and returns null only when the table has no rows.
        /// </summary>
        public Usuario? BuscarUsuarioLocalParaMaster(string email)
        {
            CriarTabelaAuth();

            using var conn = new SqliteConnection(_connectionString);
            conn.Open();

            var cmd = conn.CreateCommand();
            cmd.CommandText = @"
                SELECT usuario_id, name, email, admin, notificacao_cardapio, notificacao_marketplace,
                       notificacao_ecommerce, escolher_localidade_venda, status, empresa_id,
                       empresa_nome, app_name, app_description,
                       created_at, updated_at, imagem, tema_padrao, finalizacao_pdv, senha_hash
                FROM usuarios
                ORDER BY CASE WHEN email = $email COLLATE NOCASE THEN 0 ELSE 1 END, rowid DESC
                LIMIT 1";
            // Uses the same normalization as the other lookups. A null or blank email matches no
            // row, so the fallback row is returned.
            cmd.Parameters.AddWithValue("$email", (email ?? "").Trim().ToLowerInvariant());

            using var reader = cmd.ExecuteReader();
            return reader.Read() ? LerUsuario(reader) : null;
        }

        /// <summary>
        /// Older databases created usuarios without the columns added later; this adds the missing
        /// ones, right after the CREATE.
        /// </summary>
        private static void EnsureUsuariosTableMigration(SqliteConnection connection)
        {
            // Adds each listed column as TEXT when it is absent; this list has three more columns
            // than the one in CriarTabelaAuth. Errors from the ALTER are not caught here.
            foreach (var coluna in new[] { "empresa_nome", "app_name", "app_description", "imagem", "tema_padrao", "finalizacao_pdv", "senha_hash" })
            {
                if (!ColunaExiste(connection, "usuarios", coluna))
                    Exec(connection, $"ALTER TABLE usuarios ADD COLUMN {coluna} TEXT;");
            }
        }

        #endregion
    }
}
