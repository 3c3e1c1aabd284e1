/*
 * Exception for a failed TEF transaction that also records whether the sale may still be finished
 * without TEF.
 */
using System;

namespace PDV.Core.Application.Services
{
    public class FinalizadorTefException : Exception
    {
        public bool ContinuarSemTef { get; }

        public FinalizadorTefException(string message, bool continuarSemTef) : base(message)
        {
            ContinuarSemTef = continuarSemTef;
        }
    }
}
