/*
 * Holds an iFood merchant status: an open flag, a status text that starts as "Não consultado", and
 * a message.
 */
using System.Text.Json;

namespace PDV.Core.Application.Services;

public sealed class IfoodMerchantStatusResult
{
    public bool EstaAberta { get; set; }
    public string Status { get; set; } = "Não consultado";
    public string Mensagem { get; set; } = string.Empty;
}
