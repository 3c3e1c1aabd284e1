/*
 * Optional search criteria for NFe listings; every field is nullable, so any subset can stay
 * unset.
 */
using System;

namespace PDV.Core.Domain.Entities
{
    public class NfeFiltro
    {
        public DateTime? DataInicial { get; set; }
        public DateTime? DataFinal { get; set; }
        public string? Status { get; set; }
        public int? Numero { get; set; }
        public string? Cliente { get; set; }
    }
}
