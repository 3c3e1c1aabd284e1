using System;
using PDV.Core.Domain.Entities;

namespace PDV.Desktop.Forms.Mesas
{
    /// <summary>Fatura progressiva (pagamento parcial) guardada dentro do JSON da comanda.</summary>
    public class FaturaParcial
    {
        /// <summary>
        /// Recorded per partial payment; ValorPago is kept as its own field beside the product and
        /// fee parts.
        /// </summary>
        public DateTime Data { get; set; }
        public decimal ValorPago { get; set; }
        public decimal ValorProdutos { get; set; }
        public decimal ValorTaxa { get; set; }
        public string FormaPagamento { get; set; } = "";
    }
}
