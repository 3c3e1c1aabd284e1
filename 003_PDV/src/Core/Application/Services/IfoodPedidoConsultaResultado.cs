/*
 * Holds an order query result: a total count, a list of order strings and a message text.
 */
using System.Text.Json;

namespace PDV.Core.Application.Services;

public sealed class IfoodPedidoConsultaResultado
{
    public int TotalPedidos { get; set; }
    public List<string> Pedidos { get; set; } = new();
    public string Mensagem { get; set; } = string.Empty;
}
