using Microsoft.Data.Sqlite;

namespace PDV.Core.Infrastructure.Data
{
    public partial class DatabaseHelper
    {
        /// <summary>
        /// Cliente e CPF/CNPJ do consumidor gravados no cupom (destinatário da NFC-e); os dois nulos
        /// quando o cupom não existe.
        /// </summary>
        public (int? ClienteId, string? CpfCnpj) ObterConsumidorCupom(int cupomId)
        {
            using var conn = new SqliteConnection(_connectionString);
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT cliente_id, cpf_cnpj_consumidor FROM cupom WHERE id = $id";
            cmd.Parameters.AddWithValue("$id", cupomId);
            using var reader = cmd.ExecuteReader();
            if (!reader.Read())
                return (null, null);
            return (reader.IsDBNull(0) ? null : reader.GetInt32(0), reader.IsDBNull(1) ? null : reader.GetString(1));
        }
    }
}
