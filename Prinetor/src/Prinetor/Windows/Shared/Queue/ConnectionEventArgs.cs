/*
 * Carries the reason and AMQP reply code of a closed queue connection, and tells whether the code
 * marks an internal-error close or a successful one.
 */
using System;
using RabbitMQ.Client.Framing;

namespace Prinetor.Windows.Shared.Queue
{
  /// <summary>
  /// Code is the AMQP close reply code.
  /// </summary>
  public class ConnectionEventArgs : EventArgs
  {
    public ConnectionEventArgs(string reason, int code)
    {
      Reason = reason;
      Code = code;
    }

    public string Reason { get; set; }

    public int Code { get; set; }

    /// <summary>
    /// Both flags are false for any other code.
    /// </summary>
    public bool ForceClosed => Constants.InternalError == Code;

    public bool ClosedGracefully => Constants.ReplySuccess == Code;
  }
}
