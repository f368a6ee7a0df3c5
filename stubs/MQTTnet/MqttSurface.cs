// Stand-in for MQTTnet: MQTTnet is served only for net8.0, so this net48 library was written from the calls
// that src/EdgeMqtt.cs makes, with the MQTTnet 4 names it uses. It is not the maker's code.
// This file has the public surface (factory, client interface, option/subscribe builders, event arguments);
// MqttClient.cs speaks MQTT 3.1.1 over TCP (TLS through SslStream when WithTls is set).

using MQTTnet.Client;

namespace MQTTnet
{
    public sealed class MqttFactory
    {
        public IMqttClient CreateMqttClient() => new MqttClient();
    }

    /// <summary>One topic filter of a SUBSCRIBE (see MqttClientSubscribeOptionsBuilder.WithTopicFilter).</summary>
    public sealed class MqttTopicFilterBuilder
    {
        internal string? Topic { get; private set; }

        public MqttTopicFilterBuilder WithTopic(string topic)
        {
            Topic = topic;
            return this;
        }
    }

    /// <summary>A PUBLISH received from the broker.</summary>
    public sealed class MqttApplicationMessage
    {
        /// <summary>
        /// Topic and payload are set only here and stay read-only, unlike MQTTnet, whose
        /// MqttApplicationMessage has a public constructor and settable properties.
        /// </summary>
        internal MqttApplicationMessage(string topic, ArraySegment<byte> payloadSegment)
        {
            Topic = topic;
            PayloadSegment = payloadSegment;
        }

        public string Topic { get; }
        public ArraySegment<byte> PayloadSegment { get; }
    }
}

namespace MQTTnet.Client
{
    public interface IMqttClient : IDisposable
    {
        /// <summary>Raised after CONNACK accepted the connection; awaited by ConnectAsync.</summary>
        event Func<MqttClientConnectedEventArgs, Task>? ConnectedAsync;

        /// <summary>Raised when the connection ends (dropped, DisconnectAsync) or a ConnectAsync attempt fails;
        /// not raised after Dispose.</summary>
        event Func<MqttClientDisconnectedEventArgs, Task>? DisconnectedAsync;

        /// <summary>Raised for each PUBLISH received, one at a time in arrival order; QoS 1 is acknowledged after the handlers ran.</summary>
        event Func<MqttApplicationMessageReceivedEventArgs, Task>? ApplicationMessageReceivedAsync;

        /// <summary>Opens TCP (and TLS), sends CONNECT and waits for CONNACK; a refused return code throws.</summary>
        Task ConnectAsync(MqttClientOptions options, CancellationToken cancellationToken = default);

        /// <summary>Sends SUBSCRIBE (each filter asks for QoS 1) and waits for SUBACK.</summary>
        Task SubscribeAsync(MqttClientSubscribeOptions options, CancellationToken cancellationToken = default);

        /// <summary>Sends DISCONNECT and closes the connection; does nothing when not connected.</summary>
        Task DisconnectAsync(CancellationToken cancellationToken = default);
    }

    public sealed class MqttClientOptions
    {
        internal string Host { get; set; } = "";
        internal int Port { get; set; }
        internal string? UserName { get; set; }
        internal string? Password { get; set; }
        internal string ClientId { get; set; } = "";
        internal TimeSpan KeepAlivePeriod { get; set; } = TimeSpan.FromSeconds(15);
        internal bool CleanSession { get; set; } = true;
        internal bool UseTls { get; set; }
        /// <summary>Limit for opening the connection up to CONNACK, and for waiting on a SUBACK.</summary>
        internal TimeSpan Timeout { get; } = TimeSpan.FromSeconds(10);
    }

    public sealed class MqttClientOptionsBuilder
    {
        private readonly MqttClientOptions _options = new();

        public MqttClientOptionsBuilder WithTcpServer(string server, int port)
        {
            _options.Host = server;
            _options.Port = port;
            return this;
        }

        public MqttClientOptionsBuilder WithCredentials(string username, string password)
        {
            _options.UserName = username;
            _options.Password = password;
            return this;
        }

        public MqttClientOptionsBuilder WithClientId(string clientId)
        {
            _options.ClientId = clientId ?? "";
            return this;
        }

        public MqttClientOptionsBuilder WithKeepAlivePeriod(TimeSpan value)
        {
            _options.KeepAlivePeriod = value;
            return this;
        }

        public MqttClientOptionsBuilder WithCleanSession(bool value = true)
        {
            _options.CleanSession = value;
            return this;
        }

        /// <summary>TLS with the system's certificate checks (the server name is the host given to WithTcpServer).</summary>
        public MqttClientOptionsBuilder WithTls()
        {
            _options.UseTls = true;
            return this;
        }

        public MqttClientOptions Build()
        {
            if (string.IsNullOrEmpty(_options.Host))
                throw new InvalidOperationException("No server given: call WithTcpServer first.");
            if (_options.Port is <= 0 or > 65535)
                throw new ArgumentOutOfRangeException(nameof(MqttClientOptions.Port), _options.Port, "Port must be 1-65535.");
            if (_options.KeepAlivePeriod < TimeSpan.Zero || _options.KeepAlivePeriod.TotalSeconds > ushort.MaxValue)
                throw new ArgumentOutOfRangeException(nameof(MqttClientOptions.KeepAlivePeriod));
            return _options;
        }
    }

    public sealed class MqttClientSubscribeOptions
    {
        internal List<string> TopicFilters { get; } = new();
    }

    public sealed class MqttClientSubscribeOptionsBuilder
    {
        private readonly MqttClientSubscribeOptions _options = new();

        public MqttClientSubscribeOptionsBuilder WithTopicFilter(Action<MqttTopicFilterBuilder> topicFilterBuilder)
        {
            var f = new MqttTopicFilterBuilder();
            topicFilterBuilder(f);
            if (string.IsNullOrEmpty(f.Topic))
                throw new ArgumentException("The topic filter has no topic (call WithTopic).", nameof(topicFilterBuilder));
            _options.TopicFilters.Add(f.Topic!);
            return this;
        }

        public MqttClientSubscribeOptions Build()
        {
            if (_options.TopicFilters.Count == 0)
                throw new InvalidOperationException("A subscription needs at least one topic filter.");
            return _options;
        }
    }

    public sealed class MqttClientConnectedEventArgs
    {
        internal MqttClientConnectedEventArgs() { }
    }

    /// <summary>
    /// Carries no data in this stub, unlike MQTTnet, whose arguments give the disconnect reason,
    /// the exception and whether the client had been connected.
    /// </summary>
    public sealed class MqttClientDisconnectedEventArgs
    {
        internal MqttClientDisconnectedEventArgs() { }
    }

    public sealed class MqttApplicationMessageReceivedEventArgs
    {
        internal MqttApplicationMessageReceivedEventArgs(MqttApplicationMessage applicationMessage)
            => ApplicationMessage = applicationMessage;

        public MqttApplicationMessage ApplicationMessage { get; }
    }
}
