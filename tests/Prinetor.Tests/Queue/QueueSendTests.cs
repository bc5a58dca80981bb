/*
 * Tests QueueClient sending against a broker reached through PlainBroker. Each test gets a new
 * broker helper, a QueueConnection to PlainBroker.Uri and a QueueClient over that connection. It
 * sends through the client, then fetches the delivered message back from the broker helper by
 * correlation id and checks its AMQP properties, headers and JSON body. The last test expects the
 * broker to refuse a command so firmly that the shared connection closes, which it observes
 * through the connection's ConnectionClosed event. Dispose tears down the client, then the
 * connection, then the broker helper.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Prinetor.Windows.Shared.Queue;
using Prinetor.Windows.Shared.Queue.Messages;
using RabbitMQ.Client.Exceptions;
using Xunit;

namespace Prinetor.Tests.Queue
{
    public class QueueSendTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so every test gets its own broker
        /// helper, connection and client.
        /// </summary>
        private readonly PlainBroker _broker = new PlainBroker();
        private readonly QueueConnection _connection = new QueueConnection(PlainBroker.Uri);
        private readonly QueueClient _client;

        public QueueSendTests()
        {
            // A field initializer cannot refer to another instance field, so the client that wraps
            // _connection is built here.
            _client = new QueueClient(_connection);
        }

        [Fact]
        public void SendMessage_puts_type_ids_context_delay_and_enums_as_strings_on_the_wire()
        {
            // The queue is declared durable, not exclusive and not auto-deleted before anything is
            // sent, so the message has somewhere to land and stays readable through the helper.
            var queue = _broker.NewQueue("send");
            _broker.Channel.QueueDeclare(queue, true, false, false, null);
            var correlationId = Guid.NewGuid().ToString();
            var message = new AdUpdateNotification { Id = "n-1", State = NotificationState.Success, OriginMessageId = "m-1" };
            // The nested update is Failure while the outer state is Success, so the body checks
            // can tell the two enum fields apart and show both are written as names.
            message.Updates.Add(new UpdateStatus { Property = "title", Value = "Engineer", State = NotificationState.Failure });

            // The send time is 30 seconds ahead. The x-delay check below accepts 25000 to 30000 to
            // allow for the time between reading DateTime.UtcNow here and the client working out
            // the delay.
            _client.SendMessage(message, correlationId, queue, "ctx-1", DateTime.UtcNow.AddSeconds(30), replyToQueue: "replies");

            var got = _broker.Get(queue, correlationId);
            Assert.NotNull(got);
            Assert.Equal("ClientNotification", got.BasicProperties.Type);
            Assert.Equal("application/json", got.BasicProperties.ContentType);
            Assert.Equal("replies", got.BasicProperties.ReplyTo);
            // The RabbitMQ .NET client hands string header values back as byte arrays, so the
            // context header is decoded as UTF-8.
            Assert.Equal("ctx-1", Encoding.UTF8.GetString((byte[])got.BasicProperties.Headers["context"]));
            // The delayed-message plugin reads x-delay as milliseconds.
            Assert.InRange(Assert.IsType<long>(got.BasicProperties.Headers["x-delay"]), 25000, 30000);
            // The body uses camelCase property names, such as state and originMessageId.
            var body = JObject.Parse(Encoding.UTF8.GetString(got.Body));
            Assert.Equal("Success", (string)body["state"]);
            Assert.Equal("Failure", (string)body["updates"][0]["state"]);
            Assert.Equal("m-1", (string)body["originMessageId"]);

            // This send has no context, delay or reply queue. It uses its own correlation id so
            // the fetch cannot pick up the first message, and its AMQP type comes out as Error
            // rather than ClientNotification.
            _client.SendMessage(new ErrorMessage { Id = "e-1", Message = "bad request" }, correlationId + "-error", queue);
            var error = _broker.Get(queue, correlationId + "-error");
            Assert.Equal("Error", error.BasicProperties.Type);
            Assert.Equal("bad request", (string)JObject.Parse(Encoding.UTF8.GetString(error.Body))["message"]);
        }

        [Fact]
        public void SendClientNotification_goes_to_the_org_notification_queue()
        {
            // Connecting to the notification queue declares it without consuming from it.
            _client.ConnectToQueue(QueueClient.NotificationQueueName);
            var correlationId = Guid.NewGuid().ToString();

            _client.SendClientNotification(new Notification { Id = "n-2", State = NotificationState.Failure, Message = "bind failed" }, correlationId, "ctx-2");

            var got = _broker.Get(QueueClient.NotificationQueueName, correlationId);
            Assert.NotNull(got);
            Assert.Equal("ClientNotification", got.BasicProperties.Type);
            Assert.Equal("ctx-2", Encoding.UTF8.GetString((byte[])got.BasicProperties.Headers["context"]));
            Assert.False(got.BasicProperties.Headers.ContainsKey("x-delay"));
            Assert.Null(got.BasicProperties.ReplyTo);
            var body = JObject.Parse(Encoding.UTF8.GetString(got.Body));
            Assert.Equal("Failure", (string)body["state"]);
            Assert.Equal("bind failed", (string)body["message"]);
        }

        [Fact]
        public async Task CreateDelayedMessageExchange_is_refused_by_a_broker_without_the_plugin_and_the_connection_closed()
        {
            var closed = new TaskCompletionSource<ConnectionEventArgs>();
            _connection.ConnectionClosed += (s, e) => closed.TrySetResult(e);

            // The exchange name is randomized so runs cannot clash on a name.
            var ex = Assert.Throws<OperationInterruptedException>(() => _client.CreateDelayedMessageExchange("delayed-" + Guid.NewGuid().ToString("N")));

            // The refusal arrives as a 503 with the broker's text naming the exchange type it does
            // not know.
            Assert.Equal(503, ex.ShutdownReason.ReplyCode);
            Assert.Equal("COMMAND_INVALID - unknown exchange type 'x-delayed-message'", ex.ShutdownReason.ReplyText);
            // 503 is a connection error: the broker closes the whole connection, not only the channel.
            Assert.Equal(503, (await closed.Task.WaitAsync(TimeSpan.FromSeconds(5))).Code);
        }

        public void Dispose()
        {
            // The client is closed before the connection it uses, and the broker helper is
            // disposed last.
            _client.Close();
            _connection.Close();
            _broker.Dispose();
        }
    }
}
