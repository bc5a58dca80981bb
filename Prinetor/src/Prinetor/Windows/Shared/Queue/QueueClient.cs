using Prinetor.Windows.Shared.Queue.Messages;
using Valridor.Windows.Shared.Models;
using Newtonsoft.Json;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using RabbitMQ.Client.Exceptions;
using RabbitMQ.Client.Framing;
using RabbitMQ.Client.Impl;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace Prinetor.Windows.Shared.Queue
{
    /// <summary>
    /// Owns one channel on the given connection. It declares and consumes queues, turns deliveries
    /// into typed messages checked against the org public key, and publishes messages with type,
    /// correlation, context and delay metadata.
    /// </summary>
    public class QueueClient
    {
        /// <summary>
        /// This queue is declared by ConnectToQueue but never consumed from there.
        /// SendClientNotification publishes to it.
        /// </summary>
        public const string NotificationQueueName = "org-notification";

        /// <summary>
        /// Prefix for per-org queues. For example, org "42" gives "outgoing-to-org-42".
        /// </summary>
        private const string ClientQueueName = "outgoing-to-org-";
        private readonly QueueConnection _connection;
        private readonly IModel _channel;
        private readonly string _publicKey = string.Empty;
        private readonly bool _verifySignatures = true;
        /// <summary>
        /// Maps consumer tag to queue name. It is used to refuse a second subscription to the same
        /// queue and to name the queue in events.
        /// </summary>
        private Dictionary<string, string> _consumerList;

        /// <summary>
        ///     Raised when the client subscription connection is closed
        /// </summary>
        public event QueueConnectionEventHandler SubscriptionClosed;

        /// <summary>
        ///     Raised when a subscription is cancelled
        /// </summary>
        public event QueueEventHandler SubscriptionCancelled;

        /// <summary>
        ///     Raised when a message is received
        /// </summary>
        public event MessageReceivedEventHandler MessageReceived;

        /// <summary>
        ///     Creates an instance of the <see cref="QueueClient" />
        /// </summary>
        /// <param name="connection">The conneciton to use</param>
        /// <param name="publicKeyXml">The public xml of the org</param>
        /// <param name="verifyMessageSignatures">Should we verify the signatures?</param>
        public QueueClient(QueueConnection connection, string publicKeyXml = "", bool verifyMessageSignatures = true)
        {

            this._publicKey = publicKeyXml;
            this._verifySignatures = verifyMessageSignatures;
            _connection = connection;
            _consumerList = new Dictionary<string, string>();
            // The one channel this client uses for every declare, consume and publish. It is
            // released only by Close.
            _channel = _connection.CreateModel();
        }

        /// <summary>
        ///     Raised when a subscription is opened.
        /// </summary>
        public event QueueEventHandler QueueConnected;


        /// <summary>
        ///     Raised when a subscription is unregisted
        /// </summary>
        public event QueueEventHandler SubscriptionUnregistered;

        /// <summary>
        ///     Open a sub to the given queue name
        /// </summary>
        /// <param name="queueName"></param>
        public void ConnectToQueue(string queueName)
        {
            //check subscriptions
            if (string.IsNullOrEmpty(queueName) || _consumerList.ContainsValue(queueName))
            {
                // Empty names and queues already recorded are refused before any broker call.
                throw new ArgumentException("QueueName must be set & only connected to once", "queueName");
            }

            try
            {
                Log.Logger.Debug($"Connecting to {queueName}, Host: {_connection.HostName}");

                // Declared durable, non-exclusive and not auto-delete, so the queue outlives this
                // connection. Redeclaring an existing queue with different flags makes the broker
                // close the channel.
                _channel.QueueDeclare(queueName, true, false, false, null);


                EventingBasicConsumer consumer = new EventingBasicConsumer(_channel);

                //Subscribe to our events
                consumer.Registered += Consumer_Registered;
                // All handlers are attached before BasicConsume, so no registration or delivery
                // event can come in unhandled.
                consumer.Shutdown += Consumer_Shutdown;
                consumer.Unregistered += Consumer_Unregistered;
                consumer.ConsumerCancelled += Consumer_ConsumerCancelled;
                consumer.Received += Consumer_Received;


                // The notification queue is only declared, not consumed. It is also not recorded,
                // so connecting to it again is not refused.
                if (queueName != NotificationQueueName)
                {
                    // record the tag before consuming: Registered is raised before BasicConsume returns
                    var consumerTag = Guid.NewGuid().ToString("N");
                    _consumerList[consumerTag] = queueName;
                    // autoAck is true, so the broker treats each delivery as acknowledged once
                    // sent. A message that fails to parse or verify below is dropped, not
                    // requeued.
                    _channel.BasicConsume(queueName, true, consumerTag, consumer);
                }
                
            }
            catch (BrokerUnreachableException ex)
            {
                Log.Logger.Debug($"Couldn't open connection to service. Message: {ex.Message}, Host: {_connection.HostName}");
                throw new QueueException("Couldn't open connection to service.", ex);
            }
            catch (Exception ex)
            {
                string message = $"Problem trying to initialize connection to service. Message {ex.Message}";
                Log.Logger.Debug(message);
                throw new QueueException(message);
            }
        }

        /// <summary>
        /// A null orgId gives just the prefix, because concatenating null yields an empty string.
        /// </summary>
        public static string IncomingQueueNameForOrg(string orgId)
        {
            return ClientQueueName + orgId;
        }

        private void Consumer_Received(object sender, BasicDeliverEventArgs e)
        {

            // The AMQP type property, not the body, selects the message class. A missing type
            // fails TryParse and becomes Unknown, which DeserializeMessage refuses.
            var rawMessageType = e.BasicProperties.Type;
            string body = Encoding.UTF8.GetString(e.Body);

            MessageType type;
            // Case-insensitive, so "adupdate" matches AdUpdate. A numeric string such as "999"
            // also parses, to an undefined value, and then falls to the default case.
            if (!Enum.TryParse(rawMessageType, true, out type))
            {
                type = MessageType.Unknown;
            }
            Log.Logger.Debug($"Received a {type}, Message: {body}");

            // Exceptions thrown by MessageReceived handlers are also caught by the two blocks
            // below, since OnMessageReceived runs inside this try.
            try
            {
                MessageBase message = DeserializeMessage(body, type);
                Log.Logger.Debug($"Message {message.GetType().Name} CorrelationId: {e.BasicProperties?.CorrelationId}, Id: {message.Id}");

                //just checking the message was not redelivered again
                if (!e.Redelivered)
                {
                    MessageReceivedEventArgs args = new MessageReceivedEventArgs(message);
                    // CorrelationId and ReplyTo are copied only when non-empty; otherwise the args
                    // keep their defaults.
                    if (!string.IsNullOrEmpty(e.BasicProperties.CorrelationId))
                    {
                        args.CorrelationId = e.BasicProperties.CorrelationId;
                    }
                    if (!string.IsNullOrEmpty(e.BasicProperties.ReplyTo))
                    {
                        args.ReplyTo = e.BasicProperties.ReplyTo;
                    }

                    // SendMessage adds context as a string, but the client reads string header
                    // values back as byte arrays. A context header of any other type is ignored.
                    if (e.BasicProperties.Headers != null && e.BasicProperties.Headers.ContainsKey("context") && e.BasicProperties.Headers["context"] is byte[])
                    {
                        args.ContextId = Encoding.UTF8.GetString((byte[])e.BasicProperties.Headers["context"]);
                    }

                    OnMessageReceived(args);
                }
                else
                {
                    Log.Logger.Debug("Duplicate message. Skipping.");
                }
            }
            catch (ArgumentException ex) // invalid messages.
            {
                Log.Logger.Debug("Skipping message. Reason: " + ex.Message + " Message:" + body);
            }
            catch (Exception ex) // other errors
            {
                Log.Logger.Debug("Unexpected Error. Reason: " + ex.Message + " Message:" + body);
            }
        }

        /// <summary>
        ///     Sent when the subscription to the channel is cancelled
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Consumer_ConsumerCancelled(object sender, ConsumerEventArgs e)
        {
            // If the tag is not recorded, the tag itself stands in for the queue name.
            Log.Logger.Debug($"Subscription closing: {GetQueueName(e.ConsumerTag)}");

            if (SubscriptionCancelled != null)
            {
                QueueEventArgs a = new QueueEventArgs(GetQueueName(e.ConsumerTag));
                SubscriptionCancelled(this, a);
            }
        }

        /// <summary>
        ///     Sent when the subscription is unregistered on the server
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Consumer_Unregistered(object sender, ConsumerEventArgs e)
        {
            Log.Logger.Debug($"Subscription unregistered: {GetQueueName(e.ConsumerTag)}");

            if (SubscriptionUnregistered != null)
            {
                QueueEventArgs a = new QueueEventArgs(GetQueueName(e.ConsumerTag));
                SubscriptionUnregistered(this, a);
            }
        }

        /// <summary>
        ///     Sent when the client subscription connection is closed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Consumer_Shutdown(object sender, ShutdownEventArgs e)
        {
            // Also raised when the channel is closed by Close, so SubscriptionClosed fires on a
            // normal shutdown with the success reply code.
            Log.Logger.Debug($"Subscription closed by {e.ReplyCode}, {e.ReplyText}");

            if (SubscriptionClosed != null)
            {
                ConnectionEventArgs a = new ConnectionEventArgs(e.ReplyText, e.ReplyCode);
                SubscriptionClosed(this, a);
            }
        }

        /// <summary>
        ///     Sent when the subscription is registered
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Consumer_Registered(object sender, ConsumerEventArgs e)
        {
            // Raised during BasicConsume. The tag was recorded just before, so the event carries
            // the queue name.
            Log.Logger.Debug($"Subscription open: {GetQueueName(e.ConsumerTag)}");

            if (QueueConnected != null)
            {
                QueueEventArgs a = new QueueEventArgs(GetQueueName(e.ConsumerTag));
                QueueConnected(this, a);
            }
        }

        /// <summary>
        /// Unknown tags come back unchanged, so event args may hold a tag rather than a queue name.
        /// </summary>
        private string GetQueueName(string consumerTag)
        {
            if (_consumerList.ContainsKey(consumerTag))
            {
                return _consumerList[consumerTag];
            }
            return consumerTag;
        }

        /// <summary>
        ///     Close the queue
        /// </summary>
        public void Close()
        {
            try
            {
                // Each step has its own try, so a failed Close still reaches Dispose. Errors are
                // only logged. The connection itself stays open.
                _channel.Close(Constants.ReplySuccess, "Goodbye");
            }
            catch (Exception ex)
            {
                Log.Logger.Debug($"Error during close of channel: {ex.Message}");
            }

            try
            {
                _channel.Dispose();
            }
            catch (Exception ex)
            {
                Log.Logger.Debug($"Error during dispose of channel: {ex.Message}");
            }

        }

        /// <summary>
        ///     Raises the MessageReceived event.
        /// </summary>
        /// <param name="e">The event arguments.</param>
        protected virtual void OnMessageReceived(MessageReceivedEventArgs e)
        {
            if (MessageReceived != null)
            {
                MessageReceived(this, e);
            }
        }

        /// <summary>
        ///     Helper to return a message of the correct type.
        /// </summary>
        /// <param name="rawMessage">string of the json message to deserialize</param>
        /// <param name="messageType">MessageType to convert to.</param>
        /// <returns>Messagebase of correct type specified</returns>
        private MessageBase DeserializeMessage(string rawMessage, MessageType messageType)
        {
            try
            {
                MessageBase message;
                // Only the types listed here can be received. Every other type, including Error
                // and ClientNotification, is refused as unknown.
                switch (messageType)
                {
                    case MessageType.AdUpdate:
                        message = JsonConvert.DeserializeObject<ADUpdateMessage>(rawMessage);
                        break;
                    case MessageType.OrgSettingsChanged:
                        message = JsonConvert.DeserializeObject<OrgSettingsChangeMessage>(rawMessage);
                        break;
                    case MessageType.PeopleSearch:
                        message = JsonConvert.DeserializeObject<PeopleSearchMessage>(rawMessage);
                        break;
                    case MessageType.GetPerson:
                        message = JsonConvert.DeserializeObject<GetPersonMessage>(rawMessage);
                        break;
                    case MessageType.RunAudit:
                        message = JsonConvert.DeserializeObject<RunAuditMessage>(rawMessage);
                        break;
                    case MessageType.Ping:
                        message = JsonConvert.DeserializeObject<PingMessage>(rawMessage);
                        break;
                    case MessageType.OuSearch:
                        message = JsonConvert.DeserializeObject<OuSearchMessage>(rawMessage);
                        break;
                    case MessageType.OuList:
                        message = JsonConvert.DeserializeObject<OuListMessage>(rawMessage);
                        break;
                    case MessageType.AdPropertySearch:
                        message = JsonConvert.DeserializeObject<AdAttributeSearchMessage>(rawMessage);
                        break;
                    case MessageType.AdPropertySearchReply:
                        message = JsonConvert.DeserializeObject<AdAttributeSearchReplyMessage>(rawMessage);
                        break;
                    case MessageType.SkypeMessage:
                        message = JsonConvert.DeserializeObject<SkypeMessage>(rawMessage);
                        break;
                    case MessageType.LogShipMessage:
                        message = JsonConvert.DeserializeObject<LogShipMessage>(rawMessage);
                        break;
                    case MessageType.LogShipReplyMessage:
                        message = JsonConvert.DeserializeObject<LogShipReplyMessage>(rawMessage);
                        break;
                    case MessageType.UpdateMessage:
                        message = JsonConvert.DeserializeObject<UpdateMessage>(rawMessage);
                        break;
                    default:
                        Log.Logger.Debug("Unrecognized message type. Can't deserialize it.");
                        throw new ArgumentException("Unknown message type");
                }

                // With verification off, any message of a known type that deserializes is returned
                // as it is.
                if (!_verifySignatures)
                {
                  Log.Logger.Warn("Skipping message signature check.");
                  return message; // skip all the verification.
                }

                // Messages with a missing or invalid signature are turned into an
                // ArgumentException, so Consumer_Received skips them.
                if (ValidateMessage(message))
                {
                    Log.Logger.Debug("Message passed signature checks.");
                    return message;
                }
                throw new ArgumentException("Message failed verification");
            }
            catch (JsonException)
            {
                Log.Logger.Debug("Error deserializing base message.  Can't go on.");
                // The JsonException is replaced, so only the ArgumentException message reaches the
                // log in Consumer_Received.
                throw new ArgumentException("Message couldnt be deserialized to a known message type");
            }
        }

        /// <summary>
        ///     Verify the message has the correct signature
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        private bool ValidateMessage(MessageBase message)
        {
            // A null or empty signature fails at once, without parsing or touching the key.
            if(message.signature == null || string.Empty == message.signature)
            {
                return false;
            }
            try
            {
                // The signature is read as a JWT and checked against the org public key. Any
                // exception from parsing or checking counts as a failure.
                Jwt jwt = new Jwt(message.signature);
                if (jwt.ValidateJwt(_publicKey))
                {
                    Log.Logger.Debug("Message verified: " + message.Id);
                    return true;
                }
                Log.Logger.Debug("Message failed verification: " + message.Id);
                return false;
            }
            catch (Exception ex)
            {
                Log.Logger.Debug("Problem verifiying the message is valid. Reason: " + ex.Message);
                return false;
            }

        }

        private static byte[] FromBase64Url(string base64Url)
        {
            string padded = base64Url.Length % 4 == 0
                                ? base64Url
                                : base64Url + "====".Substring(base64Url.Length % 4);
            string base64 = padded.Replace("_", "/")
                                  .Replace("-", "+");
            return System.Convert.FromBase64String(base64);
        }


        /// <summary>
        ///     Serializes a <see cref="MessageBase" /> to a json string.
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        private string SerializeMessage(MessageBase message)
        {
            // Enum values, such as Notification.State, are written as names rather than numbers.
            // No indentation keeps the body on one line.
            JsonSerializerSettings settings = new JsonSerializerSettings();
            settings.Converters.Add(new Newtonsoft.Json.Converters.StringEnumConverter());
            settings.Formatting = Formatting.None;

            return JsonConvert.SerializeObject(message, settings);
        }

        /// <summary>
        /// Goes through the default exchange with no replyTo set.
        /// </summary>
        public void SendClientNotification(Notification notification, string correlationId, string contextId)
        {
            SendMessage(notification, correlationId, NotificationQueueName, contextId);
        }

        /// <summary>
        ///     Sends a message over the connection.
        /// </summary>
        /// <param name="message">Message to send.</param>
        /// <param name="correlationId">Optional correlation id for the message.</param> 
        /// <param name="queue">The target Queue to send the message to.</param>
        /// <param name="exchange">The Exchange to send the message through. If not sent, the message will route to the queue.</param>
        /// <param name="contextId">Optional context to tag this message so that all messages received under this channel have this context</param>
        /// <param name="delayDeliveryUntil">Optional time to delay delivery of this message until later</param>
        /// <param name="replyToQueue">Specify a different queue to receive replies. This will override the reply to of the client</param>
        public void SendMessage(MessageBase message, string correlationId, string queue, 
            string contextId = null, DateTime? delayDeliveryUntil = null,
            string exchange = null, string replyToQueue = null)
        {
            var body = SerializeMessage(message);
            byte[] bytes = Encoding.UTF8.GetBytes(body);

            Log.Logger.Debug($"Sending message to {queue}, CorrelationId: {correlationId}, Context: {contextId}, Message: {body}");


            var properties = _channel.CreateBasicProperties();
            // Receivers map this name back with Enum.TryParse, so renaming a MessageType member
            // stops older receivers from recognising it.
            properties.Type = message.MessageType.ToString();
            properties.ContentType = "application/json";
            
            //set the correlation id, if passed in
            if (!String.IsNullOrEmpty(correlationId))
            {
                properties.CorrelationId = correlationId;
            }
            
            //set the replyto, if passed in
            if (!String.IsNullOrEmpty(replyToQueue))
            {
                properties.ReplyTo = replyToQueue;
            }

            // add additional headers
            properties.Headers = new Dictionary<string, object>();
            if (!string.IsNullOrEmpty(contextId))
            {
                properties.Headers.Add("context", contextId);
            }
            // The delay only matters when exchange is a delayed-message exchange (see
            // CreateDelayedMessageExchange). The default exchange just carries the header along.
            if (delayDeliveryUntil != null)
            {
                // Measured against UtcNow, so delayDeliveryUntil must be UTC. For example, a time
                // 90.5 seconds ahead gives 90500. A time already passed gives a negative value.
                var delayTime = ((DateTime) delayDeliveryUntil) - DateTime.UtcNow;
                properties.Headers.Add("x-delay", (long) delayTime.TotalMilliseconds); // the plugin reads milliseconds
            }

            // if exchange is null, message will be routed to the queue 
            if (string.IsNullOrEmpty(exchange))
            {
              // The empty name is the AMQP default exchange, which routes straight to the queue
              // named by the routing key.
              exchange = "";
            }
            
            // The publish is not mandatory, so a message for a queue that does not exist is
            // dropped by the broker without an error here.
            _channel.BasicPublish(exchange: exchange, routingKey: queue, basicProperties: properties, body: bytes);

            Log.Logger.Debug($"Sent message to {queue}. CorrelationId: {correlationId}");

        }

        /// <summary>
        /// Declares a durable, non-auto-delete exchange that routes like a direct exchange once
        /// each message's x-delay has passed. It needs the broker's delayed message plugin, or the
        /// declare fails.
        /// </summary>
        public void CreateDelayedMessageExchange(string name)
        {
            Dictionary<string, object> args = new Dictionary<string, object>();
            args.Add("x-delayed-type", "direct");
            this._channel.ExchangeDeclare(name, "x-delayed-message", true, false, args);
        }
    }

}
