using Microsoft.Extensions.Hosting;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PDV.Garcom
{
    public sealed class ResultadoImpressaoGarcom
    {
        public bool Ok { get; init; }
        public bool Impresso { get; init; }
        /// <summary>
        /// Lists have no initialiser, so they are null unless set when the object is built.
        /// </summary>
        public List<string> Impressos { get; init; }
        public List<string> Falhas { get; init; }
        public string Mensagem { get; init; } = "";
    }
}
