/*
 * Carries one received queue message to event handlers, along with correlation, reply-to and
 * context identifiers that stay null until a caller sets them.
 */
using System;
using Prinetor.Windows.Shared.Queue.Messages;

namespace Prinetor.Windows.Shared.Queue
{
  public class MessageReceivedEventArgs : EventArgs
  {
    public MessageReceivedEventArgs(MessageBase message)
    {
      Message = message;
    }

    public MessageBase Message { get; }

    public string CorrelationId { get; set; }

    public string ReplyTo { get; set; }

    public string ContextId { get; set; }
  }
}
