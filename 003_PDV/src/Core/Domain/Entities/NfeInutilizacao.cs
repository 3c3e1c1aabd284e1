/*
 * Data record for a numbering range from NumeroInicial to NumeroFinal in one Serie, with a
 * justification text and nullable protocol and status fields.
 */
using System;

namespace PDV.Core.Domain.Entities
{
    public class NfeInutilizacao
    {
        public int Id { get; set; }
        public int Serie { get; set; }
        public int NumeroInicial { get; set; }
        public int NumeroFinal { get; set; }
        public string Justificativa { get; set; } = string.Empty;
        /// <summary>
        /// Ambiente starts at 2 and Enviado at "N"; Data takes the local clock when the object is
        /// built.
        /// </summary>
        public int Ambiente { get; set; } = 2;
        public string? Protocolo { get; set; }
        public int? CodigoStatus { get; set; }
        public string? MotivoStatus { get; set; }
        public DateTime Data { get; set; } = DateTime.Now;
        public string? CaminhoXml { get; set; }
        public string Enviado { get; set; } = "N";
    }
}
