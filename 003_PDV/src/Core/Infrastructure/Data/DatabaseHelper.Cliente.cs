/*
 * Stores customer records and their invoices in the local SQLite database, opening a new
 * connection in each method. Customer rows carry an `enviado` flag: AtualizarCliente can set it
 * back to 'N', and ObterClientesPendentesEnvio lists the rows still at 'N'. Once the API returns a
 * customer, SubstituirClienteAposSync either updates the row in place and marks it sent, or moves
 * every reference from the temporary id to the API id and writes the row again with 'S'. Invoices
 * are kept as a whole set per customer: SalvarFaturasCliente replaces them, ObterFaturasCliente
 * reads them, and ExcluirCliente removes them together with the customer.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using PDV.Core.Domain.Entities;
using PDV.Core.Shared;

namespace PDV.Core.Infrastructure.Data
{
    public partial class DatabaseHelper
    {
        /// <summary>
        /// Overwrites every data column of the row whose id equals cliente.Id; if no row matches,
        /// the UPDATE changes nothing and no error is raised. When marcarPendenteEnvio is true, it
        /// also sets enviado to 'N', so ObterClientesPendentesEnvio picks the row up again. When it
        /// is false, enviado is left as it was. It is not set to 'S', which is why
        /// SubstituirClienteAposSync calls MarcarClienteEnviado after it.
        /// </summary>
        public void AtualizarCliente(Cliente cliente, bool marcarPendenteEnvio = false)
        {
            using var conn = new SqliteConnection(_connectionString);
            conn.Open();

            var cmd = conn.CreateCommand();
            cmd.CommandText = marcarPendenteEnvio
                ? @"UPDATE clientes SET razao_social=$razao_social, nome_fantasia=$nome_fantasia, cpf_cnpj=$cpf_cnpj, ie=$ie, contribuinte=$contribuinte, consumidor_final=$consumidor_final, email=$email, telefone=$telefone, cidade_id=$cidade_id, rua=$rua, cep=$cep, numero=$numero, bairro=$bairro, complemento=$complemento, status=$status, valor_credito=$valor_credito, endereco=$endereco, info=$info, enviado='N'
WHERE id=$id"
                : @"UPDATE clientes SET razao_social=$razao_social, nome_fantasia=$nome_fantasia, cpf_cnpj=$cpf_cnpj, ie=$ie, contribuinte=$contribuinte, consumidor_final=$consumidor_final, email=$email, telefone=$telefone, cidade_id=$cidade_id, rua=$rua, cep=$cep, numero=$numero, bairro=$bairro, complemento=$complemento, status=$status, valor_credito=$valor_credito, endereco=$endereco, info=$info 
WHERE id=$id";

            // Null reference properties are turned into DBNull so the column is stored as NULL.
            // Contribuinte, ConsumidorFinal and Status are passed as they are, without that
            // conversion.
            cmd.Parameters.AddWithValue("$id", cliente.Id);
            cmd.Parameters.AddWithValue("$razao_social", (object?)cliente.RazaoSocial ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$nome_fantasia", (object?)cliente.NomeFantasia ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$cpf_cnpj", (object?)cliente.CpfCnpj ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$ie", (object?)cliente.Ie ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$contribuinte", cliente.Contribuinte);
            cmd.Parameters.AddWithValue("$consumidor_final", cliente.ConsumidorFinal);
            cmd.Parameters.AddWithValue("$email", (object?)cliente.Email ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$telefone", (object?)cliente.Telefone ?? DBNull.Value);
            // Boxing a null int? gives a null object, so the ?? switches to DBNull and a customer
            // without a city is stored with cidade_id NULL.
            cmd.Parameters.AddWithValue("$cidade_id", (object?)cliente.CidadeId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$rua", (object?)cliente.Rua ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$cep", (object?)cliente.Cep ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$numero", (object?)cliente.Numero ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$bairro", (object?)cliente.Bairro ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$complemento", (object?)cliente.Complemento?.ToString() ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$status", cliente.Status);
            cmd.Parameters.AddWithValue("$valor_credito", (object?)cliente.ValorCredito ?? DBNull.Value);

            cmd.Parameters.AddWithValue("$endereco", (object?)cliente.Endereco ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$info", (object?)cliente.Info ?? DBNull.Value);

            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Deletes the customer's invoices first and then the customer row, inside one transaction.
        /// If either statement throws, Commit is never reached, and the transaction is disposed
        /// without being committed. Only faturas_clientes and clientes are touched here; other
        /// tables that hold a cliente_id are left as they are.
        /// </summary>
        public void ExcluirCliente(int id)
        {
            using var conn = new SqliteConnection(_connectionString);
            conn.Open();
            using var transaction = conn.BeginTransaction();

            var cmdFaturas = conn.CreateCommand();
            cmdFaturas.CommandText = "DELETE FROM faturas_clientes WHERE cliente_id = $id";
            cmdFaturas.Parameters.AddWithValue("$id", id);
            cmdFaturas.ExecuteNonQuery();

            var cmdCliente = conn.CreateCommand();
            cmdCliente.CommandText = "DELETE FROM clientes WHERE id = $id";
            cmdCliente.Parameters.AddWithValue("$id", id);
            cmdCliente.ExecuteNonQuery();

            transaction.Commit();
        }

        /// <summary>
        /// Returns null when no row has the id. The column order in the SELECT has to match the
        /// ordinals read below, so adding a column means changing both places.
        /// </summary>
        public Cliente? ObterClientePorId(int id)
        {
            using var conn = new SqliteConnection(_connectionString);
            conn.Open();

            var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT id, razao_social, nome_fantasia, cpf_cnpj, ie, contribuinte, consumidor_final, email, telefone, cidade_id, rua, cep, numero, bairro, complemento, status, valor_credito, endereco, info FROM clientes WHERE id = $id";
            cmd.Parameters.AddWithValue("$id", id);
            using var reader = cmd.ExecuteReader();
            if (reader.Read())
            {
                // NULL in contribuinte, consumidor_final or status is read as 0, while a NULL
                // cidade_id stays null. valor_credito is read back as a string, not as a number.
                return new Cliente
                {
                    Id = reader.GetInt32(0),
                    RazaoSocial = reader.IsDBNull(1) ? null : reader.GetString(1),
                    NomeFantasia = reader.IsDBNull(2) ? null : reader.GetString(2),
                    CpfCnpj = reader.IsDBNull(3) ? null : reader.GetString(3),
                    Ie = reader.IsDBNull(4) ? null : reader.GetString(4),
                    Contribuinte = reader.IsDBNull(5) ? 0 : reader.GetInt32(5),
                    ConsumidorFinal = reader.IsDBNull(6) ? 0 : reader.GetInt32(6),
                    Email = reader.IsDBNull(7) ? null : reader.GetString(7),
                    Telefone = reader.IsDBNull(8) ? null : reader.GetString(8),
                    CidadeId = reader.IsDBNull(9) ? (int?)null : reader.GetInt32(9),
                    Rua = reader.IsDBNull(10) ? null : reader.GetString(10),
                    Cep = reader.IsDBNull(11) ? null : reader.GetString(11),
                    Numero = reader.IsDBNull(12) ? null : reader.GetString(12),
                    Bairro = reader.IsDBNull(13) ? null : reader.GetString(13),
                    Complemento = reader.IsDBNull(14) ? null : reader.GetString(14),
                    Status = reader.IsDBNull(15) ? 0 : reader.GetInt32(15),
                    ValorCredito = reader.IsDBNull(16) ? null : reader.GetString(16),
                    Endereco = reader.IsDBNull(17) ? null : reader.GetString(17),
                    Info = reader.IsDBNull(18) ? null : reader.GetString(18)
                };
            }
            return null;
        }

        /// <summary>
        /// Returns every customer whose enviado is 'N', in ascending id order, or an empty list
        /// when none are pending. It uses the same column list and mapping as ObterClientePorId, so
        /// the two must be changed together.
        /// </summary>
        public List<Cliente> ObterClientesPendentesEnvio()
        {
            var clientes = new List<Cliente>();
            using var conn = new SqliteConnection(_connectionString);
            conn.Open();

            var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT id, razao_social, nome_fantasia, cpf_cnpj, ie, contribuinte, consumidor_final, email, telefone, cidade_id, rua, cep, numero, bairro, complemento, status, valor_credito, endereco, info FROM clientes WHERE enviado = 'N' ORDER BY id";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                clientes.Add(new Cliente
                {
                    Id = reader.GetInt32(0),
                    RazaoSocial = reader.IsDBNull(1) ? null : reader.GetString(1),
                    NomeFantasia = reader.IsDBNull(2) ? null : reader.GetString(2),
                    CpfCnpj = reader.IsDBNull(3) ? null : reader.GetString(3),
                    Ie = reader.IsDBNull(4) ? null : reader.GetString(4),
                    Contribuinte = reader.IsDBNull(5) ? 0 : reader.GetInt32(5),
                    ConsumidorFinal = reader.IsDBNull(6) ? 0 : reader.GetInt32(6),
                    Email = reader.IsDBNull(7) ? null : reader.GetString(7),
                    Telefone = reader.IsDBNull(8) ? null : reader.GetString(8),
                    CidadeId = reader.IsDBNull(9) ? (int?)null : reader.GetInt32(9),
                    Rua = reader.IsDBNull(10) ? null : reader.GetString(10),
                    Cep = reader.IsDBNull(11) ? null : reader.GetString(11),
                    Numero = reader.IsDBNull(12) ? null : reader.GetString(12),
                    Bairro = reader.IsDBNull(13) ? null : reader.GetString(13),
                    Complemento = reader.IsDBNull(14) ? null : reader.GetString(14),
                    Status = reader.IsDBNull(15) ? 0 : reader.GetInt32(15),
                    ValorCredito = reader.IsDBNull(16) ? null : reader.GetString(16),
                    Endereco = reader.IsDBNull(17) ? null : reader.GetString(17),
                    Info = reader.IsDBNull(18) ? null : reader.GetString(18)
                });
            }
            return clientes;
        }

        /// <summary>
        /// Substitui registo local pelo que veio da API (id definitivo) e migra referências.
        /// </summary>
        public void SubstituirClienteAposSync(int idTemp, Cliente clienteApi)
        {
            // A missing API result or an id of zero or less makes the method return before any
            // write, so the local row stays as it was and is still pending.
            if (clienteApi == null || clienteApi.Id <= 0)
                return;

            int idApi = clienteApi.Id;
            // Runs before either branch, so whatever it changes on clienteApi is what both the
            // UPDATE path and the INSERT path store.
            ClienteFormatacao.AplicarCamposDerivados(clienteApi, clienteApi.Cidade);

            // When the API kept the same id, no references need to move. The row is updated and
            // then marked 'S' through two separate connections, not in one transaction.
            if (idTemp == idApi)
            {
                AtualizarCliente(clienteApi);
                MarcarClienteEnviado(idApi);
                return;
            }

            using var conn = new SqliteConnection(_connectionString);
            conn.Open();
            // The reference migration, the delete and the insert all run in this one transaction.
            // A failure at any step before Commit leaves the database unchanged once the
            // transaction is disposed.
            using var transaction = conn.BeginTransaction();

            // Repoints every table that refers to the customer. For example, with idTemp 5 and
            // idApi 120, every cupom, faturas_clientes, pedidos_delivery and nfe row with
            // cliente_id 5 ends up with cliente_id 120. These updates run before the old row is
            // deleted, so the references are already moved when it disappears.
            var cmdMigrarCupom = conn.CreateCommand();
            cmdMigrarCupom.CommandText = "UPDATE cupom SET cliente_id = $idApi WHERE cliente_id = $idTemp";
            cmdMigrarCupom.Parameters.AddWithValue("$idApi", idApi);
            cmdMigrarCupom.Parameters.AddWithValue("$idTemp", idTemp);
            cmdMigrarCupom.ExecuteNonQuery();

            var cmdMigrarFaturas = conn.CreateCommand();
            cmdMigrarFaturas.CommandText = "UPDATE faturas_clientes SET cliente_id = $idApi WHERE cliente_id = $idTemp";
            cmdMigrarFaturas.Parameters.AddWithValue("$idApi", idApi);
            cmdMigrarFaturas.Parameters.AddWithValue("$idTemp", idTemp);
            cmdMigrarFaturas.ExecuteNonQuery();

            var cmdMigrarDelivery = conn.CreateCommand();
            cmdMigrarDelivery.CommandText = "UPDATE pedidos_delivery SET cliente_id = $idApi WHERE cliente_id = $idTemp";
            cmdMigrarDelivery.Parameters.AddWithValue("$idApi", idApi);
            cmdMigrarDelivery.Parameters.AddWithValue("$idTemp", idTemp);
            cmdMigrarDelivery.ExecuteNonQuery();

            var cmdMigrarNfe = conn.CreateCommand();
            cmdMigrarNfe.CommandText = "UPDATE nfe SET cliente_id = $idApi WHERE cliente_id = $idTemp";
            cmdMigrarNfe.Parameters.AddWithValue("$idApi", idApi);
            cmdMigrarNfe.Parameters.AddWithValue("$idTemp", idTemp);
            cmdMigrarNfe.ExecuteNonQuery();

            // The temporary row is removed rather than renumbered, and the full API record is then
            // inserted under the new id.
            var cmdDelete = conn.CreateCommand();
            cmdDelete.CommandText = "DELETE FROM clientes WHERE id = $idTemp";
            cmdDelete.Parameters.AddWithValue("$idTemp", idTemp);
            cmdDelete.ExecuteNonQuery();

            var cmdInsert = conn.CreateCommand();
            // With OR REPLACE, SQLite deletes a row that conflicts with the new one on a
            // uniqueness constraint and inserts this one in its place, so a customer already
            // stored under the API id is overwritten instead of making the insert fail. enviado is
            // written as 'S' directly, so the migrated customer does not show up as pending.
            cmdInsert.CommandText = @"INSERT OR REPLACE INTO clientes (id, razao_social, nome_fantasia, cpf_cnpj, ie, contribuinte, consumidor_final, email, telefone, cidade_id, rua, cep, numero, bairro, complemento, status, valor_credito, endereco, info, enviado) 
VALUES ($id, $razao_social, $nome_fantasia, $cpf_cnpj, $ie, $contribuinte, $consumidor_final, $email, $telefone, $cidade_id, $rua, $cep, $numero, $bairro, $complemento, $status, $valor_credito, $endereco, $info, 'S')";

            cmdInsert.Parameters.AddWithValue("$id", clienteApi.Id);
            cmdInsert.Parameters.AddWithValue("$razao_social", (object?)clienteApi.RazaoSocial ?? DBNull.Value);
            cmdInsert.Parameters.AddWithValue("$nome_fantasia", (object?)clienteApi.NomeFantasia ?? DBNull.Value);
            cmdInsert.Parameters.AddWithValue("$cpf_cnpj", (object?)clienteApi.CpfCnpj ?? DBNull.Value);
            cmdInsert.Parameters.AddWithValue("$ie", (object?)clienteApi.Ie ?? DBNull.Value);
            cmdInsert.Parameters.AddWithValue("$contribuinte", clienteApi.Contribuinte);
            cmdInsert.Parameters.AddWithValue("$consumidor_final", clienteApi.ConsumidorFinal);
            cmdInsert.Parameters.AddWithValue("$email", (object?)clienteApi.Email ?? DBNull.Value);
            cmdInsert.Parameters.AddWithValue("$telefone", (object?)clienteApi.Telefone ?? DBNull.Value);
            cmdInsert.Parameters.AddWithValue("$cidade_id", (object?)clienteApi.CidadeId ?? DBNull.Value);
            cmdInsert.Parameters.AddWithValue("$rua", (object?)clienteApi.Rua ?? DBNull.Value);
            cmdInsert.Parameters.AddWithValue("$cep", (object?)clienteApi.Cep ?? DBNull.Value);
            cmdInsert.Parameters.AddWithValue("$numero", (object?)clienteApi.Numero ?? DBNull.Value);
            cmdInsert.Parameters.AddWithValue("$bairro", (object?)clienteApi.Bairro ?? DBNull.Value);
            // Complemento goes through ToString before the null check, so the value stored is its
            // string form, or NULL when it is null.
            cmdInsert.Parameters.AddWithValue("$complemento", (object?)clienteApi.Complemento?.ToString() ?? DBNull.Value);
            cmdInsert.Parameters.AddWithValue("$status", clienteApi.Status);
            cmdInsert.Parameters.AddWithValue("$valor_credito", (object?)clienteApi.ValorCredito ?? DBNull.Value);
            cmdInsert.Parameters.AddWithValue("$endereco", (object?)clienteApi.Endereco ?? DBNull.Value);
            cmdInsert.Parameters.AddWithValue("$info", (object?)clienteApi.Info ?? DBNull.Value);

            cmdInsert.ExecuteNonQuery();
            transaction.Commit();
        }


        /// <summary>
        /// Sets enviado to 'S' for one id, which takes the row out of ObterClientesPendentesEnvio.
        /// An id with no row is a silent no-op.
        /// </summary>
        public void MarcarClienteEnviado(int id)
        {
            using var conn = new SqliteConnection(_connectionString);
            conn.Open();
            var cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE clientes SET enviado = 'S' WHERE id = $id";
            cmd.Parameters.AddWithValue("$id", id);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Replaces the customer's whole invoice set. It deletes every existing invoice for
        /// clienteId and then inserts each item of the list, all in one transaction. A null list is
        /// treated as empty, so passing null clears all of the customer's invoices. If any insert
        /// throws, Commit is skipped and the deletion is undone along with it.
        /// </summary>
        public void SalvarFaturasCliente(int clienteId, List<FaturaCliente> faturas)
        {
            using var conn = new SqliteConnection(_connectionString);
            conn.Open();
            using var transaction = conn.BeginTransaction();

            var cmdDelete = conn.CreateCommand();
            cmdDelete.CommandText = "DELETE FROM faturas_clientes WHERE cliente_id = $cliente_id";
            cmdDelete.Parameters.AddWithValue("$cliente_id", clienteId);
            cmdDelete.ExecuteNonQuery();

            // A new command is created for each invoice. Its cliente_id always comes from the
            // clienteId parameter and not from f.ClienteId, so every invoice saved here belongs to
            // that customer.
            foreach (var f in faturas ?? new List<FaturaCliente>())
            {
                var cmdInsert = conn.CreateCommand();
                cmdInsert.CommandText = @"INSERT INTO faturas_clientes (id, cliente_id, descricao, referencia, data_vencimento, valor_integral, valor_juros, valor_multa, valor_receber, tipo_pagamento, tipo_pagamento_label)
VALUES ($id, $cliente_id, $descricao, $referencia, $data_vencimento, $valor_integral, $valor_juros, $valor_multa, $valor_receber, $tipo_pagamento, $tipo_pagamento_label)";
                cmdInsert.Parameters.AddWithValue("$id", f.Id);
                cmdInsert.Parameters.AddWithValue("$cliente_id", clienteId);
                cmdInsert.Parameters.AddWithValue("$descricao", (object?)f.Descricao ?? DBNull.Value);
                cmdInsert.Parameters.AddWithValue("$referencia", (object?)f.Referencia ?? DBNull.Value);
                // DataVencimento is written as it is given, and ObterFaturasCliente reads it back
                // with GetString and sorts on this stored value.
                cmdInsert.Parameters.AddWithValue("$data_vencimento", (object?)f.DataVencimento ?? DBNull.Value);
                // The four amounts are passed without a null check and read back with GetDecimal.
                cmdInsert.Parameters.AddWithValue("$valor_integral", f.ValorIntegral);
                cmdInsert.Parameters.AddWithValue("$valor_juros", f.ValorJuros);
                cmdInsert.Parameters.AddWithValue("$valor_multa", f.ValorMulta);
                cmdInsert.Parameters.AddWithValue("$valor_receber", f.ValorReceber);
                cmdInsert.Parameters.AddWithValue("$tipo_pagamento", (object?)f.TipoPagamento ?? DBNull.Value);
                cmdInsert.Parameters.AddWithValue("$tipo_pagamento_label", (object?)f.TipoPagamentoLabel ?? DBNull.Value);
                cmdInsert.ExecuteNonQuery();
            }

            transaction.Commit();
        }

        /// <summary>
        /// Returns the customer's invoices, or an empty list when there are none. A NULL id or
        /// cliente_id is read as 0, and NULL amounts are read as 0m.
        /// </summary>
        public List<FaturaCliente> ObterFaturasCliente(int clienteId)
        {
            var lista = new List<FaturaCliente>();
            using var conn = new SqliteConnection(_connectionString);
            conn.Open();
            var cmd = conn.CreateCommand();
            // Invoices come back ordered by the stored data_vencimento value, so the order follows
            // however that column compares in SQLite.
            cmd.CommandText = "SELECT id, cliente_id, descricao, referencia, data_vencimento, valor_integral, valor_juros, valor_multa, valor_receber, tipo_pagamento, tipo_pagamento_label FROM faturas_clientes WHERE cliente_id = $cliente_id ORDER BY data_vencimento";
            cmd.Parameters.AddWithValue("$cliente_id", clienteId);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                lista.Add(new FaturaCliente
                {
                    Id = reader.IsDBNull(0) ? 0 : reader.GetInt32(0),
                    ClienteId = reader.IsDBNull(1) ? 0 : reader.GetInt32(1),
                    Descricao = reader.IsDBNull(2) ? null : reader.GetString(2),
                    Referencia = reader.IsDBNull(3) ? null : reader.GetString(3),
                    DataVencimento = reader.IsDBNull(4) ? null : reader.GetString(4),
                    ValorIntegral = reader.IsDBNull(5) ? 0m : reader.GetDecimal(5),
                    ValorJuros = reader.IsDBNull(6) ? 0m : reader.GetDecimal(6),
                    ValorMulta = reader.IsDBNull(7) ? 0m : reader.GetDecimal(7),
                    ValorReceber = reader.IsDBNull(8) ? 0m : reader.GetDecimal(8),
                    TipoPagamento = reader.IsDBNull(9) ? null : reader.GetString(9),
                    TipoPagamentoLabel = reader.IsDBNull(10) ? null : reader.GetString(10)
                });
            }
            return lista;
        }
    }
}
