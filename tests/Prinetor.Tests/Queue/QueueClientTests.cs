using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Prinetor.Tests.Support;
using Prinetor.Windows.Shared.Queue;
using Prinetor.Windows.Shared.Queue.Messages;
using RabbitMQ.Client.Exceptions;
using Xunit;

namespace Prinetor.Tests.Queue
{
    public class QueueClientTests : IDisposable
    {
        private static readonly RSA OrgKey = RSA.Create(2048);
        private static readonly RSA OtherKey = RSA.Create(2048);
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);

        private readonly PlainBroker _broker = new PlainBroker();
        private readonly QueueConnection _connection = new QueueConnection(PlainBroker.Uri);
        private readonly BlockingCollection<MessageReceivedEventArgs> _received = new BlockingCollection<MessageReceivedEventArgs>();

        private static string Sign(RSA key)
        {
            return TestTokens.Sign(key, new { org = Guid.NewGuid().ToString(), scopes = new[] { "queue" }, features = new string[0], user = "svc", exp = TestTokens.Exp(TimeSpan.FromHours(1)) });
        }

        private QueueClient Listen(string queue, bool verify = true)
        {
            var client = new QueueClient(_connection, OrgKey.ToXmlString(false), verify);
            client.MessageReceived += (s, e) => _received.Add(e);
            client.ConnectToQueue(queue);
            return client;
        }

        private MessageReceivedEventArgs Next()
        {
            Assert.True(_received.TryTake(out var e, Wait), "no message raised within the wait");
            return e;
        }

        [Fact]
        public void Each_signed_message_type_is_raised_as_its_class_with_correlation_reply_to_and_context()
        {
            var queue = _broker.NewQueue("receive");
            Listen(queue);
            var messages = new List<MessageBase>
            {
                new ADUpdateMessage { objectGuid = Convert.ToBase64String(Guid.NewGuid().ToByteArray()), Updates = new[] { new Update { Property = "title", Value = "Engineer" } } },
                new OrgSettingsChangeMessage(),
                new PeopleSearchMessage { Search = "ann" },
                new GetPersonMessage { Email = "ann@corp.example.com", Properties = new[] { "mail" } },
                new RunAuditMessage(),
                new PingMessage { Message = "ping" },
                new OuSearchMessage { Search = "Sales", MaxResults = 5 },
                new OuListMessage(),
                new AdAttributeSearchMessage { Search = "mail", MaxResults = 3 },
                new AdAttributeSearchReplyMessage { Results = { new AdPropertySearchReplyMessageResult { DisplayName = "E-mail", AttributeId = "mail" } } },
                new SkypeMessage(),
                new LogShipMessage { LogLevel = "Debug" },
                new LogShipReplyMessage { Logs = new Dictionary<string, string> { { "app.log", "started" } } },
                new UpdateMessage(),
            };
            foreach (var message in messages)
            {
                message.Id = Guid.NewGuid().ToString();
                message.signature = Sign(OrgKey);
                _broker.Publish(queue, message.MessageType.ToString(), message, "corr-" + message.Id, "reply-" + message.Id, "ctx-" + message.Id);
            }

            foreach (var message in messages)
            {
                var e = Next();
                Assert.IsType(message.GetType(), e.Message);
                Assert.Equal(JsonConvert.SerializeObject(message), JsonConvert.SerializeObject(e.Message));
                Assert.Equal("corr-" + message.Id, e.CorrelationId);
                Assert.Equal("reply-" + message.Id, e.ReplyTo);
                Assert.Equal("ctx-" + message.Id, e.ContextId);
            }
        }

        [Fact]
        public void Unsigned_wrongly_signed_and_unknown_type_messages_are_not_raised()
        {
            var queue = _broker.NewQueue("reject");
            Listen(queue);
            _broker.Publish(queue, "Ping", new PingMessage { Id = "unsigned" }, "1");
            _broker.Publish(queue, "Ping", new PingMessage { Id = "other-key", signature = Sign(OtherKey) }, "2");
            _broker.Publish(queue, "Bogus", new PingMessage { Id = "unknown-type", signature = Sign(OrgKey) }, "3");
            _broker.Publish(queue, null, new PingMessage { Id = "no-type", signature = Sign(OrgKey) }, "4");
            // One consumer takes them in order, so once this one is raised the others were handled.
            _broker.Publish(queue, "Ping", new PingMessage { Id = "good", signature = Sign(OrgKey) }, "5");

            Assert.Equal("good", Next().Message.Id);
            Assert.Empty(_received);
        }

        [Fact]
        public void With_checking_off_an_unsigned_message_is_raised()
        {
            var queue = _broker.NewQueue("unchecked");
            Listen(queue, verify: false);
            _broker.Publish(queue, "Ping", new PingMessage { Id = "unsigned", Message = "hi" }, "1");

            var e = Next();
            Assert.Equal("hi", Assert.IsType<PingMessage>(e.Message).Message);
            Assert.Null(e.ContextId);
        }

        [Fact]
        public async Task A_queue_is_connected_to_once_and_closing_the_client_raises_SubscriptionClosed()
        {
            var queue = _broker.NewQueue("subscription");
            var client = new QueueClient(_connection, OrgKey.ToXmlString(false));
            var connected = new TaskCompletionSource<QueueEventArgs>();
            var closed = new TaskCompletionSource<ConnectionEventArgs>();
            client.QueueConnected += (s, e) => connected.TrySetResult(e);
            client.SubscriptionClosed += (s, e) => closed.TrySetResult(e);
            client.ConnectToQueue(queue);
            Assert.Equal(queue, (await connected.Task.WaitAsync(Wait)).Name);

            Assert.Throws<ArgumentException>(() => client.ConnectToQueue(queue));
            Assert.Equal(1u, _broker.Channel.ConsumerCount(queue));

            client.Close();
            var shutdown = await closed.Task.WaitAsync(Wait);
            Assert.True(shutdown.ClosedGracefully);
            Assert.Equal("Goodbye", shutdown.Reason);
        }

        [Fact]
        public void A_broker_that_is_not_there_fails_the_connection_with_BrokerUnreachableException()
        {
            Assert.Throws<BrokerUnreachableException>(() => new QueueConnection("amqp://guest:guest@127.0.0.1:1/"));
        }

        public void Dispose()
        {
            _connection.Close();
            _broker.Dispose();
        }
    }
}
