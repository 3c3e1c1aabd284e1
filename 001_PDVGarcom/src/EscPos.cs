/*
 * Builds a raw ESC/POS byte stream for thermal printers and sends it to a named Windows printer
 * through the spooler. EscPos collects command bytes and encoded text in one buffer. Each
 * formatting method appends its sequence and returns the same instance, so calls chain, and a
 * style applies to all text appended after it until changed. Imprimir passes the finished buffer
 * to RawPrinterHelper, which opens the printer, starts a RAW document and page, writes the bytes
 * from unmanaged memory and then closes everything.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace PDV.Garcom;

public class EscPos
{
    private static readonly byte ESC = 0x1B;
    private static readonly byte GS = 0x1D;
    private static readonly byte LF = 0x0A;

    /// <summary>
    /// COLUNAS_80MM is the default width for LinhaCentro and Separador; pass COLUNAS_58MM
    /// explicitly when laying out for the narrower paper.
    /// </summary>
    public const int COLUNAS_80MM = 48;
    public const int COLUNAS_58MM = 32;

    private readonly List<byte> _buffer = new();

    public EscPos()
    {
        // Every buffer starts with the ESC/POS initialize command, clearing styles left from a
        // previous job before any text.
        _buffer.AddRange(new byte[] { ESC, 0x40 });
    }

    public EscPos AlinhoCentro()
    {
        _buffer.AddRange(new byte[] { ESC, 0x61, 0x01 });
        return this;
    }

    public EscPos AlinhoEsquerda()
    {
        _buffer.AddRange(new byte[] { ESC, 0x61, 0x00 });
        return this;
    }

    public EscPos NegritoOn()
    {
        _buffer.AddRange(new byte[] { ESC, 0x45, 0x01 });
        return this;
    }

    public EscPos NegritoOff()
    {
        _buffer.AddRange(new byte[] { ESC, 0x45, 0x00 });
        return this;
    }

    public EscPos FonteNormal()
    {
        // This writes both the size command used by FonteDupla and FonteDuplaAltura and the font
        // command used by FontePequena, each with argument 0, so it undoes all three.
        _buffer.AddRange(new byte[] { GS, 0x21, 0x00, ESC, 0x4D, 0x00 });
        return this;
    }

    public EscPos FonteDuplaAltura()
    {
        _buffer.AddRange(new byte[] { GS, 0x21, 0x01 });
        return this;
    }

    public EscPos FonteDupla()
    {
        _buffer.AddRange(new byte[] { GS, 0x21, 0x11 });
        return this;
    }

    public EscPos FontePequena()
    {
        _buffer.AddRange(new byte[] { ESC, 0x4D, 0x01 });
        return this;
    }

    public EscPos Texto(string texto)
    {
        // Code page 850 must be obtainable from Encoding.GetEncoding. On .NET Core and later that
        // requires CodePagesEncodingProvider to be registered, otherwise the call throws.
        // Characters outside the code page are replaced by the encoder's fallback.
        _buffer.AddRange(Encoding.GetEncoding(850).GetBytes(texto));
        return this;
    }

    public EscPos Linha(string texto = "")
    {
        Texto(texto);
        _buffer.Add(LF);
        return this;
    }

    public EscPos LinhaEmBranco(int quantidade = 1)
    {
        for (int i = 0; i < quantidade; i++)
            _buffer.Add(LF);
        return this;
    }

    public EscPos LinhaCentro(string texto, int colunas = COLUNAS_80MM)
    {
        // Integer division rounds the padding down. With 48 columns and a 10-character text,
        // espacos is (48 - 10) / 2 = 19, so the line is 19 spaces and the text. Text longer than
        // colunas gets 0 spaces and is printed as-is.
        int espacos = Math.Max(0, (colunas - texto.Length) / 2);
        return Linha(texto.PadLeft(espacos + texto.Length));
    }

    public EscPos Separador(char caractere = '-', int colunas = COLUNAS_80MM)
    {
        return Linha(new string(caractere, colunas));
    }

    public EscPos Cortar()
    {
        // Four line feeds are written before the cut command, so the last printed lines advance
        // before the paper is cut.
        _buffer.AddRange(new byte[] { LF, LF, LF, LF, GS, 0x56, 0x01 });
        return this;
    }

    /// <summary>
    /// Returns a new array, so the builder can keep appending after this call.
    /// </summary>
    public byte[] ToBytes() => _buffer.ToArray();

    public bool Imprimir(string nomeImpressora)
    {
        // A blank name returns false without touching the spooler.
        if (string.IsNullOrWhiteSpace(nomeImpressora)) return false;
        return RawPrinterHelper.EnviarParaImpressora(nomeImpressora, ToBytes());
    }
}

public static class RawPrinterHelper
{
    /// <summary>
    /// Sequential layout with LPStr strings mirrors the ANSI DOC_INFO_1 structure that
    /// StartDocPrinter expects at level 1.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private class DOCINFOA
    {
        [MarshalAs(UnmanagedType.LPStr)]
        public string pDocName = "";
        [MarshalAs(UnmanagedType.LPStr)]
        public string? pOutputFile;
        [MarshalAs(UnmanagedType.LPStr)]
        public string pDataType = "";
    }

    [DllImport("winspool.Drv", EntryPoint = "OpenPrinterA", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
    private static extern bool OpenPrinter(string szPrinter, out IntPtr hPrinter, IntPtr pd);

    [DllImport("winspool.Drv", EntryPoint = "ClosePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
    private static extern bool ClosePrinter(IntPtr hPrinter);

    [DllImport("winspool.Drv", EntryPoint = "StartDocPrinterA", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
    private static extern bool StartDocPrinter(IntPtr hPrinter, Int32 level, [In, MarshalAs(UnmanagedType.LPStruct)] DOCINFOA di);

    [DllImport("winspool.Drv", EntryPoint = "EndDocPrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
    private static extern bool EndDocPrinter(IntPtr hPrinter);

    [DllImport("winspool.Drv", EntryPoint = "StartPagePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
    private static extern bool StartPagePrinter(IntPtr hPrinter);

    [DllImport("winspool.Drv", EntryPoint = "EndPagePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
    private static extern bool EndPagePrinter(IntPtr hPrinter);

    [DllImport("winspool.Drv", EntryPoint = "WritePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
    private static extern bool WritePrinter(IntPtr hPrinter, IntPtr pBytes, Int32 dwCount, out Int32 dwWritten);

    /// <summary>
    /// Returns WritePrinter's result; the written byte count is discarded. Failures in OpenPrinter,
    /// StartDocPrinter or StartPagePrinter return false early.
    /// </summary>
    public static bool EnviarParaImpressora(string nomeImpressora, byte[] dados)
    {
        IntPtr hPrinter = IntPtr.Zero;
        IntPtr pBytes = IntPtr.Zero;
        bool sucesso = false;

        try
        {
            if (!OpenPrinter(nomeImpressora, out hPrinter, IntPtr.Zero)) return false;

            var docInfo = new DOCINFOA
            {
                pDocName = "Producao Garcom",
                pOutputFile = null,
                pDataType = "RAW"
            };

            // Zeroing hPrinter after closing keeps the finally block from ending a page and
            // document on a handle that no longer has them.
            if (!StartDocPrinter(hPrinter, 1, docInfo)) { ClosePrinter(hPrinter); hPrinter = IntPtr.Zero; return false; }
            if (!StartPagePrinter(hPrinter)) { EndDocPrinter(hPrinter); ClosePrinter(hPrinter); hPrinter = IntPtr.Zero; return false; }

            // WritePrinter takes a native pointer, so the managed bytes are copied into CoTaskMem
            // first; the finally block frees that memory.
            pBytes = Marshal.AllocCoTaskMem(dados.Length);
            Marshal.Copy(dados, 0, pBytes, dados.Length);

            sucesso = WritePrinter(hPrinter, pBytes, dados.Length, out _);
        }
        finally
        {
            // Runs after exceptions too, and releases in reverse order of acquisition: memory,
            // page, document, then the printer handle.
            if (pBytes != IntPtr.Zero) Marshal.FreeCoTaskMem(pBytes);
            if (hPrinter != IntPtr.Zero)
            {
                EndPagePrinter(hPrinter);
                EndDocPrinter(hPrinter);
                ClosePrinter(hPrinter);
            }
        }

        return sucesso;
    }
}
