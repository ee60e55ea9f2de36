/*
 * Runs one background thread that polls every registered BouncyCastle datagram transport and
 * delivers what it reads to a per-transport channel, so readers await a channel instead of
 * blocking in Receive. CreateObserveChannel registers a transport and returns its channel, and
 * FreeTransport unregisters it. The dictionary is shared between those callers and the thread,
 * which re-enumerates it on every pass. The thread starts on first use of the class and is never
 * stopped; with nothing registered it sleeps 15 ms between checks.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using Org.BouncyCastle.Crypto.Tls;

namespace SIPSorcery.Net;

internal static class DatagramTransportObserver
{
    /// <summary>
    /// Background thread, so it does not keep the process alive at exit.
    /// </summary>
    private static readonly Thread _observeThread;

    /// <summary>
    /// Enumerated by the observe thread while other threads add and remove entries, which
    /// ConcurrentDictionary permits without a lock.
    /// </summary>
    private static ConcurrentDictionary<
        DatagramTransport,
        Channel<ReceiveResponse>> _channels = new();

    static DatagramTransportObserver()
    {
        _observeThread = new Thread(DoObserveLoop);
        _observeThread.IsBackground = true;
        _observeThread.Name = nameof(DatagramTransportObserver);
        _observeThread.Start();
    }

    public static Channel<ReceiveResponse> CreateObserveChannel(
        DatagramTransport transport)
    {
        // A transport already registered gets its existing channel back, so repeated calls share
        // one channel. When 20 responses are waiting, the oldest is dropped rather than blocking
        // the observe thread. SingleWriter matches the one observe thread.
        return _channels.GetOrAdd(
            transport,
            key => Channel.CreateBounded<ReceiveResponse>(
                new BoundedChannelOptions(20)
                {
                    FullMode = BoundedChannelFullMode.DropOldest,
                    AllowSynchronousContinuations = true,
                    SingleWriter = true,
                }));
    }

    public static void FreeTransport(DatagramTransport transport)
    {
        // Later passes stop polling this transport, but a pass already enumerating may still read
        // it once more.
        _channels.TryRemove(transport, out _);
    }

    private static void DoObserveLoop()
    {
        // One 256 KiB scratch buffer is shared by all transports, so each datagram is copied out
        // before the next Receive overwrites it.
        var buffer = new byte[262144];

        while (true)
        {
            if (!_channels.Any())
            {
                Thread.Sleep(15);
                continue;
            }

            var hadEvents = false;

            foreach (var (transport, channel) in _channels)
            {
                try
                {
                    // The 1 ms timeout bounds how long a quiet transport delays the rest; with
                    // five idle transports a pass waits about 5 ms.
                    var cnt = transport.Receive(buffer, 0, buffer.Length, 1);
                    if (cnt > 0)
                    {
                        var data = new byte[cnt];
                        Buffer.BlockCopy(buffer, 0, data, 0, cnt);

                        hadEvents = true;
                        channel.Writer.TryWrite(new ReceiveResponse
                        {
                            Response = data,
                        });
                    }
                }
                catch (Exception ex)
                {
                    // A failing Receive is reported as a response with Exception set and Response
                    // null; the transport stays registered and is polled again next pass.
                    channel.Writer.TryWrite(new ReceiveResponse
                    {
                        Exception = ex,
                    });
                }
            }

            // Only yields when no transport produced data, so busy transports are polled again at
            // once.
            if (!hadEvents)
            {
                Thread.Yield();
            }
        }
    }

}

/// <summary>
/// The observe loop sets exactly one of Response or Exception.
/// </summary>
internal struct ReceiveResponse
{
    public byte[] Response { get; set; }
    public Exception Exception { get; set; }
}
