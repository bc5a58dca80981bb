/*
 * Base of AuditWorkerConnectionException, which wraps a failed directory connection as its inner
 * cause; holds only message and cause.
 */
using System;

namespace Prinetor.Windows.Shared.Workers.Audit
{
    public class AuditWorkerException : Exception
    {
        public AuditWorkerException(string message) : base(message)
        {
        }

        public AuditWorkerException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
