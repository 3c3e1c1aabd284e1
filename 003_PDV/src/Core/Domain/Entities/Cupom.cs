/*
 * Models a sale receipt with its item and payment lists, both initialized empty so they are not
 * null on a new instance; totals are derived from the items by RecalcularTotais.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace PDV.Core.Domain.Entities
{
    /// <summary>
    /// Entidade principal da NFC-e. Corresponde à tabela 'cupons'.
    /// Contém os totais da nota e relaciona-se com itens e pagamentos.
    /// </summary>
    public class Cupom
    {
        public int Id { get; set; }
        public string NumeroCupom { get; set; }
        public DateTime DataVenda { get; set; } = DateTime.Now;
        public decimal Subtotal { get; set; }
        public decimal Total { get; set; }
        public string Status { get; set; } = "FINALIZADA";
        public int? ClienteId { get; set; }
        public int? EmitenteId { get; set; }
        public int? CaixaId { get; set; }
        public int? UsuarioId { get; set; }
        public string CpfCnpjConsumidor { get; set; }

        /// <summary>
        /// Sums each item's Subtotal and assigns the same value to both Subtotal and Total, so no
        /// discount or surcharge is applied; with no items both become 0. Item subtotals must be
        /// current before calling.
        /// </summary>
        public void RecalcularTotais()
        {
            decimal total = 0m;
            foreach (var item in Itens)
            {
                total += item.Subtotal;
            }
            Subtotal = total;
            Total = total;
        }

        [JsonProperty("itens")]
        public List<CupomItem> Itens { get; set; } = new List<CupomItem>();

        [JsonProperty("pagamentos")]
        public List<CupomPagamento> Pagamentos { get; set; } = new List<CupomPagamento>();
    }
}
