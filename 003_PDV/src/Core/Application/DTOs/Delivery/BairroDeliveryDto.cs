/*
 * Delivery neighbourhood with its delivery fee, read from snake_case JSON keys.
 */
using Newtonsoft.Json;

namespace PDV.Core.Application.DTOs.Delivery;

public class BairroDeliveryDto
{
    [JsonProperty("id")]
    public int Id { get; set; }

    [JsonProperty("nome")]
    public string Nome { get; set; } = "";

    [JsonProperty("valor_entrega")]
    public decimal ValorEntrega { get; set; }

    [JsonProperty("info")]
    public string Info { get; set; } = "";

    /// <summary>
    /// Label for lists: Info when it has text, otherwise name and fee, e.g. "Centro" with fee 5
    /// gives "Centro - R$ 5,00" under pt-BR culture.
    /// </summary>
    public string Exibicao =>
        string.IsNullOrWhiteSpace(Info)
            ? $"{Nome} - R$ {ValorEntrega:N2}"
            : Info;
}
