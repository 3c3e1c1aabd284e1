/*
 * Holds the outcome of a print run: two flags, printer name lists for successes and failures, and
 * a message. Init-only setters fix the properties once built, though the list contents stay
 * mutable.
 */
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
        public List<string> Impressos { get; init; } = new();
        public List<string> Falhas { get; init; } = new();
        public string Mensagem { get; init; } = "";
    }
}
