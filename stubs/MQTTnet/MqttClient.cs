// Stand-in for MQTTnet: MQTTnet is served only for net8.0, so this net48 library was written from the calls
// that src/EdgeMqtt.cs makes, with the MQTTnet 4 names it uses. It is not the maker's code.
// This file is the MQTT 3.1.1 client itself: CONNECT/CONNACK, SUBSCRIBE/SUBACK, PUBLISH received at QoS 0 and 1
// (PUBACK for 1), PINGREQ every keep-alive period, DISCONNECT; TCP, or TLS through SslStream.

using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;

namespace MQTTnet.Client
{
    internal sealed class MqttClient : IMqttClient
    {
        private readonly object _gate = new();
        private Connection? _connection;
        private bool _connecting, _disposed;
        private int _lastPacketId;

        public event Func<MqttClientConnectedEventArgs, Task>? ConnectedAsync;
        public event Func<MqttClientDisconnectedEventArgs, Task>? DisconnectedAsync;
        public event Func<MqttApplicationMessageReceivedEventArgs, Task>? ApplicationMessageReceivedAsync;

        /// <summary>
        /// ConnectAsync returns a bare Task here. MQTTnet 4 returns an MqttClientConnectResult.
        /// </summary>
        public async Task ConnectAsync(MqttClientOptions options, CancellationToken cancellationToken = default)
        {
            if (options is null) throw new ArgumentNullException(nameof(options));
            lock (_gate)
            {
                if (_disposed) throw new ObjectDisposedException(nameof(IMqttClient));
                if (_connecting || _connection is { IsClosed: false })
                    throw new InvalidOperationException("The MQTT client is already connected or connecting.");
                _connecting = true;
            }

            Connection connection;
            try
            {
                connection = await Connection.OpenAsync(this, options, cancellationToken).ConfigureAwait(false);
                lock (_gate)
                {
                    if (_disposed) { connection.Close(raiseDisconnected: false); throw new ObjectDisposedException(nameof(IMqttClient)); }
                    _connection = connection;
                }
            }
            catch (Exception)
            {
                // A failed attempt is reported like a dropped connection, so a reconnect handler keeps trying
                // (not after Dispose: RaiseDisconnected checks).
                RaiseDisconnected();
                throw;
            }
            finally
            {
                lock (_gate) _connecting = false;
            }

            connection.Start();
            // The connected event arguments here carry nothing. In MQTTnet the
            // MqttClientConnectedEventArgs holds the ConnectResult from CONNACK.
            await RaiseAsync(ConnectedAsync, new MqttClientConnectedEventArgs()).ConfigureAwait(false);
        }

        /// <summary>
        /// SubscribeAsync returns a bare Task here, so the SUBACK return codes never reach the
        /// caller. MQTTnet 4 returns an MqttClientSubscribeResult with one result code per topic
        /// filter.
        /// </summary>
        public Task SubscribeAsync(MqttClientSubscribeOptions options, CancellationToken cancellationToken = default)
        {
            if (options is null) throw new ArgumentNullException(nameof(options));
            Connection connection = CurrentConnection();
            ushort packetId = (ushort)((uint)Interlocked.Increment(ref _lastPacketId) % ushort.MaxValue + 1);
            return connection.SubscribeAsync(packetId, options.TopicFilters, cancellationToken);
        }

        public async Task DisconnectAsync(CancellationToken cancellationToken = default)
        {
            Connection? connection;
            lock (_gate) connection = _connection;
            if (connection is null || connection.IsClosed) return;
            try { await connection.SendAsync(Packets.Disconnect, cancellationToken).ConfigureAwait(false); }
            catch (Exception) { /* the connection is closed below either way */ }
            connection.Close(raiseDisconnected: true);
        }

        public void Dispose()
        {
            Connection? connection;
            lock (_gate)
            {
                if (_disposed) return;
                _disposed = true;
                connection = _connection;
                _connection = null;
            }
            connection?.Close(raiseDisconnected: false);
        }

