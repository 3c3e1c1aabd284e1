/*
 * Shapes for listing tables: MesaDto carries a table and the summaries of its order records.
 * ComandaResumoDto holds per-record totals and an item count without the item lines themselves.
 */
using System.Collections.Generic;

namespace PDV.Garcom
{
    public class MesaDto
    {
        public int Id { get; set; }
        public string Nome { get; set; } = "";
        /// <summary>
        /// Ocupada is an integer, not a boolean, so callers compare it against the source's codes.
        /// </summary>
        public int Ocupada { get; set; }
        public List<ComandaResumoDto> Comandas { get; set; } = new();
    }

    public class ComandaResumoDto
    {
        public int Id { get; set; }
        public string? ComandaNumero { get; set; }
        public string? ClienteNome { get; set; }
        public decimal Total { get; set; }
        public int ConfirmaMesa { get; set; }

        public int ItensCount { get; set; }
        public decimal Subtotal { get; set; }
        public decimal Taxa { get; set; }
        public decimal PercentualTaxa { get; set; }
        public bool TaxaAtiva { get; set; }
        public decimal TotalLiquido { get; set; }
        /// <summary>
        /// AbertoEm is nullable text and is not parsed here.
        /// </summary>
        public string? AbertoEm { get; set; }
    }
}
