/*
 * Exception with a message and an optional inner cause; it adds no state of its own.
 */
using System;

namespace Prinetor.Windows.Shared.Workers.Audit
{
    public class AdException : Exception
    {
        public AdException(string message) : base(message)
        {
        }

        public AdException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