        private Connection CurrentConnection()
        {
            lock (_gate)
            {
                if (_disposed) throw new ObjectDisposedException(nameof(IMqttClient));
                // Without a live connection this throws InvalidOperationException. MQTTnet 4
                // throws MqttClientNotConnectedException in that case.
                if (_connection is null || _connection.IsClosed)
                    throw new InvalidOperationException("The MQTT client is not connected.");
                return _connection;
            }
        }

        internal Task OnMessageAsync(MqttApplicationMessage message)
            => RaiseAsync(ApplicationMessageReceivedAsync, new MqttApplicationMessageReceivedEventArgs(message));

        internal void OnClosed(Connection connection, bool raiseDisconnected)
        {
            lock (_gate)
            {
                if (_connection == connection) _connection = null;
            }
            if (raiseDisconnected) RaiseDisconnected();
        }

        /// <summary>Runs the handlers on the thread pool: they may wait and reconnect (EdgeMqtt does) without
        /// holding up the receive loop or nesting inside a failed ConnectAsync.</summary>
        private void RaiseDisconnected()
        {
            lock (_gate) if (_disposed) return;
            _ = Task.Run(() => RaiseAsync(DisconnectedAsync, new MqttClientDisconnectedEventArgs()));
        }

        /// <summary>Awaits each handler in turn; a handler's exception is traced and does not stop the client.</summary>
        private static async Task RaiseAsync<T>(Func<T, Task>? handlers, T args)
        {
            if (handlers is null) return;
            foreach (Func<T, Task> handler in handlers.GetInvocationList())
            {
                try { await handler(args).ConfigureAwait(false); }
                catch (Exception ex) { Trace.TraceWarning($"MQTT {typeof(T).Name} handler failed: {ex}"); }
            }
        }
    }

    /// <summary>One open connection to the broker: its stream, receive loop and keep-alive loop.</summary>
    internal sealed class Connection
    {
        private readonly MqttClient _owner;
        private readonly Socket _socket;
        private readonly Stream _stream;
        private readonly TimeSpan _keepAlive, _timeout;
        private readonly SemaphoreSlim _writeLock = new(1, 1);
        private readonly CancellationTokenSource _closing = new();
        private readonly ConcurrentDictionary<ushort, TaskCompletionSource<byte[]>> _pendingSubAcks = new();
        private Task _dispatch = Task.CompletedTask; // received messages, handed to the handlers one after another
        private volatile bool _pingOutstanding;
        private int _closed;

        private Connection(MqttClient owner, Socket socket, Stream stream, MqttClientOptions options)
        {
            _owner = owner; _socket = socket; _stream = stream;
            _keepAlive = options.KeepAlivePeriod; _timeout = options.Timeout;
        }

        public bool IsClosed => Volatile.Read(ref _closed) != 0;

