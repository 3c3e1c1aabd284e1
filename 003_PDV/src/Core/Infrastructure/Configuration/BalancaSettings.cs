/*
 * Serial-port defaults for the scale: port, baud rate, read timeout and retry count, matching the
 * Balanca defaults in the settings JSON.
 */
using Microsoft.Extensions.Options;

namespace PDV.Core.Infrastructure.Configuration;

public class BalancaSettings
{
    public string PortaPadrao { get; set; } = "COM1";
    public int BaudRatePadrao { get; set; } = 9600;
    public int TimeoutLeitura { get; set; } = 3000;
    public int RetryCount { get; set; } = 3;
}
