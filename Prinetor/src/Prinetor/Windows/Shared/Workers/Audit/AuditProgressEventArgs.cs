/*
 * Defines the handler signature and arguments for audit progress events, whose only payload is the
 * event type.
 */
using System;

namespace Prinetor.Windows.Shared.Workers.Audit
{
  public delegate void AuditProgressEventHandler(object sender, AuditProgressEventArgs e);

  public class AuditProgressEventArgs : EventArgs
  {
    public AuditProgressEventArgs(AuditProgressEventType eventType)
    {
      EventType = eventType;
    }

    public AuditProgressEventType EventType { get; }
  }

  /// <summary>
  /// A listener that needs totals must count these events itself.
  /// </summary>
  public enum AuditProgressEventType
  {
    FoundUsers,
    AuditedUser,
  }

}
