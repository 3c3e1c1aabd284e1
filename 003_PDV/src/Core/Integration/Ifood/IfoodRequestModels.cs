/*
 * Plain shapes for iFood JSON: an order item, and an acknowledgement request whose event list
 * starts empty and whose entries default their status to "ACKNOWLEDGED", with JsonPropertyName
 * setting the lowercase names used in the JSON.
 */
using System.Text.Json.Serialization;

namespace PDV.Core.Integration.Ifood;

public sealed class IfoodOrderItem
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("quantity")]
    public int Quantity { get; set; }

    [JsonPropertyName("price")]
    public decimal Price { get; set; }
}

public sealed class IfoodEventAcknowledgementRequest
{
    /// <summary>
    /// Starts as an empty list, so a new request serializes this as an empty array rather than
    /// null.
    /// </summary>
    [JsonPropertyName("events")]
    public List<IfoodEventAcknowledgement> Events { get; set; } = new();
}

public sealed class IfoodEventAcknowledgement
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    /// <summary>
    /// The default lets a caller set only Id; any value assigned replaces it.
    /// </summary>
    [JsonPropertyName("status")]
    public string Status { get; set; } = "ACKNOWLEDGED";
}
