/*
 * Holds a payment form name and an amount, both set by the constructor. ToString prints them as
 * "form: amount" in the current culture's currency format, not the fixed pt-BR formatting used by
 * the orçamento classes.
 */
using Newtonsoft.Json;

namespace PDV.Core.Domain.Entities
{
    /// <summary>
    /// Representa um pagamento individual em um pagamento múltiplo.
    /// </summary>
    public class PagamentoItem
    {
        public string FormaPagamento { get; set; }
        public decimal Valor { get; set; }

        public PagamentoItem(string formaPagamento, decimal valor)
        {
            FormaPagamento = formaPagamento;
            Valor = valor;
        }

        public override string ToString()
        {
            return $"{FormaPagamento}: {Valor:C}";
        }
    }
}
