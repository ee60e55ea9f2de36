/*
 * Carries framed packets over one accepted TCP connection. Each outgoing packet gets a two-byte
 * big-endian length prefix, is copied into a pooled array and goes on a priority or a normal
 * queue, and one background sender drains them through a blocking socket with a send timeout,
 * priority first. A separate reader loop strips the same prefix from incoming bytes and hands each
 * payload, the local port and the remote endpoint to the supplied callback. Send and both loops
 * share the queues, byte counters and closed flag under one lock, and whichever loop ends first
 * calls Close, which shuts the socket, returns queued buffers to the pool and fires the closed
 * callback. Start must run before queued frames move, and TryGetTcpInfo fills a TcpPathInfo
 * snapshot of Windows TCP statistics.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace SIPSorcery.Net;

/// <summary>Observable SIO_TCP_INFO_V0 data for an accepted TCP candidate pair.</summary>
public readonly struct TcpPathInfo
{
    /// <summary>Initializes a new observability snapshot.</summary>
    public TcpPathInfo(int state, uint mss, ulong connectionTimeMs, uint rttUs, uint bytesInFlight, uint cwnd, uint sndWnd, uint rcvWnd, ulong bytesOut, ulong bytesIn, uint bytesRetrans, uint fastRetrans, uint dupAcksIn, uint timeoutEpisodes, byte synRetrans)
    {
        State = state;
        Mss = mss;
        ConnectionTimeMs = connectionTimeMs;
        RttUs = rttUs;
        BytesInFlight = bytesInFlight;
        Cwnd = cwnd;
        SndWnd = sndWnd;
        RcvWnd = rcvWnd;
        BytesOut = bytesOut;
        BytesIn = bytesIn;
        BytesRetrans = bytesRetrans;
        FastRetrans = fastRetrans;
        DupAcksIn = dupAcksIn;
        TimeoutEpisodes = timeoutEpisodes;
        SynRetrans = synRetrans;
    }

    /// <summary>Windows TCP state value.</summary>
    public int State { get; }

    /// <summary>MSS reported by the stack.</summary>
    public uint Mss { get; }

    /// <summary>Connection time in milliseconds.</summary>
    public ulong ConnectionTimeMs { get; }

    /// <summary>Smoothed RTT in microseconds.</summary>
    public uint RttUs { get; }

    /// <summary>Bytes currently in flight.</summary>
    public uint BytesInFlight { get; }

    /// <summary>Congestion window in bytes.</summary>
    public uint Cwnd { get; }

    /// <summary>Remote send window in bytes.</summary>
    public uint SndWnd { get; }

    /// <summary>Local receive window in bytes.</summary>
    public uint RcvWnd { get; }

    /// <summary>Lifetime TCP bytes transmitted.</summary>
    public ulong BytesOut { get; }

    /// <summary>Lifetime TCP bytes received.</summary>
    public ulong BytesIn { get; }

    /// <summary>Bytes retransmitted by Windows.</summary>
    public uint BytesRetrans { get; }

    /// <summary>Fast-retransmit episodes.</summary>
    public uint FastRetrans { get; }

    /// <summary>Duplicate ACK count.</summary>
    public uint DupAcksIn { get; }

    /// <summary>Timeout episodes from Windows transmission control.</summary>
    public uint TimeoutEpisodes { get; }

    /// <summary>SYN retransmission count.</summary>
    public byte SynRetrans { get; }
}

/// <summary>Serializes one accepted ICE-TCP pair onto a bounded priority/normal
/// queue and drains them through a single blocking socket.</summary>
internal sealed class IceTcpFramedConnection : IDisposable
{
    /// <summary>
    /// A queued pooled frame: its prefix plus payload, the count of bytes actually used (the rented
    /// array can be longer) and its Stopwatch enqueue time, which QueueAgeMs reads.
    /// </summary>
    private readonly struct QueuedPacket
    {
        internal readonly byte[] Buffer;
        internal readonly int Length;
        internal readonly long EnqueuedTimestamp;

        internal QueuedPacket( byte[] buffer, int length, long enqueuedTimestamp )
        {
            Buffer = buffer;
            Length = length;
            EnqueuedTimestamp = enqueuedTimestamp;
        }
    }

    /// <summary>
    /// Per-queue caps. A frame is dropped when it would push its own queue past the byte cap or
    /// that queue already holds the packet cap, so a full normal queue does not block priority
    /// frames and the reverse.
    /// </summary>
    private const int MAX_PRIORITY_QUEUE_BYTES = 256 * 1024;
    internal const int MAX_NORMAL_QUEUE_BYTES = 8 * 1024 * 1024;
    private const int MAX_PRIORITY_QUEUE_PACKETS = 512;
    internal const int MAX_NORMAL_QUEUE_PACKETS = 8192;
    private const int SIO_TCP_INFO = unchecked((int)0xd8000027);
    /// <summary>
    /// The minimum byte count IOControl must return before TryGetTcpInfo parses a snapshot.
    /// </summary>
    private const int TCP_INFO_V0_SIZE = 88;

    private readonly Socket _socket;
    private readonly object _queueLock = new object();
    private readonly Queue<QueuedPacket> _prioritySendQueue = new Queue<QueuedPacket>();
    private readonly Queue<QueuedPacket> _normalSendQueue = new Queue<QueuedPacket>();
    private readonly Action<int, IPEndPoint, byte[]> _packetReceived;
    private readonly Action<IceTcpFramedConnection> _closedCallback;
    private readonly int _sendTimeoutMs;
    /// <summary>
    /// Byte totals include the two-byte prefix of every queued frame. They change under _queueLock
    /// through Interlocked, so the public properties can read them without the lock.
    /// </summary>
    private long _priorityQueuedBytes;
    private long _normalQueuedBytes;
    private long _droppedPackets;
    private long _sendFailures;
    /// <summary>
    /// 0 while open and 1 once Close has begun; only Close sets it, through Interlocked.Exchange,
    /// so teardown runs once.
    /// </summary>
    private int _closed;
    private int _closeReason; // 0 none, 1 remote EOF, 2 socket error, 3 local close.
    private int _closeSocketError;

    internal IceTcpFramedConnection( Socket socket, int sendTimeoutMs, Action<int, IPEndPoint, byte[]> packetReceived, Action<IceTcpFramedConnection> closedCallback )
    {
        _socket = socket ?? throw new ArgumentNullException( nameof( socket ) );
        // The send timeout is clamped to at least 250 ms, so 100 becomes 250; SendLoop's blocking
        // sends then throw within a bounded time instead of waiting on a stalled peer.
        _sendTimeoutMs = Math.Max( 250, sendTimeoutMs );
        _packetReceived = packetReceived ?? throw new ArgumentNullException( nameof( packetReceived ) );
        // The closed callback may be null; Close invokes it with a null check.
        _closedCallback = closedCallback;
    }

    internal IPEndPoint LocalEndPoint => _socket.LocalEndPoint as IPEndPoint;
    internal IPEndPoint RemoteEndPoint => _socket.RemoteEndPoint as IPEndPoint;
    /// <summary>
    /// True only while Close has not started and the socket still reports a connection.
    /// </summary>
    internal bool IsConnected => Volatile.Read( ref _closed ) == 0 && _socket.Connected;
    internal int CloseReason => Volatile.Read( ref _closeReason );
    internal int LastCloseSocketError => Volatile.Read( ref _closeSocketError );

    /// <summary>Queries Windows SIO_TCP_INFO_V0. Returns false outside Windows
    /// or when the socket is no longer connected.</summary>
    internal bool TryGetTcpInfo( out TcpPathInfo info )
    {
        info = default;
        // Returns false without touching the socket once the connection is closed, or on any
        // platform but Windows.
        if( Volatile.Read( ref _closed ) != 0 || !RuntimeInformation.IsOSPlatform( OSPlatform.Windows ) )
        {
            return false;
        }

        try
        {
            // A four-byte version input and an 88-byte output buffer; any result shorter than the
            // full output counts as no data.
            var version = new byte[ sizeof( uint ) ];
            var data = new byte[ TCP_INFO_V0_SIZE ];
            if( _socket.IOControl( SIO_TCP_INFO, version, data ) < data.Length )
            {
                return false;
            }

            // Fields are read at fixed byte offsets in the same order as the TcpPathInfo
            // constructor parameters, ending with a single byte; the gaps between offsets are
            // skipped.
            info = new TcpPathInfo(
                BitConverter.ToInt32( data, 0 ),
                BitConverter.ToUInt32( data, 4 ),
                BitConverter.ToUInt64( data, 8 ),
                BitConverter.ToUInt32( data, 20 ),
                BitConverter.ToUInt32( data, 28 ),
                BitConverter.ToUInt32( data, 32 ),
                BitConverter.ToUInt32( data, 36 ),
                BitConverter.ToUInt32( data, 40 ),
                BitConverter.ToUInt64( data, 48 ),
                BitConverter.ToUInt64( data, 56 ),
                BitConverter.ToUInt32( data, 68 ),
                BitConverter.ToUInt32( data, 72 ),
                BitConverter.ToUInt32( data, 76 ),
                BitConverter.ToUInt32( data, 80 ),
                data[ 84 ] );
            return true;
        }
        catch( SocketException )
        {
            // Socket errors, a disposed socket, an unsupported control code or an invalid socket
            // state all yield false instead of reaching the caller.
            return false;
        }
        catch( ObjectDisposedException )
        {
            return false;
        }
        catch( PlatformNotSupportedException )
        {
            return false;
        }
        catch( InvalidOperationException )
        {
            return false;
        }
    }

    internal long QueuedBytes => Interlocked.Read( ref _priorityQueuedBytes ) + Interlocked.Read( ref _normalQueuedBytes );
    internal long PriorityQueuedBytes => Interlocked.Read( ref _priorityQueuedBytes );
    internal long DroppedPackets => Interlocked.Read( ref _droppedPackets );
    internal long SendFailures => Interlocked.Read( ref _sendFailures );

    /// <summary>
    /// Age in milliseconds of the older head frame across both queues, or 0 when both are empty; a
    /// timestamp of 0 serves as the empty marker.
    /// </summary>
    internal double QueueAgeMs
    {
        get
        {
            lock( _queueLock )
            {
                long oldest = 0;
                if( _prioritySendQueue.Count > 0 )
                {
                    oldest = _prioritySendQueue.Peek().EnqueuedTimestamp;
                }

                if( _normalSendQueue.Count > 0 )
                {
                    long normalOldest = _normalSendQueue.Peek().EnqueuedTimestamp;
                    oldest = oldest == 0 ? normalOldest : Math.Min( oldest, normalOldest );
                }

                // Stopwatch ticks become milliseconds by scaling with Frequency: a 250,000-tick
                // gap at 10,000,000 ticks per second gives 25 ms. Math.Max keeps the result from
                // going negative.
                return oldest == 0 ? 0 : Math.Max( 0, ( Stopwatch.GetTimestamp() - oldest ) * 1000.0 / Stopwatch.Frequency );
            }
        }
    }

    internal static bool IsPriorityPacket( byte[] buffer, int length )
    {
        // A zero or negative length counts as priority, and no byte of the buffer is read then.
        if( length <= 0 )
        {
            return true;
        }

        var first = buffer[ 0 ];
        // STUN: at least 20 bytes, the top two bits of the first byte clear, and bytes 4 to 7
        // equal to the STUN magic cookie.
        if( length >= 20 &&
            ( first & 0xC0 ) == 0 &&
            buffer[ 4 ] == 0x21 &&
            buffer[ 5 ] == 0x12 &&
            buffer[ 6 ] == 0xA4 &&
            buffer[ 7 ] == 0x42 )
        {
            return true;
        }

        // A first byte of 20 to 63 falls in the DTLS record range used when several protocols
        // share one transport.
        if( first >= 20 && first <= 63 )
        {
            return true;
        }

        // RTP version 2 (first byte 0x80 to 0xBF) with a second byte of 192 to 223 counts as RTCP.
        // For example, 0x80 then 200 is priority, while 0x80 then 96 goes to the normal queue.
        return length >= 2 &&
            ( first & 0xC0 ) == 0x80 &&
            buffer[ 1 ] >= 192 &&
            buffer[ 1 ] <= 223;
    }

    /// <summary>Starts a single sender and one reader.</summary>
    internal void Start()
    {
        // The send loop and the receive loop run on pool threads. Each calls Close when it exits,
        // so a failure in either ends the whole connection.
        Task.Run( SendLoop );
        Task.Run( ReceiveLoop );
    }

    /// <summary>
    /// Returns Success once the frame is queued, Disconnecting after close, MessageSize for a bad
    /// length and NoBufferSpaceAvailable when the chosen queue is full. The actual transmission
    /// happens later on SendLoop.
    /// </summary>
    internal SocketError Send( byte[] buffer, int length )
    {
        if( Volatile.Read( ref _closed ) != 0 )
        {
            return SocketError.Disconnecting;
        }

        // The 65,535 cap follows from the 16-bit length prefix.
        if( buffer == null || length <= 0 || length > buffer.Length || length > ushort.MaxValue )
        {
            return SocketError.MessageSize;
        }

        bool priority = IsPriorityPacket( buffer, length );
        // Copy before enqueue.
        int frameLength = length + 2;
        // The frame is the payload plus its prefix, so a 300-byte payload becomes a 302-byte frame
        // starting 0x01, 0x2C. Because the bytes are copied, the caller may reuse its buffer as
        // soon as Send returns.
        var rented = ArrayPool<byte>.Shared.Rent( frameLength );
        rented[ 0 ] = (byte)( length >> 8 );
        rented[ 1 ] = (byte)length;
        Buffer.BlockCopy( buffer, 0, rented, 2, length );

        lock( _queueLock )
        {
            // The flag is rechecked under the lock because Close sets _closed before DrainQueues
            // takes the lock. A frame either sees the flag and returns its buffer here, or is
            // enqueued before the drain and returned there.
            if( Volatile.Read( ref _closed ) != 0 )
            {
                ArrayPool<byte>.Shared.Return( rented );
                return SocketError.Disconnecting;
            }

            var queue = priority ? _prioritySendQueue : _normalSendQueue;
            long queuedBytes = priority ? _priorityQueuedBytes : _normalQueuedBytes;
            int maxBytes = priority ? MAX_PRIORITY_QUEUE_BYTES : MAX_NORMAL_QUEUE_BYTES;
            int maxPackets = priority ? MAX_PRIORITY_QUEUE_PACKETS : MAX_NORMAL_QUEUE_PACKETS;
            // For example, a normal queue holding 8,388,000 bytes rejects a 1,202-byte frame,
            // since 8,389,202 exceeds 8,388,608.
            if( queuedBytes + frameLength > maxBytes || queue.Count >= maxPackets )
            {
                ArrayPool<byte>.Shared.Return( rented );
                Interlocked.Increment( ref _droppedPackets );
                return SocketError.NoBufferSpaceAvailable;
            }

            queue.Enqueue( new QueuedPacket( rented, frameLength, Stopwatch.GetTimestamp() ) );
            if( priority )
            {
                Interlocked.Add( ref _priorityQueuedBytes, frameLength );
            }
            else
            {
                Interlocked.Add( ref _normalQueuedBytes, frameLength );
            }

            // Wakes the sender if it is waiting in WaitAndDequeue.
            System.Threading.Monitor.Pulse( _queueLock );
        }

        return SocketError.Success;
    }

    private void SendLoop()
    {
        try
        {
            _socket.SendTimeout = _sendTimeoutMs;
            while( Volatile.Read( ref _closed ) == 0 )
            {
                // WaitAndDequeue returns false only when the connection has closed with both
                // queues empty, and the loop condition then ends the loop.
                if( WaitAndDequeue( out var packet ) )
                {
                    try
                    {
                        SendAll( packet.Buffer, 0, packet.Length );
                    }
                    finally
                    {
                        // The pooled array goes back even when SendAll throws, since the packet
                        // has already left the queue and DrainQueues will never see it.
                        ArrayPool<byte>.Shared.Return( packet.Buffer );
                    }
                }
            }
        }
        catch( SocketException sex )
        {
            // Errors that arrive after a local close come from the socket being torn down, so they
            // are neither counted nor recorded as the close cause.
            if( Volatile.Read( ref _closed ) == 0 )
            {
                Interlocked.Increment( ref _sendFailures );
                Interlocked.Exchange( ref _closeSocketError, (int)sex.SocketErrorCode );
                Interlocked.CompareExchange( ref _closeReason, 2, 0 );
            }
        }
        catch( ObjectDisposedException )
        {
        }
        finally
        {
            Close();
        }
    }

    private bool WaitAndDequeue( out QueuedPacket packet )
    {
        lock( _queueLock )
        {
            while( Volatile.Read( ref _closed ) == 0 && _prioritySendQueue.Count == 0 && _normalSendQueue.Count == 0 )
            {
                // Waits at most 50 ms per round, so a close is noticed even without a pulse; Close
                // also pulses all waiters.
                System.Threading.Monitor.Wait( _queueLock, 50 );
            }

            // Priority frames always go before any normal frame, and the counters drop by the full
            // frame length, prefix included.
            if( _prioritySendQueue.Count > 0 )
            {
                packet = _prioritySendQueue.Dequeue();
                Interlocked.Add( ref _priorityQueuedBytes, -packet.Length );
                return true;
            }

            if( _normalSendQueue.Count > 0 )
            {
                packet = _normalSendQueue.Dequeue();
                Interlocked.Add( ref _normalQueuedBytes, -packet.Length );
                return true;
            }
        }

        packet = default;
        return false;
    }

    private void ReceiveLoop()
    {
        try
        {
            var lengthBytes = new byte[ 2 ];
            while( Volatile.Read( ref _closed ) == 0 )
            {
                if( !ReceiveExact( lengthBytes, 0, 2 ) )
                {
                    // Close reason 1 means the peer ended the stream while the connection was
                    // open; 3 means the read stopped because of a local close. CompareExchange
                    // keeps whichever reason was recorded first.
                    Interlocked.CompareExchange( ref _closeReason, Volatile.Read( ref _closed ) == 0 ? 1 : 3, 0 );
                    break;
                }

                // The prefix is big-endian, so 0x01, 0x2C gives 300. Zero-length frames are
                // skipped.
                int packetLength = ( lengthBytes[ 0 ] << 8 ) | lengthBytes[ 1 ];
                if( packetLength <= 0 )
                {
                    continue;
                }

                // Each packet gets a fresh array rather than a pooled one, since it is handed to
                // the callback.
                var packet = new byte[ packetLength ];
                if( !ReceiveExact( packet, 0, packetLength ) )
                {
                    Interlocked.CompareExchange( ref _closeReason, Volatile.Read( ref _closed ) == 0 ? 1 : 3, 0 );
                    break;
                }

                // Endpoints are read for each packet; if either is unavailable, the packet is
                // dropped rather than delivered.
                var local = LocalEndPoint;
                var remote = RemoteEndPoint;
                if( local != null && remote != null )
                {
                    _packetReceived( local.Port, remote, packet );
                }
            }
        }
        catch( SocketException sex )
        {
            Interlocked.Exchange( ref _closeSocketError, (int)sex.SocketErrorCode );
            Interlocked.CompareExchange( ref _closeReason, 2, 0 );
        }
        catch( ObjectDisposedException )
        {
            // Disposal during a blocking receive counts as a local close.
            Interlocked.CompareExchange( ref _closeReason, 3, 0 );
        }
        finally
        {
            Close();
        }
    }

    private bool ReceiveExact( byte[] buffer, int offset, int count )
    {
        int total = 0;
        // Stops on end of stream (0 bytes) or when the connection closes between reads, and
        // returns true only once all count bytes have arrived.
        while( total < count && Volatile.Read( ref _closed ) == 0 )
        {
            int received = _socket.Receive( buffer, offset + total, count - total, SocketFlags.None );
            if( received <= 0 )
            {
                return false;
            }

            total += received;
        }

        return total == count;
    }

    private void SendAll( byte[] buffer, int offset, int count )
    {
        int sent = 0;
        while( sent < count )
        {
            // Partial sends resume at the advanced offset. A zero return is raised as
            // ConnectionReset, so SendLoop records it like any other socket failure.
            int r = _socket.Send( buffer, offset + sent, count - sent, SocketFlags.None );
            if( r <= 0 )
            {
                throw new SocketException( (int)SocketError.ConnectionReset );
            }

            sent += r;
        }
    }

    private void DrainQueues()
    {
        // Returns every queued pooled array and zeroes both byte counters; Close calls it after
        // waking the sender and closing the socket.
        lock( _queueLock )
        {
            while( _prioritySendQueue.Count > 0 )
            {
                var packet = _prioritySendQueue.Dequeue();
                ArrayPool<byte>.Shared.Return( packet.Buffer );
            }

            while( _normalSendQueue.Count > 0 )
            {
                var packet = _normalSendQueue.Dequeue();
                ArrayPool<byte>.Shared.Return( packet.Buffer );
            }

            Interlocked.Exchange( ref _priorityQueuedBytes, 0 );
            Interlocked.Exchange( ref _normalQueuedBytes, 0 );
        }
    }

    private void Close()
    {
        // Only the first caller proceeds; later calls from the other loop or from Dispose return
        // at once.
        if( Interlocked.Exchange( ref _closed, 1 ) != 0 )
        {
            return;
        }

        // Reason 3 applies only when neither loop has already recorded a cause.
        Interlocked.CompareExchange( ref _closeReason, 3, 0 );
        lock( _queueLock )
        {
            System.Threading.Monitor.PulseAll( _queueLock );
        }

        try
        {
            // Shutdown and close unblock any pending Receive or Send in the loops. Errors from a
            // socket already torn down are ignored.
            _socket.Shutdown( SocketShutdown.Both );
        }
        catch( SocketException )
        {
        }
        catch( ObjectDisposedException )
        {
        }

        try
        {
            _socket.Close();
        }
        catch( SocketException )
        {
        }
        catch( ObjectDisposedException )
        {
        }

        DrainQueues();
        // Runs only on the first Close, after the queues have been emptied.
        _closedCallback?.Invoke( this );
    }

    /// <summary>
    /// Dispose and both loops share the same single-run Close.
    /// </summary>
    public void Dispose() => Close();
}
