using System.Globalization;
using System.Text.Json;

namespace SNGPC.Lib;

/// <summary>
/// Leitura das respostas JSON da API SNGPC. Um texto que não é JSON, ou sem o campo, dá false.
/// </summary>
public static class SngpcApiClient
{
    internal const string CampoHash = "hashIdentificacao";
    internal const string CampoDataFimValidada = "dataFimUltimaMovimentacaoValidada";

    /// <summary>
    /// O hash que a Anvisa deu ao arquivo, na resposta do envio ou da consulta.
    /// </summary>
    public static bool TryExtractFileHash(string? responseBody, out string hash)
    {
        hash = LerCampo(responseBody, CampoHash) ?? string.Empty;
        return hash.Length > 0;
    }

    /// <summary>
    /// A data fim do último período de movimentação validado: na consulta de um arquivo aceito, a
    /// do próprio arquivo; num envio recusado por não seguir esse período, a que a Anvisa já tem.
    /// </summary>
    public static bool TryParseLastValidatedMovementEndDate(string? responseBody, out DateTime date)
        => DateTime.TryParseExact(LerCampo(responseBody, CampoDataFimValidada), "yyyy-MM-dd",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out date);

    internal static string? LerCampo(string? json, string campo)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var documento = JsonDocument.Parse(json);
            return documento.RootElement.ValueKind == JsonValueKind.Object &&
                   documento.RootElement.TryGetProperty(campo, out var valor) &&
                   valor.ValueKind == JsonValueKind.String
                ? valor.GetString()
                : null;
        }
        catch (JsonException) { return null; }
    }
}
