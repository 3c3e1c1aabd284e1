/*
 * Certificate file path and password; IsValid only checks that both strings are non-empty, not
 * that the file exists.
 */
using Microsoft.Extensions.Options;
using System.IO;

namespace PDV.Core.Infrastructure.Configuration;

public class CertificateSettings
{
    public string Path { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;

    public bool IsValid() => !string.IsNullOrEmpty(Path) && !string.IsNullOrEmpty(Password);
}
