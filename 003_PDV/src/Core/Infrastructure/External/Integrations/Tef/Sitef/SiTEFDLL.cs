/*
 * Declares the CliSiTef64I.dll functions used by SitefService, with the StdCall convention and
 * ANSI strings wherever text is passed. Configure, pin pad, start, continue, finalize and
 * pending-count calls all go straight to the native library. Nothing here keeps state; any session
 * state lives inside the DLL.
 */
using System.Runtime.InteropServices;

namespace PDV.Core.Infrastructure.External.Integrations.Tef.Sitef
{
    /// <summary>
    /// Pontos de entrada da CliSiTef de 64 bits usados pelo SitefService, com os tipos que ele
    /// passa. A DLL acompanha o cliente SiTef instalado ao lado do PDV.
    /// </summary>
    internal static class SiTEFDLL
    {
        private const string Dll = "CliSiTef64I.dll";

        [DllImport(Dll, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern int ConfiguraIntSiTefInterativoEx(string ip, string empresa, string terminal, string reservado, string parametrosAdicionais);

        [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
        public static extern int VerificaPresencaPinPad();

        [DllImport(Dll, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern int EscreveMensagemPermanentePinPad(string mensagem);

        [DllImport(Dll, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern int IniciaFuncaoSiTefInterativo(int funcao, string valor, string cupomFiscal, string dataFiscal, string horaFiscal, string operador, string paramAdic);

        /// <summary>
        /// The order and types differ from the 32-bit declaration. tipoCampo comes first, tamMinimo
        /// is a long, tamMaximo and continua are short refs, and proximoComando is passed by value
        /// last. The caller must build its arguments for this exact signature.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
        public static extern int ContinuaFuncaoSiTefInterativo(ref int tipoCampo, ref long tamMinimo, ref short tamMaximo, ref short continua, byte[] buffer, int tamBuffer, int proximoComando);

        [DllImport(Dll, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern void FinalizaFuncaoSiTefInterativo(short confirma, string cupomFiscal, string dataFiscal, string horaFiscal, string paramAdic);

        [DllImport(Dll, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern int ObtemQuantidadeTransacoesPendentes(string dataFiscal, string cupomFiscal);
    }
}
