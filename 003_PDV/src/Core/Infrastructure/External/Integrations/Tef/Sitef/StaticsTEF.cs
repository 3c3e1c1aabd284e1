/*
 * Holds process-wide TEF values, the operator and establishment CNPJ, both empty by default. It
 * also defines the event data and enums that describe a TEF operation. TEFEventArgs carries the
 * amount, type, status, both receipt copies, the coupon number and pendencies.
 */
using System;
using System.Collections.Generic;

namespace PDV.Core.Infrastructure.External.Integrations.Tef.Sitef
{
    public static class StaticsTEF
    {
        /// <summary>
        /// Static, so every caller in the process shares one value until it is changed.
        /// </summary>
        public static string Operador { get; set; } = "";

        public static string CNPJEstabelecimento { get; set; } = "";

        public class TEFEventArgs : EventArgs
        {
            public decimal Valor { get; set; }

            public StaticsTEF.TipoTEF TipoDoTEF { get; set; }

            /// <summary>
            /// Maps the type to a two-digit code: Credito "03", Debito "04", Pix "17", anything
            /// else "99". The setter recognizes only "03" and "04"; any other value leaves
            /// TipoDoTEF unchanged, so setting "17" does not select Pix.
            /// </summary>
            public string GetStrPgCfe
            {
                get
                {
                    switch (TipoDoTEF)
                    {
                        case StaticsTEF.TipoTEF.Credito: return "03";
                        case StaticsTEF.TipoTEF.Debito: return "04";
                        case StaticsTEF.TipoTEF.Pix: return "17";
                        default: return "99";
                    }
                }
                set
                {
                    if (value == "03")
                        TipoDoTEF = StaticsTEF.TipoTEF.Credito;
                    else if (value == "04")
                        TipoDoTEF = StaticsTEF.TipoTEF.Debito;
                }
            }

            public int IdMetodo { get; set; }

            public StaticsTEF.StatusTEF Status { get; set; }

            public List<string> ViaCliente { get; set; }

            public List<string> ViaLoja { get; set; }

            public string NoCupom { get; set; }

            public List<PendenciaTEF> PendenciasXML { get; set; }
        }

        public enum TipoTEF
        {
            Undefined = 0,
            Debito = 2,
            Credito = 3,
            Vale = 5,
            Administrativo = 110,
            PendenciasTerminal = 130,
            Pix = 122
        }

        public enum StatusTEF
        {
            Aberto,
            EmAndamento,
            Confirmado,
            Cancelado,
            Erro,
            NaoAutorizado
        }
    }
}
