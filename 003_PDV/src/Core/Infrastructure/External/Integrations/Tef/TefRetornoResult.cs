using System;

namespace PDV.Integrations.Tef
{
    /// <summary>
    /// Resultado de uma transação de cartão. CodigoRetorno: 0 ok; -1 não configurado; -3 não
    /// suportado; -5 tempo esgotado; -6 cancelado; -100 exceção.
    /// </summary>
    public class TefRetornoResult
    {
        public bool Sucesso { get; set; }

        public string Mensagem { get; set; } = "";

        public int CodigoRetorno { get; set; }

        public string CodigoAutorizacao { get; set; } = "";

        public string NsuHost { get; set; } = "";

        /// <summary>
        /// No SuperTEF, o id único do pagamento.
        /// </summary>
        public string NsuLocal { get; set; } = "";

        public string Bandeira { get; set; } = "";

        public string UltimosDigitos { get; set; } = "";

        public DateTime DataHoraTransacao { get; set; }

        /// <summary>
        /// JSON do pagamento SuperTEF ou os dados do SiTef.
        /// </summary>
        public string DadosAdicionais { get; set; } = "";
    }
}
