// Stand-in for the SIPSorcery package (SIP stack with RTP media), which no registry here serves.
// SIPSorcery.Sys: the port range RTP sessions take their ports from, and the record of the UDP sockets
// the stand-in binds, which the program recycles. Only the members the program calls.
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SIPSorcery.Sys
{
    /// <summary>
    /// Hands out the ports of [start, end] in turn, starting over after the last one.
    /// </summary>
    public class PortRange
    {
        private readonly int start;
        private readonly int end;
        private int next;

        public PortRange(int start, int end)
        {
            if (start < 1 || end > 65535 || start > end)
            {
                throw new ArgumentOutOfRangeException(nameof(start), $"Invalid port range {start}-{end}.");
            }
            this.start = start;
            this.end = end;
            next = start - 1;
        }

        public int GetNextPort()
        {
            var span = end - start + 1;
            var value = Interlocked.Increment(ref next);
            return start + (value - start) % span;
        }
    }

    public static class NetServices
    {
        /// <summary>
        /// Per local port, the sockets bound on it with the time each was recorded.
        /// </summary>
        public static ConcurrentDictionary<int, ConcurrentDictionary<Socket, DateTimeOffset>> SocketHistoryDIC { get; } = new();

        /// <summary>
        /// Binds a UDP socket on the port (0: any free one) and records it in SocketHistoryDIC.
        /// </summary>
        public static Socket CreateBoundUdpSocket(IPAddress address, int port)
        {
            var socket = new Socket(address.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            try
            {
                socket.Bind(new IPEndPoint(address, port));
            }
            catch
            {
                socket.Dispose();
                throw;
            }
            var bound = ((IPEndPoint)socket.LocalEndPoint!).Port;
            // Recorded in the program's clock, UTC plus eight hours, which its socket recycler compares with.
            SocketHistoryDIC.GetOrAdd(bound, _ => new ConcurrentDictionary<Socket, DateTimeOffset>())[socket] = DateTimeOffset.UtcNow.AddHours(8);
            return socket;
        }
    }
}
