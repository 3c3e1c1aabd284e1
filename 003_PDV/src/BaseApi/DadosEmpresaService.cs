/*
 * Reads the company record from the Company table of a SQLite database into a DadosEmpresa and
 * keeps it in a static five-minute cache, which every instance shares whatever its database path.
 * ObterProximoNumero derives the next NFe or NFCe number from that record. AtualizarUltimoNumero
 * stores the number actually used and clears the cache, so the next read sees it. Failures are
 * rethrown wrapped in a new Exception that keeps the original as InnerException.
 */
using System;
using Microsoft.Data.Sqlite;
using PDV.Core.Shared.Constants;

namespace PDV.BaseApi
{
    /// <summary>
    /// Serviço para acessar dados da Empresa a partir do banco de dados.
    /// Usado para popular o endEmit (Sender) da NFe/NFCe.
    /// </summary>
    public class DadosEmpresaService
    {
        private readonly string _dbPath;
        /// <summary>
        /// Because it is static, a record read through one instance is returned by all the others
        /// until it expires or LimparCache runs on any instance.
        /// </summary>
        private static DadosEmpresa _empresaCache;
        /// <summary>
        /// Time of the last successful read; it is consulted only while _empresaCache is not null.
        /// </summary>
        private static DateTime _ultimaAtualizacao;

        public DadosEmpresaService(string dbPath = "products.db")
        {
            _dbPath = dbPath;
        }

