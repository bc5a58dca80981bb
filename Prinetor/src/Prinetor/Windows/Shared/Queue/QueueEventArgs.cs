/*
 * Event data naming the queue, or the raw consumer tag when the tag is unmapped.
 */
using System;
namespace Prinetor.Windows.Shared.Queue
{
    public class QueueEventArgs : EventArgs
    {
        public QueueEventArgs(string queueName)
        {
            Name = queueName;
        }

        public string Name { get; set; }
    }
}
