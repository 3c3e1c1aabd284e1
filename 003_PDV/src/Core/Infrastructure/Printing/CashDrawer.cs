using System.IO.Ports;
using Microsoft.Extensions.Configuration;

namespace PDV.Core.Infrastructure.Printing;

/// <summary>
/// Comandos ESC/POS para pulso na gaveta de dinheiro (impressoras térmicas / driver RAW).
/// Varia bastante entre marcas (Epson vs Elgin): configure o tipo em appsettings (Gaveta:TipoComando).
/// </summary>
public enum CashDrawerKickType
{
    /// <summary>ESC v 180 — comum em Elgin e várias impressoras nacionais.</summary>
    Elgin = 1,

    /// <summary>Não envia bytes (algumas MP-4200 configuradas para não usar gaveta aqui).</summary>
    None = 2,

    /// <summary>ESC p — modelo curto.</summary>
    EpsonShort = 3,

    /// <summary>ESC p 48 50 250 — padrão ESC/POS (0x30, 0x32, 0xFA).</summary>
    EscPosStandard = 4
}

/// <summary>
/// Builds and sends the drawer pulse; every send path returns or throws without writing when the
/// command is empty.
/// </summary>
public static class CashDrawer
{
    /// <summary>
    /// Any value outside the enum falls through to the same five bytes as EscPosStandard, so this
    /// never throws.
    /// </summary>
    public static byte[] BuildKickCommand(CashDrawerKickType type)
    {
        return type switch
        {
            CashDrawerKickType.Elgin => new byte[] { 0x1B, 0x76, 0xB4 },
            CashDrawerKickType.None => Array.Empty<byte>(),
            CashDrawerKickType.EpsonShort => new byte[] { 0x1B, (byte)'p' },
            CashDrawerKickType.EscPosStandard =>
                new byte[] { 0x1B, (byte)'p', 0x30, 0x32, 0xFA },
            _ => new byte[] { 0x1B, (byte)'p', 0x30, 0x32, 0xFA }
        };
    }

    /// <summary>
    /// Abre a gaveta conforme a seção <c>Gaveta</c> em <c>appsettings</c>:
    /// <c>Via</c> = Impressora (spooler RAW na impressora fiscal) ou Serial (COM dedicada).
    /// </summary>
    public static void OpenManualFromConfiguration(IConfiguration configuration)
    {
        // Checked first because the section lookup below would otherwise fail with a less specific
        // exception.
        if (configuration is null)
        {
            throw new ArgumentNullException(nameof(configuration));
        }

        var section = configuration.GetSection("Gaveta");
        // A missing Habilitada key counts as enabled; only an explicit false stops the pulse.
        if (!section.GetValue("Habilitada", true))
        {
            throw new InvalidOperationException(
                "Abertura da gaveta está desabilitada em Configurações (Gaveta:Habilitada).");
        }

        // The configured number is clamped to 1..4 before the cast, e.g. 0 becomes Elgin and 9
        // becomes EscPosStandard, so the switch always gets a named value. A missing key means 4.
        var kind = (CashDrawerKickType)Math.Clamp(section.GetValue("TipoComando", 4), 1, 4);
        var bytes = BuildKickCommand(kind);
        // Type 2 yields no bytes; this is a manual open, so it fails loudly instead of silently
        // doing nothing as PulseSerial and PulseStream do.
        if (bytes.Length == 0)
        {
            throw new InvalidOperationException(
                "Tipo de gaveta 2 (sem pulso) não envia comando. Altere para 1, 3 ou 4 em Configurações.");
        }

        var via = (section["Via"] ?? "").Trim();
        // An empty or blank Via falls back to the older boolean key, and to the printer when
        // neither is set.
        if (string.IsNullOrEmpty(via))
        {
            // Compatibilidade: antes usava AbrirViaImpressoraTermica
            var legado = section["AbrirViaImpressoraTermica"];
            // Only the presence of the key is tested here; its value is then read as a bool
            // defaulting to true.
            if (legado is not null)
            {
                via = section.GetValue("AbrirViaImpressoraTermica", true) ? "Impressora" : "Serial";
            }
            else
            {
                via = "Impressora";
            }
        }

        // Any Via other than "Impressora" (case-insensitive), including typos, takes the serial
        // path.
        if (via.Equals("Impressora", StringComparison.OrdinalIgnoreCase))
        {
            var printer = configuration["Fiscal:NomeImpressora"]?.Trim() ?? "";
            // "PDF" is rejected because raw drawer bytes only make sense on a physical receipt
            // printer.
            if (string.IsNullOrEmpty(printer) || printer.Equals("PDF", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    "Gaveta pela impressora: em Fiscal, escolha a impressora térmica do cupom (USB/rede). " +
                    "Se não houver impressora, use em Configurações o modo «Porta COM dedicada».");
            }

            // A false return is turned into an exception so callers see one failure type for both
            // paths.
            if (!RawPrinterHelper.EnviarParaImpressora(printer, bytes))
            {
                throw new InvalidOperationException(
                    $"Não foi possível enviar o pulso da gaveta para '{printer}'.");
            }

            return;
        }

        // A blank port name defaults to COM1 and a missing BaudRate to 9600.
        var porta = section["PortaPadrao"]?.Trim();
        if (string.IsNullOrEmpty(porta))
        {
            porta = "COM1";
        }

        var baud = section.GetValue("BaudRate", 9600);
        // Disposing the port at the end of the method closes it, so the COM port is held only for
        // this single write.
        using var serial = new SerialPort(porta, baud, Parity.None, 8, StopBits.One)
        {
            WriteTimeout = 3000,
            ReadTimeout = 3000
        };

        // Open throws if the port is missing or already in use by another process; that exception
        // is not caught here.
        serial.Open();
        serial.Write(bytes, 0, bytes.Length);
    }

    /// <summary>
    /// Pulso na gaveta ligada por cabo RJ11/RJ12 à impressora (ex.: Elgin MP-4200 TH+).
    /// </summary>
    /// <param name="portName">Ex.: COM3, COM1.</param>
    public static void PulseSerial(string portName, CashDrawerKickType type = CashDrawerKickType.EscPosStandard, int baudRate = 9600)
    {
        // Unlike the configuration path, type None returns quietly without opening the port.
        var bytes = BuildKickCommand(type);
        if (bytes.Length == 0)
        {
            return;
        }

        using var port = new SerialPort(portName, baudRate, Parity.None, 8, StopBits.One)
        {
            WriteTimeout = 3000
        };
        port.Open();
        port.Write(bytes, 0, bytes.Length);
    }

    /// <summary>Escreve em qualquer stream aberto (rede, arquivo).</summary>
    public static void PulseStream(Stream outputStream, CashDrawerKickType type = CashDrawerKickType.EscPosStandard)
    {
        // The stream is neither opened nor disposed here; the caller owns its lifetime.
        var bytes = BuildKickCommand(type);
        if (bytes.Length == 0)
        {
            return;
        }

        outputStream.Write(bytes, 0, bytes.Length);
        // Flushed so buffered bytes reach the device before the caller goes on.
        outputStream.Flush();
    }
}
