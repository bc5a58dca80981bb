using System.DirectoryServices.Protocols;

namespace Prinetor.Windows.Shared.Workers.Audit
{
    /// <summary>
    /// The directory could not be reached or refused the connection.
    /// </summary>
    public class AuditWorkerConnectionException : AuditWorkerException
    {
        public AuditWorkerConnectionException(LdapException innerException)
            : base($"Could not connect to the directory: {innerException.Message}", innerException)
        {
        }
    }
}
