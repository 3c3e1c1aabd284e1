/*
 * Moves products, clients and cities between in-memory lists and the local SQLite database.
 * Product saves run in batches, each with its own connection and transaction. In the async path
 * they add progress reports, cancellation and a short pause between batches on a worker thread.
 * Once every batch has committed, any product row whose id is not in the list is deleted. Client
 * saves replace rows by id but skip local rows still marked 'N', and single clients can be
 * inserted under negative temporary ids from ProximoIdClienteTemp. The readers map database nulls
 * to zero, null or default dates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.Data.Sqlite;
using PDV.Core.Domain.Entities;
using PDV.Core.Shared;

namespace PDV.Core.Infrastructure.Data
{
    public partial class DatabaseHelper
    {
        /// <summary>
        /// Runs the same batched save on the calling thread, with no progress callback, no
        /// cancellation and no pause between batches.
        /// </summary>
        public void SalvarProdutos(List<Produto> produtos)
        {
            SalvarProdutosCore(produtos, null, CancellationToken.None, yieldBetweenBatches: false);
        }

        /// <summary>
        /// Persiste o catálogo em lotes curtos (transações menores) e cede a thread entre lotes.
        /// Executa em worker para não bloquear a UI durante milhares de produtos.
        /// </summary>
        public async System.Threading.Tasks.Task SalvarProdutosAsync(
            List<Produto> produtos,
            Action<int, int> onProgress = null,
            CancellationToken cancellationToken = default)
        {
            // A null or empty list returns before any worker starts, so neither the upserts nor
            // the removal of missing products run; an empty list never empties the produtos table.
            if (produtos == null || produtos.Count == 0)
            {
                return;
            }

            // If the token is already cancelled before the worker starts, the task is cancelled
            // without running. A later cancellation surfaces as OperationCanceledException from
            // the per-batch check inside SalvarProdutosCore.
            await System.Threading.Tasks.Task
                .Run(() => SalvarProdutosCore(produtos, onProgress, cancellationToken, yieldBetweenBatches: true), cancellationToken)
                .ConfigureAwait(false);
        }

        private void SalvarProdutosCore(
            List<Produto> produtos,
            Action<int, int> onProgress,
            CancellationToken cancellationToken,
            bool yieldBetweenBatches)
        {
            // Same guard for the synchronous path, which has no check of its own.
            if (produtos == null || produtos.Count == 0)
            {
                return;
            }

            int total = produtos.Count;
            int processados = 0;

            // Example with a batch size of 500 and 1200 products: inicio takes 0, 500 and 1000,
            // and count is 500, 500 and then Math.Min(500, 200) = 200.
            for (int inicio = 0; inicio < total; inicio += ProdutoSyncBatchSize)
            {
                // Checked before each batch. Batches that already committed stay in the database,
                // and a throw here also skips RemoverProdutosForaDoSync.
                cancellationToken.ThrowIfCancellationRequested();

                int count = Math.Min(ProdutoSyncBatchSize, total - inicio);
                List<Produto> lote = produtos.GetRange(inicio, count);

                // Each batch opens a fresh connection and calls EnsureProdutosVariacaoColumns and
                // AplicarGradesLocaisSeApiVazia on it before the transaction begins. If an upsert
                // throws, the transaction is disposed without Commit, so only that batch rolls
                // back.
                using (SqliteConnection connection = Conn())
                {
                    EnsureProdutosVariacaoColumns(connection);
                    AplicarGradesLocaisSeApiVazia(lote, connection);
                    using (SqliteTransaction transaction = connection.BeginTransaction())
                    {
                        foreach (var produto in lote)
                        {
                            ExecutarUpsertProduto(connection, transaction, produto);
                        }

                        transaction.Commit();
                    }
                }

                processados += count;
                // Reports cumulative progress, e.g. 500/1200, 1000/1200, 1200/1200. In the async
                // path the callback runs on the worker thread, so a handler that touches UI must
                // marshal the call itself.
                onProgress?.Invoke(processados, total);

                // The pause is skipped after the last batch, because inicio + count equals total
                // there.
                if (yieldBetweenBatches && inicio + count < total)
                {
                    Thread.Sleep(1);
                }
            }

            // Runs once with the full list after all batches, not per batch. Otherwise products
            // saved in earlier batches would be missing from the id set and would be deleted.
            RemoverProdutosForaDoSync(produtos);
        }

        /// <summary>
        /// Treats the given list as the complete catalogue and deletes every produtos row whose id
        /// is absent from it. The ids are staged in a temporary table so the delete can be a single
        /// NOT IN subquery instead of one huge parameter list.
        /// </summary>
        private void RemoverProdutosForaDoSync(List<Produto> produtos)
        {
            if (produtos.Count == 0)
            {
                return;
            }

            using (SqliteConnection connection = Conn())
            using (SqliteTransaction transaction = connection.BeginTransaction())
            {
                // Distinct keeps the number of bound parameters down when the list repeats an id.
                // INSERT OR IGNORE would absorb duplicates anyway.
                var idsSync = produtos.Select(p => p.Id).Distinct().ToList();

                using (var cmdTemp = connection.CreateCommand())
                {
                    cmdTemp.Transaction = transaction;
                    // The temp table belongs to this connection. IF NOT EXISTS avoids an error if
                    // it already exists, and the DELETE clears any ids left in it before staging.
                    cmdTemp.CommandText =
                        "CREATE TEMP TABLE IF NOT EXISTS _sync_produto_ids (id INTEGER PRIMARY KEY); DELETE FROM _sync_produto_ids;";
                    cmdTemp.ExecuteNonQuery();

                    // SQLite limita o número de parâmetros por comando (~999).
                    const int batch = 500;
                    // Example with 1200 ids: three INSERT commands with 500, 500 and 200 value
                    // rows, each bound as $id0..$idN-1. This stays under the per-command parameter
                    // limit.
                    for (int i = 0; i < idsSync.Count; i += batch)
                    {
                        var chunk = idsSync.Skip(i).Take(batch).ToList();
                        var valuesClause = string.Join(",",
                            chunk.Select((_, idx) => $"($id{idx})"));

                        // The using declaration disposes each insert command at the end of its
                        // loop iteration, not at the end of the method.
                        using var cmdIns = connection.CreateCommand();
                        cmdIns.Transaction = transaction;
                        cmdIns.CommandText =
                            $"INSERT OR IGNORE INTO _sync_produto_ids (id) VALUES {valuesClause};";
                        for (int idx = 0; idx < chunk.Count; idx++)
                        {
                            cmdIns.Parameters.AddWithValue($"$id{idx}", chunk[idx]);
                        }

                        cmdIns.ExecuteNonQuery();
                    }

                    using var cmdDel = connection.CreateCommand();
                    cmdDel.Transaction = transaction;
                    // Runs in the same transaction as the staging inserts. If anything throws
                    // before Commit, no product is deleted.
                    cmdDel.CommandText =
                        "DELETE FROM produtos WHERE id NOT IN (SELECT id FROM _sync_produto_ids);";
                    cmdDel.ExecuteNonQuery();
                }

                transaction.Commit();
            }
        }

        /// <summary>
        /// Writes the incoming client list in one transaction. Ids that are pending locally
        /// (enviado = 'N') are read first, and those clients are skipped, so unsent local changes
        /// are not overwritten.
        /// </summary>
        public void SalvarClientes(List<Cliente> clientes)
        {
            using var connection = Conn();

            // Juntar so para aqui em vez de abrir uma BD dentro do loop.
            var clientesPendentesLocal = new HashSet<int>();
            // The pending ids are read before the transaction starts, into a set, so each client
            // costs a hash lookup instead of a query.
            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = "SELECT id FROM clientes WHERE enviado = 'N'";
                using var rdr = cmd.ExecuteReader();
                while (rdr.Read())
                    clientesPendentesLocal.Add(rdr.GetInt32(0));
            }

            using var transaction = connection.BeginTransaction();

            foreach (var cliente in clientes)
            {
                // A skipped client keeps its local row exactly as it is, even when the incoming
                // data differs.
                if (clientesPendentesLocal.Contains(cliente.Id))
                {
                    continue;
                }

                // Called before the parameters are bound, so whatever fields it sets on the
                // client, using its Cidade, are the values stored.
                ClienteFormatacao.AplicarCamposDerivados(cliente, cliente.Cidade);

                // On an id conflict INSERT OR REPLACE removes the old row and inserts a new one.
                // Columns not listed here therefore fall back to their defaults rather than
                // keeping old values.
                var command = connection.CreateCommand();
                command.CommandText = @"
                    INSERT OR REPLACE INTO clientes (
                    id, razao_social, nome_fantasia, cpf_cnpj, ie, contribuinte,
                    consumidor_final, email, telefone, cidade_id, rua, cep, numero, bairro, complemento, status,
                    valor_credito, endereco, info, enviado
                    )
                    VALUES (
                    $id, $razao_social, $nome_fantasia, $cpf_cnpj, $ie, $contribuinte,
                    $consumidor_final, $email, $telefone, $cidade_id, $rua, $cep, $numero, $bairro, $complemento, $status,
                    $valor_credito, $endereco, $info, COALESCE($enviado, 'S')
                    )";

                command.Parameters.AddWithValue("$id", cliente.Id);
                command.Parameters.AddWithValue("$razao_social", (object?)cliente.RazaoSocial ?? DBNull.Value);
                command.Parameters.AddWithValue("$nome_fantasia", (object?)cliente.NomeFantasia ?? DBNull.Value);
                command.Parameters.AddWithValue("$cpf_cnpj", (object?)cliente.CpfCnpj ?? DBNull.Value);
                command.Parameters.AddWithValue("$ie", (object?)cliente.Ie ?? DBNull.Value);
                command.Parameters.AddWithValue("$contribuinte", cliente.Contribuinte);
                command.Parameters.AddWithValue("$consumidor_final", cliente.ConsumidorFinal);
                command.Parameters.AddWithValue("$email", (object?)cliente.Email ?? DBNull.Value);
                command.Parameters.AddWithValue("$telefone", (object?)cliente.Telefone ?? DBNull.Value);
                // CidadeId is nullable; null is stored as SQL NULL instead of 0.
                command.Parameters.AddWithValue("$cidade_id", cliente.CidadeId ?? (object)DBNull.Value);
                command.Parameters.AddWithValue("$rua", (object?)cliente.Rua ?? DBNull.Value);
                command.Parameters.AddWithValue("$cep", (object?)cliente.Cep ?? DBNull.Value);
                command.Parameters.AddWithValue("$numero", (object?)cliente.Numero ?? DBNull.Value);
                command.Parameters.AddWithValue("$bairro", (object?)cliente.Bairro ?? DBNull.Value);
                // Complemento goes through ToString, so it is stored as text; a null value stays
                // NULL.
                command.Parameters.AddWithValue("$complemento", (object?)cliente.Complemento?.ToString() ?? DBNull.Value);
                command.Parameters.AddWithValue("$status", cliente.Status);
                command.Parameters.AddWithValue("$valor_credito", (object?)cliente.ValorCredito ?? DBNull.Value);
                command.Parameters.AddWithValue("$endereco", (object?)cliente.Endereco ?? DBNull.Value);
                command.Parameters.AddWithValue("$info", (object?)cliente.Info ?? DBNull.Value);
                // Always bound to "S" here, so the COALESCE fallback never applies and every
                // written row is marked as sent.
                command.Parameters.AddWithValue("$enviado", "S");

                command.ExecuteNonQuery();
            }

            // All clients commit together. An exception earlier leaves the transaction
            // uncommitted, and disposing it rolls back the whole list.
            transaction.Commit();
        }

        /// <summary>
        /// Returns every client ordered by razao_social. The enviado column is not read, so callers
        /// cannot tell pending rows from sent ones.
        /// </summary>
        public List<Cliente> ObterClientes()
        {
            var clientes = new List<Cliente>();

            using var connection = new SqliteConnection(_connectionString);
            connection.Open();

            var command = connection.CreateCommand();
            command.CommandText = @"SELECT id, razao_social, nome_fantasia, cpf_cnpj, ie, contribuinte,
                                          consumidor_final, email, telefone, cidade_id, rua, cep, numero, bairro, complemento,
                                          status, valor_credito, endereco, info
                                   FROM clientes ORDER BY razao_social";

            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // NULL columns become 0 for integer fields and null for the rest; for example, a
                // NULL cidade_id gives CidadeId == null.
                clientes.Add(new Cliente
                {
                    Id = reader.IsDBNull(0) ? 0 : reader.GetInt32(0),
                    RazaoSocial = reader.IsDBNull(1) ? null : reader.GetString(1),
                    NomeFantasia = reader.IsDBNull(2) ? null : reader.GetString(2),
                    CpfCnpj = reader.IsDBNull(3) ? null : reader.GetString(3),
                    Ie = reader.IsDBNull(4) ? null : reader.GetString(4),
                    Contribuinte = reader.IsDBNull(5) ? 0 : reader.GetInt32(5),
                    ConsumidorFinal = reader.IsDBNull(6) ? 0 : reader.GetInt32(6),
                    Email = reader.IsDBNull(7) ? null : reader.GetString(7),
                    Telefone = reader.IsDBNull(8) ? null : reader.GetString(8),
                    CidadeId = reader.IsDBNull(9) ? null : reader.GetInt32(9),
                    Rua = reader.IsDBNull(10) ? null : reader.GetString(10),
                    Cep = reader.IsDBNull(11) ? null : reader.GetString(11),
                    Numero = reader.IsDBNull(12) ? null : reader.GetString(12),
                    Bairro = reader.IsDBNull(13) ? null : reader.GetString(13),
                    Complemento = reader.IsDBNull(14) ? null : reader.GetString(14),
                    Status = reader.IsDBNull(15) ? 0 : reader.GetInt32(15),
                    ValorCredito = reader.IsDBNull(16) ? null : reader.GetString(16),
                    Endereco = reader.IsDBNull(17) ? null : reader.GetString(17),
                    Info = reader.IsDBNull(18) ? null : reader.GetString(18),
                });
            }

            return clientes;
        }

        /// <summary>
        /// Returns every city ordered by nome, with the same null handling as the filtered search.
        /// </summary>
        public List<Cidade> ObterCidades()
        {
            var cidades = new List<Cidade>();

            using var connection = new SqliteConnection(_connectionString);
            connection.Open();

            var command = connection.CreateCommand();
            command.CommandText = "SELECT id, codigo, nome, uf, created_at, updated_at, info FROM cidades ORDER BY nome";

            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // Dates are stored as text and parsed with DateTime.TryParse, which uses the
                // current culture. A NULL or unparseable value becomes default(DateTime) instead
                // of throwing.
                cidades.Add(new Cidade
                {
                    Id = reader.IsDBNull(0) ? 0 : reader.GetInt32(0),
                    Codigo = reader.IsDBNull(1) ? null : reader.GetString(1),
                    Nome = reader.IsDBNull(2) ? null : reader.GetString(2),
                    Uf = reader.IsDBNull(3) ? null : reader.GetString(3),
                    CreatedAt = reader.IsDBNull(4) ? default(DateTime) : DateTime.TryParse(reader.GetString(4), out var c) ? c : default(DateTime),
                    UpdatedAt = reader.IsDBNull(5) ? default(DateTime) : DateTime.TryParse(reader.GetString(5), out var u) ? u : default(DateTime),
                    Info = reader.IsDBNull(6) ? null : reader.GetString(6),
                });
            }

            return cidades;
        }

        /// <summary>
        /// Searches cities by a substring of name, state or code for lookups, returning at most
        /// limite rows.
        /// </summary>
        public List<Cidade> ObterCidadesFiltradas(string filtro, int limite = 80)
        {
            // A blank or whitespace filter returns an empty list without touching the database,
            // rather than every city.
            if (string.IsNullOrWhiteSpace(filtro))
            {
                return new List<Cidade>();
            }

            // Keeps the row count between 1 and 200: 0 becomes 1, 500 becomes 200, and the default
            // 80 is unchanged.
            limite = Math.Clamp(limite, 1, 200);
            var cidades = new List<Cidade>();

            using var connection = new SqliteConnection(_connectionString);
            connection.Open();

            var command = connection.CreateCommand();
            command.CommandText = @"
                    SELECT id, codigo, nome, uf, created_at, updated_at, info
                    FROM cidades
                    WHERE nome LIKE $f OR uf LIKE $f OR codigo LIKE $f
                    ORDER BY nome
                    LIMIT $limite";
            // The filter is trimmed and wrapped in wildcards, so " sp " becomes "%sp%" and matches
            // any nome, uf or codigo containing "sp". The same parameter serves all three
            // conditions.
            command.Parameters.AddWithValue("$f", "%" + filtro.Trim() + "%");
            command.Parameters.AddWithValue("$limite", limite);

            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                cidades.Add(new Cidade
                {
                    Id = reader.IsDBNull(0) ? 0 : reader.GetInt32(0),
                    Codigo = reader.IsDBNull(1) ? null : reader.GetString(1),
                    Nome = reader.IsDBNull(2) ? null : reader.GetString(2),
                    Uf = reader.IsDBNull(3) ? null : reader.GetString(3),
                    CreatedAt = reader.IsDBNull(4) ? default(DateTime) : DateTime.TryParse(reader.GetString(4), out var c) ? c : default(DateTime),
                    UpdatedAt = reader.IsDBNull(5) ? default(DateTime) : DateTime.TryParse(reader.GetString(5), out var u) ? u : default(DateTime),
                    Info = reader.IsDBNull(6) ? null : reader.GetString(6),
                });
            }

            return cidades;
        }

        /// <summary>
        /// Temporary client ids count down from -1, and positive ids are ignored. With no negative
        /// ids it returns -1; with -1 and -4 present, MIN is -4 and it returns -5.
        /// </summary>
        public int ProximoIdClienteTemp()
        {
            using var connection = new SqliteConnection(_connectionString);
            connection.Open();
            var command = connection.CreateCommand();
            command.CommandText = "SELECT MIN(id) FROM clientes WHERE id < 0";
            // MIN over no matching rows yields SQL NULL, which arrives as DBNull.Value; that case
            // starts the sequence at -1.
            var result = command.ExecuteScalar();

            if (result == null || result == DBNull.Value)
            {
                return -1;
            }

            // SQLite returns the integer as a long, so Convert.ToInt32 narrows it before the
            // decrement.
            return Convert.ToInt32(result) - 1;
        }

        /// <summary>
        /// Uses a plain INSERT rather than a replace and stores enviado as given. A row saved with
        /// "N" is later skipped by SalvarClientes until something changes that value.
        /// </summary>
        public void InserirCliente(Cliente cliente, string enviado = "S")
        {
            using var connection = new SqliteConnection(_connectionString);
            connection.Open();

            var command = connection.CreateCommand();
            command.CommandText = @"INSERT INTO clientes (id, razao_social, nome_fantasia, cpf_cnpj, ie, contribuinte, consumidor_final, email, telefone, cidade_id, rua, cep, numero, bairro, complemento, status, valor_credito, endereco, info, enviado) 
VALUES ($id, $razao_social, $nome_fantasia, $cpf_cnpj, $ie, $contribuinte, $consumidor_final, $email, $telefone, $cidade_id, $rua, $cep, $numero, $bairro, $complemento, $status, $valor_credito, $endereco, $info, $enviado)";

            command.Parameters.AddWithValue("$id", cliente.Id);
            command.Parameters.AddWithValue("$razao_social", (object?)cliente.RazaoSocial ?? DBNull.Value);
            command.Parameters.AddWithValue("$nome_fantasia", (object?)cliente.NomeFantasia ?? DBNull.Value);
            command.Parameters.AddWithValue("$cpf_cnpj", (object?)cliente.CpfCnpj ?? DBNull.Value);
            command.Parameters.AddWithValue("$ie", (object?)cliente.Ie ?? DBNull.Value);
            command.Parameters.AddWithValue("$contribuinte", cliente.Contribuinte);
            command.Parameters.AddWithValue("$consumidor_final", cliente.ConsumidorFinal);
            command.Parameters.AddWithValue("$email", (object?)cliente.Email ?? DBNull.Value);
            command.Parameters.AddWithValue("$telefone", (object?)cliente.Telefone ?? DBNull.Value);
            command.Parameters.AddWithValue("$cidade_id", cliente.CidadeId ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$rua", (object?)cliente.Rua ?? DBNull.Value);
            command.Parameters.AddWithValue("$cep", (object?)cliente.Cep ?? DBNull.Value);
            command.Parameters.AddWithValue("$numero", (object?)cliente.Numero ?? DBNull.Value);
            command.Parameters.AddWithValue("$bairro", (object?)cliente.Bairro ?? DBNull.Value);
            // Same conversion as in SalvarClientes: Complemento is stored as its string form, or
            // NULL.
            command.Parameters.AddWithValue("$complemento", (object?)cliente.Complemento?.ToString() ?? DBNull.Value);
            command.Parameters.AddWithValue("$status", cliente.Status);
            command.Parameters.AddWithValue("$valor_credito", (object?)cliente.ValorCredito ?? DBNull.Value);
            command.Parameters.AddWithValue("$endereco", (object?)cliente.Endereco ?? DBNull.Value);
            command.Parameters.AddWithValue("$info", (object?)cliente.Info ?? DBNull.Value);
            command.Parameters.AddWithValue("$enviado", enviado);

            command.ExecuteNonQuery();
        }
    }
}
