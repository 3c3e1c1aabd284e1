/*
 * Plain data holders for a payment record. SitefTransacaoData carries the payment id, status,
 * message and creation time, and SitefPaymentData nests card details: authorization code, NSU,
 * brand, operator, date and the ViaCliente and ViaCaixa texts.
 */
namespace PDV.Core.Infrastructure.External.Integrations.Tef
{
    public class SitefTransacaoData
    {
        public int PaymentUniqueid { get; set; }
        public string PaymentMessage { get; set; } = "";
        public string CreatedAt { get; set; } = "";
        public int PaymentStatus { get; set; }
        public SitefPaymentData? PaymentData { get; set; }
    }

    public class SitefPaymentData
    {
        public string AuthorizationCode { get; set; } = "";
        public string NSU { get; set; } = "";
        public string Brand { get; set; } = "";
        public string Operadora { get; set; } = "";
        public string DataHora { get; set; } = "";
        public string ViaCliente { get; set; } = "";
        public string ViaCaixa { get; set; } = "";
    }
}
