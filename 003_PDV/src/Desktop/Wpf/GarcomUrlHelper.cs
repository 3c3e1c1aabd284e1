using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;

namespace PDV.Desktop.Wpf;

/// <summary>
/// Utilitários para montar URLs do App Garçom e listar IPs de rede local.
/// Usa GarcomServicoHelper para detecção do serviço (fonte única de verdade).
/// </summary>
internal static class GarcomUrlHelper
{
    /// <summary>Lê a porta do config.json do servidor Garçom. Se o arquivo não existir, retorna 8080.</summary>
    public static int ObterPortaGarcom()
    {
        try
        {
            // The same config.json the installed service uses (GarcomServicoHelper.CaminhoConfig).
            var path = GarcomServicoHelper.CaminhoConfig;
            if (File.Exists(path))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(path));
                // Uses Port only when it is a JSON number; a string such as "8080" falls through
                // to the default. Any read or parse error also gives 8080.
                if (doc.RootElement.TryGetProperty("Port", out var portProp) &&
                    portProp.ValueKind == JsonValueKind.Number)
                    return portProp.GetInt32();
            }
        }
        catch { /* ignora erros de leitura */ }
        return 8080;
    }

    /// <summary>Lista todos os endereços IPv4 de rede local do caixa (exclui loopback e link-local).</summary>
    public static IReadOnlyList<string> ListarIpsLocais()
    {
        var ips = new List<string>();
        try
        {
            foreach (var iface in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Down interfaces and loopback adapters are skipped so only addresses a phone on
                // the network could reach are listed.
                if (iface.OperationalStatus != OperationalStatus.Up) continue;
                if (iface.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;

                foreach (var addr in iface.GetIPProperties().UnicastAddresses)
                {
                    if (EhIpv4Utilizavel(addr.Address))
                        ips.Add(addr.Address.ToString());
                }
            }
        }
        catch { /* falha silenciosa */ }

        // Falls back to loopback so callers always get at least one entry, even when enumeration
        // fails or finds nothing.
        if (ips.Count == 0)
        {
            ips.Add("127.0.0.1");
        }

        return ips
            .Distinct(StringComparer.Ordinal)
            .OrderBy(ip => IPAddress.TryParse(ip, out var parsed) ? ObterPrioridadeIpv4(parsed) : int.MaxValue)
            .ThenBy(ip => ip, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>Mantém apenas IPv4 de rede local e remove endereços não roteáveis para QR.</summary>
    private static bool EhIpv4Utilizavel(IPAddress address)
    {
        if (address.AddressFamily != AddressFamily.InterNetwork) return false;
        if (IPAddress.IsLoopback(address)) return false;

        var bytes = address.GetAddressBytes();
        if (bytes.Length != 4) return false;

        // Exclui APIPA e outros IPs não roteáveis.
        if (bytes[0] == 169 && bytes[1] == 254) return false;
        // A first octet of 0 is not a usable host address.
        if (bytes[0] == 0) return false;

        return true;
    }

    /// <summary>Prioriza rede privada local (192.168.x.x, depois 10.x, depois 172.16-31).</summary>
    private static int ObterPrioridadeIpv4(IPAddress address)
    {
        var bytes = address.GetAddressBytes();

        if (bytes[0] == 192 && bytes[1] == 168) return 0;
        if (bytes[0] == 10) return 1;
        if (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31) return 2;
        // Public or other IPv4 addresses sort after all private ranges.
        return 3;
    }

    /// <summary>Monta a URL completa (ex.: http://192.168.1.10:8080/).</summary>
    public static string MontarUrl(string ip, int? porta = null) =>
        $"http://{ip}:{porta ?? ObterPortaGarcom()}/";

    /// <summary>Verifica se o serviço está instalado via GarcomServicoHelper.</summary>
    public static bool ServicoGarcomInstalado() =>
        GarcomServicoHelper.ObterEstado() != GarcomServicoEstado.NaoInstalado;
}
