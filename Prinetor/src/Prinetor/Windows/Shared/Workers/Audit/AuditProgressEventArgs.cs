using System;

namespace Prinetor.Windows.Shared.Workers.Audit
{
  /// <summary>
  /// This shares its name with the queue delegate in Queue, so the imported namespace decides which
  /// one binds.
  /// </summary>
  public delegate void MessageReceivedEventHandler(object sender, AuditProgressEventArgs e);

  public class AuditProgressEventArgs : EventArgs
  {
    public AuditProgressEventArgs(AuditProgressEventType eventType)
    {
      EventType = eventType;
    }

    public AuditProgressEventType EventType { get; }
  }

  public enum AuditProgressEventType
  {
    FoundUsers,
    AuditedUser,
  }

}
