/*
 * Holds one electronic (TEF) payment for a coupon: the payment's unique id, status, message and
 * creation text, plus the order and payment data kept as serialized JSON strings.
 */
using System;

namespace PDV.Core.Domain.Entities
{
    /// <summary>
    /// Transação TEF (pagamento eletrônico).
    /// PaymentOrderJson e PaymentDataJson guardam os dados serializados do pagamento.
    /// </summary>
    public class TefTransacao
    {
        public int    Id               { get; set; }
        public int    CupomId          { get; set; }
        public int?   CupomPagamentoId { get; set; }
        public int    PaymentUniqueid  { get; set; }
        public int    PaymentStatus    { get; set; }
        public string PaymentMessage   { get; set; } = "";
        public string PaymentCreatedAt { get; set; } = "";

        public string PaymentOrderJson { get; set; } = "";

        public string PaymentDataJson  { get; set; } = "";

        /// <summary>
        /// Set to local time when the object is built, unless it is overwritten afterwards.
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.Now;
    }
}