        public static async Task<Connection> OpenAsync(MqttClient owner, MqttClientOptions options, CancellationToken cancellationToken)
        {
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            limit.CancelAfter(options.Timeout);
            Socket? socket = null;
            Stream? stream = null;
            // On net48 socket and stream calls do not watch a token: closing the socket ends them instead.
            using var abort = limit.Token.Register(() => { try { socket?.Close(); } catch (Exception) { } });
            try
            {
                socket = await ConnectSocketAsync(options.Host, options.Port, s => socket = s, limit.Token).ConfigureAwait(false);
                stream = new NetworkStream(socket, ownsSocket: true);
                if (options.UseTls)
                {
                    var ssl = new SslStream(stream, leaveInnerStreamOpen: false);
                    stream = ssl;
                    await ssl.AuthenticateAsClientAsync(options.Host).ConfigureAwait(false);
                }

                byte[] connect = Packets.Connect(options);
                await stream.WriteAsync(connect, 0, connect.Length, limit.Token).ConfigureAwait(false);
                await stream.FlushAsync(limit.Token).ConfigureAwait(false);

                var (header, body) = await Packets.ReadAsync(stream, limit.Token).ConfigureAwait(false);
                if (header >> 4 != Packets.ConnAckType || body.Length < 2)
                    throw new IOException($"MQTT broker answered CONNECT with packet type {header >> 4} instead of CONNACK.");
                // A refused CONNACK throws IOException here. MQTTnet 4 throws
                // MqttConnectingFailedException, which carries the connect result.
                if (body[1] != 0)
                    throw new IOException($"MQTT broker refused the connection: {Packets.ConnAckReason(body[1])} (return code {body[1]}).");

                return new Connection(owner, socket, stream, options);
            }
            catch (Exception ex)
            {
                try { stream?.Dispose(); socket?.Close(); } catch (Exception) { }
                if (limit.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
                    throw new TimeoutException($"MQTT connection to {options.Host}:{options.Port} timed out after {options.Timeout.TotalSeconds:0} s.", ex);
                if (cancellationToken.IsCancellationRequested) throw new OperationCanceledException(cancellationToken);
                throw;
            }
        }

        /// <summary>Tries each address of the host (IPv4 or IPv6); <paramref name="current"/> learns each socket so a timeout can close it.</summary>
        private static async Task<Socket> ConnectSocketAsync(string host, int port, Action<Socket> current, CancellationToken cancellationToken)
        {
            IPAddress[] addresses = IPAddress.TryParse(host, out IPAddress? ip)
                ? new[] { ip }
                : await Dns.GetHostAddressesAsync(host).ConfigureAwait(false);
            Exception? last = null;
            foreach (IPAddress address in addresses)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
                current(socket);
                try
                {
                    await Task.Factory.FromAsync(socket.BeginConnect, socket.EndConnect, new IPEndPoint(address, port), null)
                        .ConfigureAwait(false);
                    return socket;
                }
                catch (Exception ex) { socket.Close(); last = ex; }
            }
            throw last ?? new IOException($"No address found for MQTT host '{host}'.");
        }

        public void Start()
        {
            _ = Task.Run(ReceiveLoopAsync);
            if (_keepAlive > TimeSpan.Zero) _ = Task.Run(KeepAliveLoopAsync);
        }

        public async Task SendAsync(byte[] packet, CancellationToken cancellationToken = default)
        {
            await _writeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                if (IsClosed) throw new IOException("The MQTT connection is closed.");
                await _stream.WriteAsync(packet, 0, packet.Length, cancellationToken).ConfigureAwait(false);
                await _stream.FlushAsync(cancellationToken).ConfigureAwait(false);
            }
            finally { _writeLock.Release(); }
        }

        public async Task SubscribeAsync(ushort packetId, IReadOnlyList<string> topicFilters, CancellationToken cancellationToken)
        {
            // Continuations run elsewhere, so a handler that subscribes again never blocks the receive loop.
            var subAck = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
            _pendingSubAcks[packetId] = subAck;
            try
            {
                if (IsClosed) throw new IOException("The MQTT connection is closed.");
                await SendAsync(Packets.Subscribe(packetId, topicFilters), cancellationToken).ConfigureAwait(false);
                Task done = await Task.WhenAny(subAck.Task, Task.Delay(_timeout, cancellationToken)).ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();
                if (done != subAck.Task) throw new TimeoutException("The MQTT broker did not answer SUBSCRIBE with SUBACK.");
                await subAck.Task.ConfigureAwait(false); // a closed connection fails it
                // A refused filter (return code 0x80) is not an error here, as in MQTTnet: its result just says so.
            }
            finally { _pendingSubAcks.TryRemove(packetId, out _); }
        }

        private async Task ReceiveLoopAsync()
        {
            try
            {
                while (true)
                {
                    var (header, body) = await Packets.ReadAsync(_stream, _closing.Token).ConfigureAwait(false);
                    _pingOutstanding = false;
                    switch (header >> 4)
                    {
                        case Packets.PublishType:
                            OnPublish(header, body);
                            break;
                        case Packets.SubAckType:
                            if (body.Length >= 2 && _pendingSubAcks.TryGetValue(Packets.ReadUInt16(body, 0), out var subAck))
                                subAck.TrySetResult(body);
                            break;
                        case Packets.PingRespType:
                            break;
                        default:
                            throw new IOException($"Unexpected MQTT packet type {header >> 4} from the broker.");
                    }
                }
            }
            catch (Exception ex)
            {
                if (!IsClosed) Trace.TraceInformation($"MQTT connection lost: {ex.Message}");
                Close(raiseDisconnected: true);
            }
        }

