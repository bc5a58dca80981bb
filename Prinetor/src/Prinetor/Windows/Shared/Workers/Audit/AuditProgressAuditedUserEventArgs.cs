namespace Prinetor.Windows.Shared.Workers.Audit
{
    /// <summary>
    /// Raised for each user the audit checks.
    /// </summary>
    public class AuditProgressAuditedUserEventArgs : AuditProgressEventArgs
    {
        public AuditProgressAuditedUserEventArgs(AuditProgressEventType eventType, string userName) : base(eventType)
        {
            UserName = userName;
        }

        public string UserName { get; }
    }
}
