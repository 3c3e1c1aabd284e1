/*
 * Sends a prepared byte array to a Windows printer through the winspool spooler as a single RAW
 * document, so the bytes reach the device without driver rendering. It can also list the installed
 * printer names. EnviarParaImpressora follows the spooler's order: open the printer, start a
 * document and a page, write, then end the page, end the document and close. When a step fails,
 * only the steps that succeeded are unwound. The result is WritePrinter's return value, or false
 * if an earlier step fails.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Runtime.InteropServices;

namespace PDV.Core.Infrastructure.Printing
{
    /// <summary>
    /// Helper para enviar bytes raw para impressoras via Windows API
    /// Necessário para impressoras ESC/POS na USB
    /// </summary>
    public static class RawPrinterHelper
    {
        #region Windows Printer API

        /// <summary>
        /// Managed layout of the level-1 document info passed to StartDocPrinter. Field order and
        /// ANSI string marshaling must match the native structure.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private class DOCINFOA
        {
            [MarshalAs(UnmanagedType.LPStr)] public string pDocName;
            [MarshalAs(UnmanagedType.LPStr)] public string pOutputFile;
            [MarshalAs(UnmanagedType.LPStr)] public string pDataType;
        }

        /// <summary>
        /// The ANSI entry points are bound by exact name, matching the ANSI marshaling of DOCINFOA
        /// and the printer name.
        /// </summary>
        [DllImport("winspool.Drv", EntryPoint = "OpenPrinterA", SetLastError = true,
            CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool OpenPrinter(string szPrinter, out IntPtr hPrinter, IntPtr pd);

        [DllImport("winspool.Drv", EntryPoint = "ClosePrinter", SetLastError = true,
            ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool ClosePrinter(IntPtr hPrinter);

        [DllImport("winspool.Drv", EntryPoint = "StartDocPrinterA", SetLastError = true,
            CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool StartDocPrinter(IntPtr hPrinter, Int32 level,
            [In, MarshalAs(UnmanagedType.LPStruct)] DOCINFOA di);

        [DllImport("winspool.Drv", EntryPoint = "EndDocPrinter", SetLastError = true,
            ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool EndDocPrinter(IntPtr hPrinter);

        [DllImport("winspool.Drv", EntryPoint = "StartPagePrinter", SetLastError = true,
            ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool StartPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.Drv", EntryPoint = "EndPagePrinter", SetLastError = true,
            ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool EndPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.Drv", EntryPoint = "WritePrinter", SetLastError = true,
            ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool WritePrinter(IntPtr hPrinter, IntPtr pBytes, Int32 dwCount, out Int32 dwWritten);

        #endregion

        /// <summary>
        /// Returns false without throwing when the printer cannot be opened or a document or page
        /// cannot be started. If an exception occurs after that, the finally block still runs, so
        /// the memory and the handle are released.
        /// </summary>
        public static bool EnviarParaImpressora(string nomeImpressora, byte[] dados)
        {
            IntPtr hPrinter = IntPtr.Zero;
            IntPtr pUnmanagedBytes = IntPtr.Zero;
            bool success = false;

            try
            {
                if (!OpenPrinter(nomeImpressora, out hPrinter, IntPtr.Zero))
                    return false;

                // The RAW data type tells the spooler to pass the bytes on unchanged. A null
                // output file sends the job to the printer's own port.
                var di = new DOCINFOA
                {
                    pDocName = "ESC/POS Cupom",
                    pOutputFile = null,
                    pDataType = "RAW"
                };

                // On these early returns the handle is closed here and hPrinter is cleared, so the
                // finally block skips it.
                if (!StartDocPrinter(hPrinter, 1, di))
                {
                    ClosePrinter(hPrinter);
                    hPrinter = IntPtr.Zero;
                    return false;
                }

                // A document is already open at this point, so it must be ended before the handle
                // is closed.
                if (!StartPagePrinter(hPrinter))
                {
                    EndDocPrinter(hPrinter);
                    ClosePrinter(hPrinter);
                    hPrinter = IntPtr.Zero;
                    return false;
                }

                // WritePrinter takes a native pointer, so the bytes are copied into a CoTaskMem
                // block that the finally block frees.
                pUnmanagedBytes = Marshal.AllocCoTaskMem(dados.Length);
                Marshal.Copy(dados, 0, pUnmanagedBytes, dados.Length);
                success = WritePrinter(hPrinter, pUnmanagedBytes, dados.Length, out _);
            }
            finally
            {
                if (pUnmanagedBytes != IntPtr.Zero)
                    Marshal.FreeCoTaskMem(pUnmanagedBytes);

                // The page and the document are ended in reverse of the order they were started,
                // and only then is the handle closed.
                if (hPrinter != IntPtr.Zero)
                {
                    EndPagePrinter(hPrinter);
                    EndDocPrinter(hPrinter);
                    ClosePrinter(hPrinter);
                }
            }

            return success;
        }

        /// <summary>
        /// Copies the installed printer names from System.Drawing.Printing into an array, in
        /// enumeration order.
        /// </summary>
        public static string[] ListarImpressoras()
        {
            var impressoras = new List<string>();
            foreach (string printer in PrinterSettings.InstalledPrinters)
                impressoras.Add(printer);
            return impressoras.ToArray();
        }
    }
}
