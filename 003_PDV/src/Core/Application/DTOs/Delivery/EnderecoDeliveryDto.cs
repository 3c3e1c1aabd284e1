/*
 * Delivery address that comes either from the API, with a positive id, or is built from the
 * customer record with id 0. FromCliente turns a customer into an address, uses
 * ResolverBairroPorNome to match the free-text neighbourhood against the fee list for the fee and
 * neighbourhood id, and fills Info with the full formatted address. Resumo and ResumoExibicao
 * build list labels, and MesmoEndereco checks two addresses for sameness by street and number.
 */
using Newtonsoft.Json;
using PDV.Core.Domain.Entities;
using PDV.Core.Shared;

namespace PDV.Core.Application.DTOs.Delivery;

/// <summary>
/// Endereço de entrega (API ou cadastro do cliente).
/// </summary>
public class EnderecoDeliveryDto
{
    [JsonProperty("id")]
    public int Id { get; set; }
    [JsonProperty("rua")]
    public string Rua { get; set; } = "";
    [JsonProperty("numero")]
    public string Numero { get; set; } = "";
    [JsonProperty("referencia")]
    public string Referencia { get; set; } = "";
    [JsonProperty("tipo")]
    public string Tipo { get; set; } = "";
    [JsonProperty("bairro_id")]
    public int? BairroId { get; set; }
    [JsonProperty("info")]
    public string Info { get; set; } = "";
    [JsonProperty("valor_entrega")]
    public decimal ValorEntrega { get; set; }

    /// <summary>
    /// True for the address made by FromCliente, which sets Id to 0.
    /// </summary>
    public bool EhCadastroCliente => Id <= 0;

    /// <summary>
    /// Info wins when filled; otherwise the label is "street, number".
    /// </summary>
    public string Resumo =>
        string.IsNullOrWhiteSpace(Info)
            ? Rua + ", " + Numero
            : Info;

    /// <summary>Rótulo na lista do painel (endereço do cadastro = id 0).</summary>
    public string ResumoExibicao => EhCadastroCliente ? "Cadastro — " + Resumo : Resumo;

    /// <summary>Cliente tem endereço, rua ou número preenchidos.</summary>
    public static bool ClientePossuiEndereco(Cliente? c)
    {
        if (c == null) return false;
        if (!string.IsNullOrWhiteSpace(c.Endereco)) return true;
        return !string.IsNullOrWhiteSpace(c.Rua) || !string.IsNullOrWhiteSpace(c.Numero);
    }

    /// <summary>
    /// Returns null when the customer has no address data. City and state passed in take
    /// precedence; only when null does the method fall back to the customer's linked city.
    /// </summary>
    public static EnderecoDeliveryDto? FromCliente(
        Cliente? c,
        IReadOnlyList<BairroDeliveryDto> bairros,
        string? cidadeNome = null,
        string? uf = null)
    {
        if (!ClientePossuiEndereco(c)) return null;

        cidadeNome ??= c!.Cidade?.Nome;
        uf ??= c!.Cidade?.Uf;

        var rua = (c!.Rua ?? "").Trim();
        var numero = (c.Numero ?? "").Trim();
        // Missing complement gives an empty reference, not null.
        var referencia = c.Complemento?.ToString()?.Trim() ?? "";
        var bairroTexto = (c.Bairro ?? "").Trim();
        var bairro = ResolverBairroPorNome(bairroTexto, bairros);
        // With no neighbourhood match the fee is 0 and BairroId stays null.
        var valorEntrega = bairro?.ValorEntrega ?? 0m;

        var info = ClienteFormatacao.MontarEnderecoCompleto(
            rua, numero, bairroTexto, c.Cep, cidadeNome, uf, referencia);

        return new EnderecoDeliveryDto
        {
            Id = 0,
            Rua = rua,
            Numero = numero,
            Referencia = referencia,
            Tipo = "casa",
            BairroId = bairro?.Id,
            ValorEntrega = valorEntrega,
            Info = info
        };
    }

    /// <summary>
    /// Exact trimmed, case-insensitive name match comes first. Otherwise the first entry whose Info
    /// contains the given name, or whose name is contained in the given name, is taken; &amp;&amp;
    /// binds tighter than ||, so each pair is one alternative. Example: "Centro Norte" matches an
    /// entry named "Centro" through the second test. Empty input or an empty list gives null.
    /// </summary>
    public static BairroDeliveryDto? ResolverBairroPorNome(string? nomeBairro, IReadOnlyList<BairroDeliveryDto> bairros)
    {
        if (string.IsNullOrWhiteSpace(nomeBairro) || bairros.Count == 0) return null;
        nomeBairro = nomeBairro.Trim();
        var found = bairros.FirstOrDefault(b =>
            string.Equals(b.Nome?.Trim(), nomeBairro, StringComparison.OrdinalIgnoreCase));
        if (found != null) return found;
        return bairros.FirstOrDefault(b =>
            !string.IsNullOrWhiteSpace(b.Info)
            && b.Info.Contains(nomeBairro, StringComparison.OrdinalIgnoreCase)
            || !string.IsNullOrWhiteSpace(b.Nome)
            && nomeBairro.Contains(b.Nome.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Only street and number are compared, trimmed and ignoring case; neighbourhood, reference and
    /// id do not count.
    /// </summary>
    public bool MesmoEndereco(EnderecoDeliveryDto outro) =>
        string.Equals(Asp(Rua), Asp(outro.Rua), StringComparison.OrdinalIgnoreCase)
        && string.Equals(Asp(Numero), Asp(outro.Numero), StringComparison.OrdinalIgnoreCase);

    internal static string Asp(string? s) => (s ?? "").Trim();
}
