using System;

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
    /// 541 is the AMQP internal-error code.
    /// </summary>
    public bool ForceClosed => 541 == Code;

    /// <summary>
    /// 200 is the AMQP reply-success code used for a normal close.
    /// </summary>
    public bool ClosedGracefully => 200 == Code;
  }
}
