/*
 * Declares handler signatures for received queue messages, queue connection changes and other
 * queue events.
 */
namespace Prinetor.Windows.Shared.Queue
{
    public delegate void MessageReceivedEventHandler(object sender, MessageReceivedEventArgs e);

    public delegate void QueueConnectionEventHandler(object sender, ConnectionEventArgs e);

    public delegate void QueueEventHandler(object sender, QueueEventArgs e);

}
