using Microsoft.Data.Sqlite;
using PDV.Core.Domain;
using System.Data.Common;

namespace PDV.Core.Infrastructure.Data
{
    public partial class DatabaseHelper
    {
        /// <summary>
        /// Set once in the constructor and also returned by GetConnectionString.
        /// </summary>
        public readonly string _connectionString;

        private const int ProdutoSyncBatchSize = 250;
        private const string FormatoDataAuditoria = "yyyy-MM-dd HH:mm:ss";

        private const string ColunasAuditoria = @"
                SELECT id, uuid, tipo, descricao, caixa_id, usuario_id, usuario_nome, autorizacao, motivo, referencia,
                       produto_id, produto_nome, quantidade, valor, valor_anterior, dados_json, terminal, ocorrido_em, tentativas, enviado
                FROM auditoria";

        /// <summary>
        /// Nunca retorna NULL; casa DOC digitado em formatos variados
        /// (com ou sem pontuacao).
        /// </summary>
        private const string SqlDocNormalizado = "REPLACE(REPLACE(REPLACE(REPLACE(COALESCE(cpf_cnpj,''), '.', ''), '-', ''), '/', ''), ' ', '')";
        /// <summary>
        /// Strips parentheses, dashes, spaces and dots from telefone, and COALESCE makes a missing
        /// value an empty string, so "(11) 9876-5432" compares as "1198765432".
        /// </summary>
        private const string SqlTelNormalizado = "REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(COALESCE(telefone,''), '(', ''), ')', ''), '-', ''), ' ', ''), '.', '')";
        public const string GarcomFinalizacaoPendente   = "PENDENTE";
        public const string GarcomFinalizacaoProcessando = "PROCESSANDO";
        public const string GarcomFinalizacaoProcessada  = "PROCESSADA";
        public const string GarcomFinalizacaoErro        = "ERRO";

        /// <summary>Comandas de cartao usam faixa fixa 001..1000.</summary>
        public const int MaiorNumeroCartaoComanda = 1000;

        /// <summary>Comandas fixas de mesa comecam em 1001.</summary>
        public const int PrimeiroNumeroComandaMesa = 1001;

        private const string FormatoDataHoraNfe = "yyyy-MM-dd HH:mm:ss";

        /// <summary>
        /// NULLIF turns empty strings into NULL so COALESCE falls back from the note's own
        /// recipient to the client's razao_social, then nome_fantasia; LEFT JOIN keeps notes that
        /// have no matching client.
        /// </summary>
        private const string SqlSelectNfe = @"
            SELECT n.*,
                COALESCE(NULLIF(n.dest_nome, ''), NULLIF(c.razao_social, ''), c.nome_fantasia) AS cliente_nome,
                COALESCE(NULLIF(n.dest_cpf_cnpj, ''), c.cpf_cnpj) AS cliente_cpf_cnpj
            FROM nfe n
            LEFT JOIN clientes c ON c.id = n.cliente_id";

        public DatabaseHelper(string dbNameOrPath)
        {
            // Default Timeout of 30 seconds applies to commands run on connections built from this
            // string.
            _connectionString = $"Data Source={dbNameOrPath};Default Timeout=30";
        }

        public string GetConnectionString() => _connectionString;

        /// <summary>Abre a conexao e aplica os PRAGMAs de producao.</summary>
        internal SqliteConnection Conn()
        {
            var con = new SqliteConnection(_connectionString);
            con.Open();
            SqlitePragmas.AplicarProducao(con);
            return con;
        }
	}
}
