/*
 * Runs a TCP listener and a pool of framed connections keyed by the normalized remote endpoint
 * string, so accepted, dialled and adopted sockets share one lookup. Send either hands a packet to
 * a live connection or stores a copy and starts a background dial; RegisterConnection later starts
 * that connection and flushes the stored packet. Received packets reach the constructor's callback
 * with IPv4-mapped addresses turned back into IPv4. Start must run before inbound connections are
 * accepted, and Dispose sets a closed flag that most entry points check, closes the listener and
 * disposes the registered connections.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using SIPSorcery.Sys;

namespace SIPSorcery.Net
{
    /// <summary>
    /// Raw TCP listener for ICE candidates. Accepted and dialled sockets
    /// are indexed by remote endpoint so outbound STUN/data can stay on the same socket.
    /// </summary>
    internal sealed class DirectIceTcpTransport : IDisposable
    {
        /// <summary>
        /// Applied to every socket by ConfigureSocket: 1 MiB each for the receive and send buffers.
        /// </summary>
        internal const int RECEIVE_BUFFER_BYTES = 1024 * 1024;
        internal const int SEND_BUFFER_BYTES = 1024 * 1024;
        /// <summary>
        /// Checked only in RegisterConnection, and only for keys not already in the map.
        /// </summary>
        internal const int MAX_CONNECTIONS = 64;
        // TCP keepalive on connected (accepted, dialled and adopted) sockets so a silently-dead peer
        // is detected instead of leaving the connection open. The OS handles probing, so
        // this costs near nothing during normal operation.
        internal const int KEEPALIVE_IDLE_SECONDS = 10;
        /// <summary>
        /// Seconds between keepalive probes once the idle time has passed; set only on connected
        /// sockets, not on the listener.
        /// </summary>
        internal const int KEEPALIVE_INTERVAL_SECONDS = 2;
        internal const int KEEPALIVE_RETRY_COUNT = 3;

        private static readonly ILogger logger = Log.Logger;

        /// <summary>
        /// One entry per remote-endpoint key; an entry may stay until its close callback or
        /// ResetConnections removes it.
        /// </summary>
        private readonly ConcurrentDictionary<string, IceTcpFramedConnection> _connections =
            new ConcurrentDictionary<string, IceTcpFramedConnection>();
        /// <summary>
        /// Used as a set: the byte value is never read, and TryAdd on a key acts as the guard that
        /// allows only one dial per endpoint at a time.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte> _connectAttempts =
            new ConcurrentDictionary<string, byte>();
        /// <summary>
        /// Holds a dialling socket from creation until its connect finishes, so
        /// CancelPendingConnectsExcept can close it mid-dial.
        /// </summary>
        private readonly ConcurrentDictionary<string, Socket> _pendingConnectSockets =
            new ConcurrentDictionary<string, Socket>();
        /// <summary>
        /// At most one packet per key; a later Send to an endpoint still dialling replaces the
        /// earlier copy.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte[]> _pendingFirstPackets =
            new ConcurrentDictionary<string, byte[]>();
        /// <summary>
        /// Serializes Start against the listener shutdown in Dispose.
        /// </summary>
        private readonly object _listenerLock = new object();
        private readonly IPAddress _bindAddress;
        private readonly int[] _preferredPorts;
        private readonly int _connectTimeoutMs;
        private readonly int _sendTimeoutMs;
        private readonly Action<int, IPEndPoint, byte[]> _packetReceived;

        private Socket _listener;
        private int _localPort;
        /// <summary>
        /// 0 while open, 1 once Dispose has run; set only through Interlocked.Exchange.
        /// </summary>
        private int _closed;
        /// <summary>
        /// Both values come from whichever connection most recently reported its close, including
        /// connections already replaced in the map.
        /// </summary>
        private int _lastCloseReason;
        private int _lastCloseSocketError;

        /// <summary>
        /// Stays 0 until Start binds successfully.
        /// </summary>
        internal int LocalPort => Volatile.Read(ref _localPort);
        internal int PendingConnectionAttempts => _connectAttempts.Count;
        /// <summary>
        /// Sums over a snapshot of the current connections, so connections that have closed and
        /// been removed no longer count.
        /// </summary>
        internal long QueuedBytes => _connections.Values.Sum(x => x.QueuedBytes);
        internal long PriorityQueuedBytes => _connections.Values.Sum(x => x.PriorityQueuedBytes);
        internal long DroppedPackets => _connections.Values.Sum(x => x.DroppedPackets);
        internal long SendFailures => _connections.Values.Sum(x => x.SendFailures);
        /// <summary>
        /// Reports the oldest queue age across connections and 0 when none exist; the default
        /// keeps Max from throwing when the last connection closes meanwhile.
        /// </summary>
        internal double QueueAgeMs => _connections.Values.Select(x => x.QueueAgeMs).DefaultIfEmpty(0).Max();

        /// <summary>
        /// Looks up the requested endpoint first; if that misses, it falls back to the first
        /// connected connection and then to any connection, so the info may describe a different
        /// peer. Returns false only when no connection exists or TryGetTcpInfo fails.
        /// </summary>
        internal bool TryGetTcpPathInfo(IPEndPoint remoteEndPoint, out TcpPathInfo info)
        {
            info = default;
            IceTcpFramedConnection connection = null;
            if (remoteEndPoint != null)
            {
                _connections.TryGetValue(GetKey(Normalize(remoteEndPoint)), out connection);
            }
            if (connection == null)
            {
                connection = _connections.Values.FirstOrDefault(x => x.IsConnected) ?? _connections.Values.FirstOrDefault();
            }
            return connection != null && connection.TryGetTcpInfo(out info);
        }
        internal int LastCloseReason => Volatile.Read(ref _lastCloseReason);
        internal int LastCloseSocketError => Volatile.Read(ref _lastCloseSocketError);

        internal DirectIceTcpTransport(
            IPAddress bindAddress,
            IEnumerable<int> preferredPorts,
            int connectTimeoutMs,
            int sendTimeoutMs,
            Action<int, IPEndPoint, byte[]> packetReceived)
        {
            // Drops ports outside 0..65535 and duplicates, keeping the first-seen order that Start
            // tries them in.
            _bindAddress = bindAddress;
            _preferredPorts = preferredPorts?
                .Where(x => x >= 0 && x <= IPEndPoint.MaxPort)
                .Distinct()
                .ToArray();
            if (_preferredPorts == null || _preferredPorts.Length == 0)
            {
                // Port 0 lets the OS pick an ephemeral port.
                _preferredPorts = new[] { 0 };
            }

            // Timeouts below 250 ms are raised to it; for example, 0 becomes 250.
            _connectTimeoutMs = Math.Max(250, connectTimeoutMs);
            _sendTimeoutMs = Math.Max(250, sendTimeoutMs);
            _packetReceived = packetReceived ?? throw new ArgumentNullException(nameof(packetReceived));
        }

        /// <summary>
        /// Returns true if a listener already exists and false after Dispose. Each preferred port
        /// is tried in order, and the first successful bind wins.
        /// </summary>
        internal bool Start()
        {
            lock (_listenerLock)
            {
                if (Volatile.Read(ref _closed) != 0)
                {
                    return false;
                }
                if (_listener != null)
                {
                    return true;
                }

                foreach (int preferredPort in _preferredPorts)
                {
                    Socket listener = null;
                    try
                    {
                        listener = CreateSocketForBind(_bindAddress);
                        ConfigureSocket(listener, true);
                        var bindEndPoint = CreateBindEndPoint(listener.AddressFamily, _bindAddress, preferredPort);
                        listener.Bind(bindEndPoint);
                        listener.Listen(16);
                        _listener = listener;
                        // Read back from the bound socket so that a requested port 0 reports the
                        // port the OS actually assigned.
                        Volatile.Write(ref _localPort, ((IPEndPoint)listener.LocalEndPoint).Port);
                        BeginAccept(listener);
                        logger.LogInformation("Direct ICE TCP listener started on {LocalEndPoint}.", listener.LocalEndPoint);
                        return true;
                    }
                    catch (SocketException sockEx)
                    {
                        // The half-built socket is closed and the loop moves on to the next
                        // preferred port.
                        logger.LogDebug("Direct ICE TCP could not bind port {Port}: {SocketError}.", preferredPort, sockEx.SocketErrorCode);
                        SafeClose(listener);
                    }
                    catch (ObjectDisposedException)
                    {
                        SafeClose(listener);
                    }
                }

                // _listener stays null here, so a later Start call tries every port again.
                logger.LogWarning("Direct ICE TCP listener could not bind any configured port.");
                return false;
            }
        }

        internal bool HasConnection(IPEndPoint remoteEndPoint)
        {
            if (remoteEndPoint == null)
            {
                return false;
            }

            // GetKey normalizes, so an IPv4-mapped endpoint finds the same entry as its IPv4 form.
            return _connections.TryGetValue(GetKey(remoteEndPoint), out IceTcpFramedConnection connection) &&
                   connection.IsConnected;
        }

        internal int GetLocalPort(IPEndPoint remoteEndPoint)
        {
            if (remoteEndPoint != null &&
                _connections.TryGetValue(GetKey(remoteEndPoint), out IceTcpFramedConnection connection) &&
                connection.LocalEndPoint != null)
            {
                // For a dialled socket this is its own local port, which can differ from the
                // listener's.
                return connection.LocalEndPoint.Port;
            }
            return LocalPort;
        }

        /// <summary>
        /// Returns Disconnecting after Dispose, DestinationAddressRequired for null, MessageSize
        /// for a bad buffer or length, the connection's own result when a live connection exists,
        /// and IOPending when the packet is parked for a dial.
        /// </summary>
        internal SocketError Send(IPEndPoint remoteEndPoint, byte[] buffer, int length)
        {
            if (Volatile.Read(ref _closed) != 0)
            {
                return SocketError.Disconnecting;
            }
            if (remoteEndPoint == null)
            {
                return SocketError.DestinationAddressRequired;
            }
            // Lengths above 65535 are refused; for example, 70000 yields MessageSize before any
            // lookup.
            if (buffer == null || length <= 0 || length > buffer.Length || length > ushort.MaxValue)
            {
                return SocketError.MessageSize;
            }

            IPEndPoint normalized = Normalize(remoteEndPoint);
            if (_connections.TryGetValue(GetKey(normalized), out IceTcpFramedConnection connection) &&
                connection.IsConnected)
            {
                return connection.Send(buffer, length);
            }

            string key = GetKey(normalized);
            // Copied because the caller keeps ownership of buffer; only the first length bytes are
            // kept.
            var copy = new byte[length];
            Buffer.BlockCopy(buffer, 0, copy, 0, length);
            _pendingFirstPackets[key] = copy;
            // If the dial fails, StartConnect discards this parked packet, so IOPending does not
            // guarantee delivery.
            StartConnect(normalized);
            return SocketError.IOPending;
        }

        internal void ResetConnections()
        {
            // Pending dials are closed first, then each connection is removed and disposed.
            // TryRemove makes this loop dispose each entry at most once even if a close callback
            // races it. The listener is untouched, so accepting continues.
            CancelPendingConnectsExcept(null);
            foreach (var kvp in _connections.ToArray())
            {
                if (_connections.TryRemove(kvp.Key, out IceTcpFramedConnection connection))
                {
                    connection.Dispose();
                }
            }
            _pendingFirstPackets.Clear();
        }

        /// <summary>
        /// Takes ownership of the socket, which is closed on every rejection path. Returns true
        /// also when the key already has a live connection; RegisterConnection then disposes the
        /// new wrapper and returns the existing one.
        /// </summary>
        internal bool AdoptConnectedSocket(Socket socket)
        {
            if (Volatile.Read(ref _closed) != 0 || socket == null || !socket.Connected)
            {
                SafeClose(socket);
                return false;
            }

            try
            {
                ConfigureSocket(socket, false);
                return RegisterConnection(socket) != null;
            }
            catch (SocketException sockEx)
            {
                logger.LogDebug("Direct ICE TCP could not adopt connected socket: {SocketError}.", sockEx.SocketErrorCode);
                SafeClose(socket);
                return false;
            }
            catch (ObjectDisposedException)
            {
                SafeClose(socket);
                return false;
            }
        }

        /// <summary>
        /// Runs TryConnect on the thread pool because it blocks for up to the connect timeout. A
        /// second call while a dial is running returns at the TryAdd guard, so only the parked
        /// packet changes.
        /// </summary>
        private void StartConnect(IPEndPoint remoteEndPoint)
        {
            if (Volatile.Read(ref _closed) != 0 || remoteEndPoint == null)
            {
                return;
            }

            string key = GetKey(remoteEndPoint);
            if (_connections.TryGetValue(key, out IceTcpFramedConnection connection) && connection.IsConnected)
            {
                return;
            }
            if (!_connectAttempts.TryAdd(key, 0))
            {
                return;
            }

            Task.Run(() =>
            {
                try
                {
                    IceTcpFramedConnection result = TryConnect(remoteEndPoint);
                    if (result == null)
                    {
                        // A failed dial drops the parked packet so it cannot be flushed by some
                        // later connection.
                        _pendingFirstPackets.TryRemove(key, out _);
                    }
                }
                finally
                {
                    // Clearing the marker lets a later Send try the endpoint again.
                    _connectAttempts.TryRemove(key, out _);
                }
            });
        }

        /// <summary>
        /// A blocking connect bounded by _connectTimeoutMs. Closing the socket through
        /// CancelPendingConnectsExcept shows up here as ObjectDisposedException or SocketException,
        /// and both return null.
        /// </summary>
        private IceTcpFramedConnection TryConnect(IPEndPoint remoteEndPoint)
        {
            if (Volatile.Read(ref _closed) != 0)
            {
                return null;
            }

            string key = GetKey(remoteEndPoint);
            if (_connections.TryGetValue(key, out IceTcpFramedConnection existing) && existing.IsConnected)
            {
                return existing;
            }

            Socket socket = null;
            try
            {
                socket = new Socket(remoteEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                ConfigureSocket(socket, false);
                // Another socket already dialling this key wins; this one is closed.
                if (!_pendingConnectSockets.TryAdd(key, socket))
                {
                    SafeClose(socket);
                    return null;
                }

                IAsyncResult result = socket.BeginConnect(remoteEndPoint, null, null);
                bool completed;
                using (WaitHandle wait = result.AsyncWaitHandle)
                {
                    completed = wait.WaitOne(_connectTimeoutMs);
                }

                if (!completed)
                {
                    // Closing the socket abandons the connect that is still in flight.
                    SafeClose(socket);
                    logger.LogDebug("Direct ICE TCP connect timeout to {RemoteEndPoint} after {TimeoutMs}ms.", remoteEndPoint, _connectTimeoutMs);
                    return null;
                }

                // Throws SocketException for a refused or failed connect, which is handled below.
                socket.EndConnect(result);
                return RegisterConnection(socket);
            }
            catch (SocketException sockEx)
            {
                logger.LogDebug("Direct ICE TCP connect to {RemoteEndPoint} failed: {SocketError}.", remoteEndPoint, sockEx.SocketErrorCode);
                SafeClose(socket);
                return null;
            }
            catch (ObjectDisposedException)
            {
                SafeClose(socket);
                return null;
            }
            finally
            {
                // Removes the entry only if it is still this socket, so a newer dial for the same
                // key keeps its entry.
                if (_pendingConnectSockets.TryGetValue(key, out Socket pending) && ReferenceEquals(pending, socket))
                {
                    _pendingConnectSockets.TryRemove(key, out _);
                }
            }
        }

        /// <summary>
        /// Each accept completion calls back here, forming a loop that stops once _closed is set or
        /// the listener is disposed.
        /// </summary>
        private void BeginAccept(Socket listener)
        {
            if (Volatile.Read(ref _closed) != 0)
            {
                return;
            }
            try
            {
                // ObjectDisposedException is expected after Dispose closes the listener, and it
                // ends the loop silently.
                listener.BeginAccept(EndAccept, listener);
            }
            catch (ObjectDisposedException)
            {
            }
            catch (SocketException sockEx)
            {
                if (Volatile.Read(ref _closed) == 0)
                {
                    logger.LogWarning("Direct ICE TCP accept could not start: {SocketError}.", sockEx.SocketErrorCode);
                }
            }
        }

        /// <summary>
        /// The finally re-arms the accept, so one failed accept does not stop the listener from
        /// taking further connections.
        /// </summary>
        private void EndAccept(IAsyncResult ar)
        {
            var listener = (Socket)ar.AsyncState;
            Socket accepted = null;
            try
            {
                accepted = listener.EndAccept(ar);
                ConfigureSocket(accepted, false);
                RegisterConnection(accepted);
            }
            catch (ObjectDisposedException)
            {
            }
            catch (SocketException sockEx)
            {
                if (Volatile.Read(ref _closed) == 0)
                {
                    logger.LogDebug("Direct ICE TCP accept failed: {SocketError}.", sockEx.SocketErrorCode);
                }
                SafeClose(accepted);
            }
            finally
            {
                BeginAccept(listener);
            }
        }

        /// <summary>
        /// Shared by accepted, dialled and adopted sockets. Returns the connection that ends up in
        /// the map for the key, or null when the socket is rejected.
        /// </summary>
        private IceTcpFramedConnection RegisterConnection(Socket socket)
        {
            if (socket == null || !socket.Connected || !(socket.RemoteEndPoint is IPEndPoint remote))
            {
                SafeClose(socket);
                return null;
            }

            IPEndPoint normalized = Normalize(remote);
            string key = GetKey(normalized);

            // Caps the number of concurrent connections to distinct remote endpoints.
            if (!_connections.ContainsKey(key) && _connections.Count >= MAX_CONNECTIONS)
            {
                logger.LogWarning("Direct ICE TCP rejecting connection from {RemoteEndPoint}: connection cap {MaxConnections} reached.", normalized, MAX_CONNECTIONS);
                SafeClose(socket);
                return null;
            }

            // The receive callback normalizes the endpoint before forwarding it, and the close
            // callback removes this instance by key.
            var connection = new IceTcpFramedConnection(
                socket,
                _sendTimeoutMs,
                (localPort, remoteEndPoint, packet) =>
                {
                    _packetReceived(localPort, Normalize(remoteEndPoint), packet);
                },
                closed =>
                {
                    RemoveConnection(key, closed);
                });

            // A live existing connection is kept and the new one is discarded. A dead one is
            // swapped out with TryUpdate, which succeeds only if the entry is still that instance.
            // If the entry vanished between TryAdd and TryGetValue, the loop retries the add.
            while (!_connections.TryAdd(key, connection))
            {
                if (_connections.TryGetValue(key, out IceTcpFramedConnection existing))
                {
                    if (existing.IsConnected)
                    {
                        connection.Dispose();
                        return existing;
                    }
                    if (_connections.TryUpdate(key, connection, existing))
                    {
                        existing.Dispose();
                        break;
                    }
                }
            }

            // A transport disposed meanwhile has already reset its connections: this one is
            // dropped instead of started.
            if (Volatile.Read(ref _closed) != 0)
            {
                _connections.TryRemove(key, out _);
                connection.Dispose();
                return null;
            }

            // Started before the flush so that the parked packet goes out on a running connection;
            // the send result is only logged.
            connection.Start();
            if (_pendingFirstPackets.TryRemove(key, out byte[] firstPacket))
            {
                SocketError sendError = connection.Send(firstPacket, firstPacket.Length);
                logger.LogDebug("Direct ICE TCP flushed opening ICE packet to {RemoteEndPoint}: {SocketError}.", normalized, sendError);
            }
            logger.LogInformation("Direct ICE TCP connection established {LocalEndPoint}->{RemoteEndPoint}.",
                connection.LocalEndPoint, connection.RemoteEndPoint);
            return connection;
        }

        /// <summary>
        /// Cancels pending dials to every endpoint except the nominated one and drops their parked
        /// packets; established connections stay open. A null endpoint cancels all pending dials.
        /// </summary>
        internal void KeepOnlyNominatedConnection(IPEndPoint nominatedRemoteEndPoint)
        {
            CancelPendingConnectsExcept(nominatedRemoteEndPoint == null
                ? null
                : GetKey(Normalize(nominatedRemoteEndPoint)));
        }

        /// <summary>
        /// A null winningKey matches nothing, so every pending dial is cancelled.
        /// </summary>
        private void CancelPendingConnectsExcept(string winningKey)
        {
            foreach (var kvp in _pendingConnectSockets.ToArray())
            {
                if (winningKey == null || !string.Equals(kvp.Key, winningKey, StringComparison.Ordinal))
                {
                    if (_pendingConnectSockets.TryRemove(kvp.Key, out Socket socket))
                    {
                        SafeClose(socket);
                    }
                    // Removed even if TryConnect's finally has already taken the socket out of the
                    // map.
                    _pendingFirstPackets.TryRemove(kvp.Key, out _);
                }
            }
        }

        /// <summary>
        /// Records the close details first, then removes the entry only when the map still holds
        /// this exact instance, so the close of a replaced connection does not evict its
        /// replacement.
        /// </summary>
        private void RemoveConnection(string key, IceTcpFramedConnection connection)
        {
            Interlocked.Exchange(ref _lastCloseReason, connection.CloseReason);
            Interlocked.Exchange(ref _lastCloseSocketError, connection.LastCloseSocketError);
            if (_connections.TryGetValue(key, out IceTcpFramedConnection current) && ReferenceEquals(current, connection))
            {
                _connections.TryRemove(key, out _);
            }
        }

        /// <summary>
        /// A null or wildcard address gets a dual-mode IPv6 socket that accepts both address
        /// families when the OS supports IPv6, and an IPv4 socket otherwise; a specific address
        /// uses its own family.
        /// </summary>
        private static Socket CreateSocketForBind(IPAddress bindAddress)
        {
            if (bindAddress == null || IPAddress.Any.Equals(bindAddress) || IPAddress.IPv6Any.Equals(bindAddress))
            {
                if (Socket.OSSupportsIPv6)
                {
                    var socket = new Socket(AddressFamily.InterNetworkV6, SocketType.Stream, ProtocolType.Tcp);
                    socket.DualMode = true;
                    return socket;
                }
                return new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            }
            return new Socket(bindAddress.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
        }

        private static IPEndPoint CreateBindEndPoint(AddressFamily family, IPAddress bindAddress, int port)
        {
            if (bindAddress != null && !IPAddress.Any.Equals(bindAddress) && !IPAddress.IPv6Any.Equals(bindAddress))
            {
                return new IPEndPoint(bindAddress, port);
            }
            // Pairs the wildcard with the socket's family so that the dual-mode IPv6 socket binds
            // to IPv6Any.
            return new IPEndPoint(family == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, port);
        }

        private static void ConfigureSocket(Socket socket, bool isListener)
        {
            // Disables Nagle so that small STUN packets are not held back waiting to be coalesced.
            socket.NoDelay = true;
            socket.ReceiveBufferSize = RECEIVE_BUFFER_BYTES;
            socket.SendBufferSize = SEND_BUFFER_BYTES;
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
            if (!isListener)
            {
                // Detect a silently-dead peer instead of waiting for OS-level TCP retransmission
                // timeouts. Best effort: the options may be unsupported on some platforms, so
                // failures are swallowed.
                try
                {
                    socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveTime, KEEPALIVE_IDLE_SECONDS);
                    socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveInterval, KEEPALIVE_INTERVAL_SECONDS);
                    socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveRetryCount, KEEPALIVE_RETRY_COUNT);
                }
                catch (SocketException) { }
                catch (PlatformNotSupportedException) { }
            }
            if (isListener)
            {
                // Requests exclusive use of the bound address for the listening socket.
                socket.ExclusiveAddressUse = true;
            }
        }

        private static IPEndPoint Normalize(IPEndPoint endPoint)
        {
            return endPoint?.Address?.IsIPv4MappedToIPv6 == true
                ? new IPEndPoint(endPoint.Address.MapToIPv4(), endPoint.Port)
                : endPoint;
        }

        private static string GetKey(IPEndPoint endPoint) => Normalize(endPoint).ToString();

        /// <summary>
        /// Tolerates a null socket and swallows close errors so that cleanup paths cannot throw.
        /// </summary>
        private static void SafeClose(Socket socket)
        {
            try
            {
                socket?.Close();
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        public void Dispose()
        {
            // The exchange runs the shutdown only once, and setting the flag first makes
            // concurrent accepts and registrations see the transport as closed.
            if (Interlocked.Exchange(ref _closed, 1) != 0)
            {
                return;
            }

            lock (_listenerLock)
            {
                // Closing the listener ends the accept loop through ObjectDisposedException.
                SafeClose(_listener);
                _listener = null;
            }
            ResetConnections();
        }
    }
}
