/*
 * Declares the CliSiTef32I.dll functions used by SitefTefHelper, all with the StdCall convention.
 * Most of them pass strings as ANSI. The DLL is loaded on the first call, and a missing DLL fails
 * at that point.
 */
using System.Runtime.InteropServices;

namespace PDV.Core.Infrastructure.External.Integrations.Tef
{
    /// <summary>
    /// Pontos de entrada da CliSiTef32I.dll usados pelo SitefTefHelper, com os tipos que ele passa.
    /// </summary>
    internal static class CliSiTefInterop
    {
        private const string Dll = "CliSiTef32I.dll";

        [DllImport(Dll, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern int ConfiguraIntSiTefInterativoEx(string ip, string empresa, string terminal, short reservado, string parametrosAdicionais);

        [DllImport(Dll, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern int IniciaFuncaoSiTefInterativo(int funcao, string valor, string cupomFiscal, string dataFiscal, string horaFiscal, string operador, string paramAdic);

        /// <summary>
        /// No CharSet is set because no string is passed. Text travels in the byte buffer, whose
        /// size goes in tamBuffer. The four ref ints are written by the DLL and read back after
        /// each call.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
        public static extern int ContinuaFuncaoSiTefInterativo(ref int proximoComando, ref int tipoCampo, ref int tamMinimo, ref int tamMaximo, byte[] buffer, int tamBuffer, int continua);

        [DllImport(Dll, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern void FinalizaTransacaoSiTefInterativo(short confirma, string cupomFiscal, string dataFiscal, string horaFiscal);
    }
}
