using System.Collections.Generic;

namespace PDV.Core.Infrastructure.Configuration
{
    /// <summary>
    /// Configurações do TEF (Transferência Eletrônica de Fundos)
    /// </summary>
    public class TefSettings
    {
        /// <summary>
        /// Indica se o TEF está habilitado
        /// </summary>
        public bool Habilitado { get; set; } = false;

        /// <summary>
        /// Provedor TEF: "Stub" (mock) ou "SuperTef" (API real)
        /// </summary>
        public string Provider { get; set; } = "Stub";

        /// <summary>
        /// Timeout da transação em segundos
        /// </summary>
        public int TimeoutTransacao { get; set; } = 120;

        /// <summary>
        /// Formas de pagamento que acionam o fluxo TEF
        /// </summary>
        public List<string> FormasTef { get; set; } = new List<string> { "TEF POS" };

        /// <summary>
        /// Configurações específicas do SuperTef
        /// </summary>
        public SuperTefSettings SuperTef { get; set; } = new SuperTefSettings();
    }

    /// <summary>
    /// Configurações da API SuperTef
    /// </summary>
    public class SuperTefSettings
    {
        /// <summary>
        /// URL base da API SuperTef
        /// </summary>
        public string BaseUrl { get; set; } = "https://api.supertef.com.br/api";

        /// <summary>
        /// Token de autenticação (Bearer)
        /// </summary>
        public string Token { get; set; } = "";

        /// <summary>
        /// Chave do cliente (chave)
        /// </summary>
        public string ClienteChave { get; set; } = "";

        /// <summary>
        /// ID da POS
        /// </summary>
        public int PosId { get; set; } = 0;
    }
}
