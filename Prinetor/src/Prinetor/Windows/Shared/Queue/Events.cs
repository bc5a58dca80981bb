namespace Prinetor.Windows.Shared.Queue
{
    /// <summary>
    /// This has the same name as the audit delegate but takes MessageReceivedEventArgs, so the
    /// imported namespace decides which one binds.
    /// </summary>
    public delegate void MessageReceivedEventHandler(object sender, MessageReceivedEventArgs e);

    public delegate void QueueConnectionEventHandler(object sender, ConnectionEventArgs e);

    public delegate void QueueEventHandler(object sender, QueueEventArgs e);

}