        /// <summary>
        /// Obtém os dados da empresa (com cache de 5 minutos)
        /// </summary>
        public DadosEmpresa ObterDadosEmpresa(bool forcarAtualizacao = false)
        {
            // Usar cache se ainda válido (5 minutos)
            if (!forcarAtualizacao && _empresaCache != null &&
                (DateTime.Now - _ultimaAtualizacao).TotalMinutes < 5)
            {
                return _empresaCache;
            }

            // forcarAtualizacao skips the cache and refreshes it on success; a failed read leaves
            // the previous cache and timestamp as they were.
            try
            {
                using var connection = new SqliteConnection($"Data Source={_dbPath}");
                connection.Open();

                using var cmd = connection.CreateCommand();
                // Only the first row returned is read; LIMIT 1 keeps the query to a single
                // company.
                cmd.CommandText = @"
                    SELECT 
                        nome,
                        nome_fantasia,
                        cpf_cnpj,
                        ie,
                        im,
                        cnae,
                        crt,
                        rua,
                        numero,
                        complemento,
                        bairro,
                        cep,
                        cidade_codigo,
                        cidade_nome,
                        cidade_uf,
                        estado_id,
                        celular,
                        telefone,
                        email,
                        serie_nfe,
                        ultimo_numero_nfe,
                        ultimo_numero_nfce,
                        tipo_ambiente,
                        certificado_path,
                        certificado_senha
                    FROM Company
                    LIMIT 1";

                using var reader = cmd.ExecuteReader();
                if (reader.Read())
                {
                    // NULL text columns become empty strings, since DBNull converts to an empty
                    // string; NULL numeric columns fall back to 0, except serie_nfe, which falls
                    // back to 1, and tipo_ambiente, which falls back to 2.
                    var empresa = new DadosEmpresa
                    {
                        Nome = reader["nome"]?.ToString(),
                        NomeFantasia = reader["nome_fantasia"]?.ToString(),
                        CpfCnpj = reader["cpf_cnpj"]?.ToString(),
                        IE = reader["ie"]?.ToString(),
                        IM = reader["im"]?.ToString(),
                        CNAE = reader["cnae"]?.ToString(),
                        CRT = reader["crt"]?.ToString(),
                        Rua = reader["rua"]?.ToString(),
                        Numero = reader["numero"]?.ToString(),
                        Complemento = reader["complemento"]?.ToString(),
                        Bairro = reader["bairro"]?.ToString(),
                        CEP = reader["cep"]?.ToString(),
                        CidadeCodigo = reader["cidade_codigo"] != DBNull.Value
                            ? Convert.ToInt32(reader["cidade_codigo"]) : 0,
                        CidadeNome = reader["cidade_nome"]?.ToString(),
                        CidadeUF = reader["cidade_uf"]?.ToString(),
                        EstadoId = reader["estado_id"] != DBNull.Value
                            ? Convert.ToInt32(reader["estado_id"]) : 0,
                        Celular = reader["celular"]?.ToString(),
                        Telefone = reader["telefone"]?.ToString(),
                        Email = reader["email"]?.ToString(),
                        Serie = reader["serie_nfe"] != DBNull.Value
                            ? Convert.ToInt32(reader["serie_nfe"]) : 1,
                        UltimoNumeroNFe = reader["ultimo_numero_nfe"] != DBNull.Value
                            ? Convert.ToInt32(reader["ultimo_numero_nfe"]) : 0,
                        UltimoNumeroNFCe = reader["ultimo_numero_nfce"] != DBNull.Value
                            ? Convert.ToInt32(reader["ultimo_numero_nfce"]) : 0,
                        TipoAmbiente = reader["tipo_ambiente"] != DBNull.Value
                            ? Convert.ToInt32(reader["tipo_ambiente"]) : 2,
                        CertificadoPath = reader["certificado_path"]?.ToString(),
                        CertificadoSenha = reader["certificado_senha"]?.ToString()
                    };

                    // The cache and timestamp are set only after a full row has been read and
                    // converted.
                    _empresaCache = empresa;
                    _ultimaAtualizacao = DateTime.Now;
                    return empresa;
                }
                else
                {
                    // An empty Company table throws here, and the catch below wraps it, so the
                    // caller sees "Erro ao obter dados da empresa: Nenhuma empresa cadastrada no
                    // sistema."
                    throw new Exception("Nenhuma empresa cadastrada no sistema.");
                }
            }
            catch (Exception ex)
            {
                // Every failure, including connection and conversion errors, reaches the caller
                // with the original exception as InnerException.
                throw new Exception($"Erro ao obter dados da empresa: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Limpa o cache dos dados da empresa
        /// </summary>
        public void LimparCache()
        {
            // _ultimaAtualizacao is left as it is, because a null cache alone forces the next
            // ObterDadosEmpresa to query.
            _empresaCache = null;
        }

        /// <summary>
        /// Atualiza o último número NFe/NFCe emitido
        /// </summary>
        public void AtualizarUltimoNumero(bool isNFCe, int numero)
        {
            try
            {
                using var connection = new SqliteConnection($"Data Source={_dbPath}");
                connection.Open();

                using var cmd = connection.CreateCommand();
                // The UPDATE has no WHERE clause, so it sets the column on every Company row.
                cmd.CommandText = isNFCe
                    ? "UPDATE Company SET ultimo_numero_nfce = @numero"
                    : "UPDATE Company SET ultimo_numero_nfe = @numero";

                // The number is bound as a parameter rather than written into the SQL text.
                cmd.Parameters.AddWithValue("@numero", numero);
                cmd.ExecuteNonQuery();

                // Clears the cache shared by all instances, so the next ObterProximoNumero reads
                // the stored value.
                LimparCache(); // Força recarregar dados atualizados
            }
            catch (Exception ex)
            {
                throw new Exception($"Erro ao atualizar último número: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Obtém o próximo número para NFe ou NFCe
        /// </summary>
        public int ObterProximoNumero(bool isNFCe)
        {
            // This can return the cached record, up to five minutes old, when
            // AtualizarUltimoNumero has not run since it was read.
            var empresa = ObterDadosEmpresa();
            // Nothing is stored here: with a last NFCe number of 41 this returns 42 on every call
            // until AtualizarUltimoNumero(true, 42) runs.
            return isNFCe ? empresa.UltimoNumeroNFCe + 1 : empresa.UltimoNumeroNFe + 1;
        }
    }
}
