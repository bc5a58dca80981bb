using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using RabbitMQ.Client;

namespace Prinetor.Tests.Queue
{
    /// <summary>
    /// A plain RabbitMQ.Client connection of the test's own beside the library's, and queue names no
    /// other test uses; the queues are deleted on dispose.
    /// </summary>
    public sealed class PlainBroker : IDisposable
    {
        public const string Uri = "amqp://guest:guest@localhost:5672/";

        private readonly IConnection _connection = new ConnectionFactory { Uri = new Uri(Uri) }.CreateConnection();
        private readonly List<string> _queues = new List<string>();

        public PlainBroker()
        {
            Channel = _connection.CreateModel();
        }

        public IModel Channel { get; }

        public string NewQueue(string prefix)
        {
            var name = prefix + "-" + Guid.NewGuid().ToString("N");
            _queues.Add(name);
            return name;
        }

        public void Publish(string queue, string type, object message, string correlationId, string replyTo = null, string context = null)
        {
            var properties = Channel.CreateBasicProperties();
            if (type != null) properties.Type = type;
            properties.CorrelationId = correlationId;
            if (replyTo != null) properties.ReplyTo = replyTo;
            if (context != null) properties.Headers = new Dictionary<string, object> { { "context", Encoding.UTF8.GetBytes(context) } };
            Channel.BasicPublish("", queue, properties, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message)));
        }

        /// <summary>
        /// Takes messages off the queue until the one with this correlation id, for up to five seconds.
        /// </summary>
        public BasicGetResult Get(string queue, string correlationId)
        {
            var deadline = DateTime.UtcNow.AddSeconds(5);
            while (DateTime.UtcNow < deadline)
            {
                var result = Channel.BasicGet(queue, true);
                if (result == null) Thread.Sleep(20);
                else if (result.BasicProperties.CorrelationId == correlationId) return result;
            }
            return null;
        }

        public void Dispose()
        {
            foreach (var queue in _queues)
            {
                Channel.QueueDelete(queue);
            }
            _connection.Close();
        }
    }
}
