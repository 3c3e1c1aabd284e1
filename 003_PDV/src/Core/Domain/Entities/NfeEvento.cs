/*
 * Plain data record for one event linked to an NFe through NfeId, with nullable protocol, status
 * and XML path fields.
 */
using System;

namespace PDV.Core.Domain.Entities
{
    public class NfeEvento
    {
        public int Id { get; set; }
        public int NfeId { get; set; }
        /// <summary>
        /// A new event defaults to type "CANCELAMENTO", sequence 1 and Enviado "N".
        /// </summary>
        public string Tipo { get; set; } = "CANCELAMENTO";
        public int Sequencia { get; set; } = 1;
        public string? Protocolo { get; set; }
        public int? CodigoStatus { get; set; }
        public string? MotivoStatus { get; set; }
        public string Texto { get; set; } = string.Empty;
        public DateTime DataEvento { get; set; } = DateTime.Now;
        public string? CaminhoXml { get; set; }
        public string Enviado { get; set; } = "N";
    }
}
