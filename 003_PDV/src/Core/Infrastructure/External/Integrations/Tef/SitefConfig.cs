/*
 * Holds the settings the SiTef card-payment routine reads. A blank Tef_Ip, which is the default,
 * makes ExecutarTransacao refuse to start, and that method passes only the IP, company and
 * terminal values to the library.
 */
namespace PDV.Core.Infrastructure.External.Integrations.Tef
{
    /// <summary>
    /// Configuração Sitef/TEF.
    /// </summary>
    public class SitefConfig
    {
        public string Tef_Ip { get; set; } = "";
        public string Tef_Empresa { get; set; } = "00000000";
        public string Tef_EmpresaCnpj { get; set; } = "";
        public string Tef_Terminal { get; set; } = "000001";
        public string Tef_SoftwareHouseCnpj { get; set; } = "";
        public string Tef_PinPadMensagem { get; set; } = "    PDV Sistema   ";
        public bool Tef_PinPadVerificar { get; set; } = true;
    }
}
