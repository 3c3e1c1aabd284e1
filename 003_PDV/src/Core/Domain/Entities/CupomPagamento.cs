using System;

namespace PDV.Core.Domain.Entities
{
    /// <summary>
    /// Representa um pagamento registrado em um cupom fiscal.
    /// </summary>
    public class CupomPagamento
    {
        /// <summary>
        /// One payment line; several per receipt allow split payment.
        /// </summary>
        public int Id { get; set; }
        public int CupomId { get; set; }
        public string TipoPagamentoId { get; set; } // ID do PagamentoCode.Id
        public decimal ValorTotal { get; set; } // Valor do pagamento
        /// <summary>
        /// Troco is stored, not computed here, so it is not kept in step with ValorPago minus
        /// ValorTotal.
        /// </summary>
        public decimal ValorPago { get; set; } // Valor efetivo recebido (pode ser maior que valor_total para dinheiro)
        public decimal Troco { get; set; } // Troco calculado
        public string CodigoAutorizacao { get; set; } // Código de autorização TEF (para pagamentos via cartão)
        public string NsuHost { get; set; } // NSU do host (TEF)
        public string NsuLocal { get; set; } // NSU local (TEF)
        public string Bandeira { get; set; } // Bandeira do cartão (TEF)
        public string UltimosDigitos { get; set; } // Últimos 4 dígitos do cartão (TEF)
        public int? PaymentUniqueid { get; set; } // ID retornado pela API TEF
        /// <summary>
        /// Null for any payment that is not on credit terms.
        /// </summary>
        public DateTime? Vencimento { get; set; } // Preenchido apenas para pagamento a prazo
    }
}
