/*
 * Exception that Execute throws when the console exits with a non-zero code.
 */
using System;

namespace Evvinor.Unidanfe.Exceptions
{
    public class UnidanfeException : Exception
    {
        public UnidanfeException(string message) : base(message)
        {
        }

        public UnidanfeException() { }
    }
}
