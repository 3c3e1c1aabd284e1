namespace PDV.Core.Infrastructure.External.Integrations.Tef.Sitef
{
    /// <summary>
    /// Transação TEF pendente, lida dos campos 160, 161, 163, 164, 211, 134 e 1319 do SiTef.
    /// </summary>
    public class PendenciaTEF
    {
        public string NoCupom { get; set; } = "";

        public string IdPag { get; set; } = "";

        public string DataFiscal { get; set; } = "";

        public string HoraFiscal { get; set; } = "";

        public string CodDaFuncao { get; set; } = "";

        public string NSU { get; set; } = "";

        public string ValOriginal { get; set; } = "";
    }
}