        private void OnPublish(byte header, byte[] body)
        {
            int qos = (header >> 1) & 3;
            // A QoS 2 PUBLISH makes the receive loop fail and close the connection here. MQTTnet
            // completes the QoS 2 exchange (PUBREC, PUBREL, PUBCOMP) and delivers the message.
            if (qos > 1) throw new IOException("PUBLISH at QoS 2 received, but subscriptions ask for QoS 1 at most.");
            int pos = 0;
            string topic = Packets.ReadString(body, ref pos);
            ushort packetId = 0;
            if (qos == 1) { packetId = Packets.ReadUInt16(body, pos); pos += 2; }
            var message = new MqttApplicationMessage(topic, new ArraySegment<byte>(body, pos, body.Length - pos));

            // Only this loop touches _dispatch: messages reach the handlers in order, while reading goes on.
            _dispatch = _dispatch.ContinueWith(async _ =>
            {
                await _owner.OnMessageAsync(message).ConfigureAwait(false);
                if (qos == 1)
                {
                    try { await SendAsync(Packets.PubAck(packetId)).ConfigureAwait(false); }
                    catch (Exception) { /* connection gone: the broker sends it again on a kept session */ }
                }
            }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default).Unwrap();
        }

        private async Task KeepAliveLoopAsync()
        {
            try
            {
                while (!IsClosed)
                {
                    await Task.Delay(_keepAlive, _closing.Token).ConfigureAwait(false);
                    // Nothing at all (not even PINGRESP) came back within a whole period since the last PINGREQ.
                    if (_pingOutstanding) throw new TimeoutException("The MQTT broker did not answer PINGREQ.");
                    _pingOutstanding = true;
                    await SendAsync(Packets.PingReq, _closing.Token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (IsClosed) { }
            catch (Exception ex)
            {
                if (!IsClosed) Trace.TraceInformation($"MQTT keep-alive failed: {ex.Message}");
                Close(raiseDisconnected: true);
            }
        }

        /// <summary>Closes once; pending SUBSCRIBEs fail, and the client is told (raising DisconnectedAsync if asked).</summary>
        public void Close(bool raiseDisconnected)
        {
            if (Interlocked.Exchange(ref _closed, 1) != 0) return;
            _closing.Cancel();
            try { _stream.Dispose(); } catch (Exception) { }
            try { _socket.Close(); } catch (Exception) { }
            foreach (var pending in _pendingSubAcks.Values)
                pending.TrySetException(new IOException("The MQTT connection was closed."));
            _owner.OnClosed(this, raiseDisconnected);
        }
    }

    /// <summary>MQTT 3.1.1 packet encoding and decoding.</summary>
    internal static class Packets
    {
        public const int ConnAckType = 2, PublishType = 3, SubAckType = 9, PingRespType = 13;
        public static readonly byte[] PingReq = { 0xC0, 0x00 };
        public static readonly byte[] Disconnect = { 0xE0, 0x00 };

        public static byte[] Connect(MqttClientOptions o)
        {
            var body = new MemoryStream();
            WriteString(body, "MQTT");
            body.WriteByte(4); // protocol level 4 = MQTT 3.1.1
            int flags = o.CleanSession ? 0x02 : 0;
            if (o.UserName is not null) flags |= 0x80;
            if (o.UserName is not null && o.Password is not null) flags |= 0x40; // a password needs a user name
            body.WriteByte((byte)flags);
            WriteUInt16(body, (int)o.KeepAlivePeriod.TotalSeconds);
            WriteString(body, o.ClientId);
            if ((flags & 0x80) != 0) WriteString(body, o.UserName!);
            if ((flags & 0x40) != 0) WriteString(body, o.Password!);
            return Frame(0x10, body);
        }

        public static byte[] Subscribe(ushort packetId, IReadOnlyList<string> topicFilters)
        {
            var body = new MemoryStream();
            WriteUInt16(body, packetId);
            foreach (string filter in topicFilters)
            {
                WriteString(body, filter);
                // Every filter asks for QoS 1 here, with no way to choose. MQTTnet's
                // MqttTopicFilterBuilder asks for QoS 0 (at most once) unless another level is set
                // on it.
                body.WriteByte(1); // requested QoS 1: a command published at QoS 1 arrives at QoS 1
            }
            return Frame(0x82, body);
        }

        public static byte[] PubAck(ushort packetId) => new byte[] { 0x40, 0x02, (byte)(packetId >> 8), (byte)packetId };

        public static string ConnAckReason(byte code) => code switch
        {
            1 => "unacceptable protocol version",
            2 => "client identifier rejected",
            3 => "server unavailable",
            4 => "bad user name or password",
            5 => "not authorized",
            _ => "unknown reason",
        };

        /// <summary>Reads one packet: fixed header byte, remaining length, body.</summary>
        public static async Task<(byte Header, byte[] Body)> ReadAsync(Stream stream, CancellationToken cancellationToken)
        {
            var one = new byte[1];
            await ReadExactlyAsync(stream, one, cancellationToken).ConfigureAwait(false);
            byte header = one[0];
            int length = 0;
            for (int i = 0, shift = 0; ; i++, shift += 7)
            {
                if (i == 4) throw new IOException("Malformed MQTT remaining length.");
                await ReadExactlyAsync(stream, one, cancellationToken).ConfigureAwait(false);
                length |= (one[0] & 0x7F) << shift;
                if ((one[0] & 0x80) == 0) break;
            }
            var body = new byte[length];
            await ReadExactlyAsync(stream, body, cancellationToken).ConfigureAwait(false);
            return (header, body);
        }

        private static async Task ReadExactlyAsync(Stream stream, byte[] buffer, CancellationToken cancellationToken)
        {
            for (int read = 0; read < buffer.Length;)
            {
                int n = await stream.ReadAsync(buffer, read, buffer.Length - read, cancellationToken).ConfigureAwait(false);
                if (n == 0) throw new EndOfStreamException("The MQTT broker closed the connection.");
                read += n;
            }
        }

        public static ushort ReadUInt16(byte[] data, int pos)
        {
            if (pos + 2 > data.Length) throw new IOException("Truncated MQTT packet.");
            return (ushort)(data[pos] << 8 | data[pos + 1]);
        }

        public static string ReadString(byte[] data, ref int pos)
        {
            int length = ReadUInt16(data, pos);
            if (pos + 2 + length > data.Length) throw new IOException("Truncated MQTT packet.");
            string s = Encoding.UTF8.GetString(data, pos + 2, length);
            pos += 2 + length;
            return s;
        }

        private static void WriteUInt16(Stream s, int value)
        {
            s.WriteByte((byte)(value >> 8));
            s.WriteByte((byte)value);
        }

        private static void WriteString(Stream s, string value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            if (bytes.Length > ushort.MaxValue) throw new ArgumentException("An MQTT string is limited to 65535 bytes.");
            WriteUInt16(s, bytes.Length);
            s.Write(bytes, 0, bytes.Length);
        }

        private static byte[] Frame(byte header, MemoryStream body)
        {
            var packet = new MemoryStream();
            packet.WriteByte(header);
            long length = body.Length;
            if (length > 268_435_455) throw new ArgumentException("MQTT packet too large.");
            do
            {
                byte b = (byte)(length % 128);
                length /= 128;
                packet.WriteByte(length > 0 ? (byte)(b | 0x80) : b);
            } while (length > 0);
            body.Position = 0;
            body.CopyTo(packet);
            return packet.ToArray();
        }
    }
}
