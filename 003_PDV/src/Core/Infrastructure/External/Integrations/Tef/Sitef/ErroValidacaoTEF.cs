/*
 * Exception for TEF validation failures, built with or without a message; it adds no members.
 */
using System;

namespace PDV.Core.Infrastructure.External.Integrations.Tef.Sitef
{
    [Serializable]
    internal class ErroValidacaoTEF : System.ApplicationException
    {
        public ErroValidacaoTEF(string message) : base(message)
        {
        }

        public ErroValidacaoTEF()
        {
        }
    }
}
