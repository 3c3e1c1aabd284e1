/*
 * Base URL and token pair for the API; IsValid requires both to be non-empty.
 */
using Microsoft.Extensions.Options;

namespace PDV.Core.Infrastructure.Configuration;

public class ApiSettings
{
    public string BaseUrl { get; set; } = string.Empty;
    public string Token { get; set; } = string.Empty;

    public bool IsValid() => !string.IsNullOrEmpty(BaseUrl) && !string.IsNullOrEmpty(Token);
}
