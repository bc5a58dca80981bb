using System;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using RabbitMQ.Client.Exceptions;
using RabbitMQ.Client.Framing;

namespace Prinetor.Windows.Shared.Queue
{
    /// <summary>
    ///     Handles events raised on the <see cref="QueueConnection" />
    /// </summary>
    public class QueueConnection
    {
        private IConnection _connection;
        private const int NetworkRecoveryInterval = 10;
        private const int Heartbeat = 10;
        private ConnectionFactory factory;

        /// <summary>
        ///     Creates an instance of the <see cref="QueueConnection" /> class
        /// </summary>
        /// <param name="connectionString">The connectionstring of the RabbitMQ server</param>
        public QueueConnection(string connectionString)
        {
            factory = CreateStandardConnectionFactory();
            factory.Uri = new Uri(connectionString);
            _connection = factory.CreateConnection();

            _connection.ConnectionShutdown += ConnectionShutdown;
            _connection.ConnectionBlocked += ConnectionBlocked;
            ((IRecoverable)_connection).Recovery += ConnectionRecovery;
        }

        public void ChangeConnectionDetails(string connectionString)
        {
            factory.Uri = new Uri(connectionString);
        }

        private ConnectionFactory CreateStandardConnectionFactory()
        {
            return new ConnectionFactory
            {
                AutomaticRecoveryEnabled = true,
                NetworkRecoveryInterval = TimeSpan.FromSeconds(NetworkRecoveryInterval),
                RequestedHeartbeat = Heartbeat
            };
        }

        /// <summary>
        ///     Raised when the connection is closed
        /// </summary>
        public event QueueConnectionEventHandler ConnectionClosed;

        /// <summary>
        ///     Gets the name of the server we are connected to
        /// </summary>
        public string HostName
        {
            get { return _connection?.Endpoint?.HostName; }
        }

        /// <summary>
        ///     Raised when a connection is recovered
        /// </summary>
        public event QueueConnectionEventHandler ConnectionRecovered;

        /// <summary>
        ///     Create a new <see cref="IModel" />
        /// </summary>
        /// <returns></returns>
        public IModel CreateModel()
        {
            return _connection.CreateModel();
        }

        /// <summary>
        ///     Closes the connection
        /// </summary>
        public void Close()
        {
            try
            {
                _connection.Close();
                _connection.Dispose();
            }
            catch (Exception ex)
            {
                Log.Logger.Debug($"Connection close error: {ex.Message}");
            }
        }

        /// <summary>
        ///     Raised when the connection has been recovered.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ConnectionRecovery(object sender, EventArgs e)
        {
            Log.Logger.Debug("Connection recovered");
            if (ConnectionRecovered != null)
            {
                ConnectionEventArgs args = new ConnectionEventArgs("Reconnected", Constants.ReplySuccess);
                ConnectionRecovered(this, args);
            }
        }

        /// <summary>
        ///     Raised when a connection becomes blocked
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ConnectionBlocked(object sender, ConnectionBlockedEventArgs e)
        {
            Log.Logger.Debug("Connection blocked");
        }

        /// <summary>
        ///     Raised when the connection is shutdown
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ConnectionShutdown(object sender, ShutdownEventArgs e)
        {
            Log.Logger.Debug($"Connection shutdown: {e.ReplyCode}, {e.ReplyText}");
            if (ConnectionClosed != null)
            {
                ConnectionEventArgs args = new ConnectionEventArgs(e.ReplyText, e.ReplyCode);
                ConnectionClosed(this, args);
            }
        }
    }
}
