using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Org.BouncyCastle.Crypto.Tls;
using SIPSorcery.core.BFCP;
using SIPSorcery.core.BFCP.Channels;
using SIPSorcery.core.BFCP.Transaction;
using SIPSorcery.net.BFCP.Packetization;
using SIPSorcery.Net;
using Xunit;

namespace Tests.SIPSorceryFork;

public class NetTests
{
    private static (Socket, Socket) ConnectedPair()
    {
        using var listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        listener.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        listener.Listen(1);
        var client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        client.Connect(listener.LocalEndPoint!);
        return (client, listener.Accept());
    }

    [Fact]
    public async Task IceTcpFramedConnection_PassesPacketsIntact_PriorityFirst()
    {
        var (a, b) = ConnectedPair();
        var received = new BlockingCollection<byte[]>();
        var closed = new TaskCompletionSource();
        using var sender = new IceTcpFramedConnection(a, 1000, (_, _, p) => { }, _ => { });
        using var receiver = new IceTcpFramedConnection(b, 1000, (port, remote, p) => received.Add(p), _ => closed.TrySetResult());

        byte[] normal1 = [0x80, 0x00, 1, 2, 3];
        var big = Enumerable.Range(0, 3000).Select(i => (byte)(0x80 | i)).ToArray();
        byte[] rtcp = [0x80, 200, 9, 9];
        Assert.Equal(SocketError.Success, sender.Send(normal1, normal1.Length));
        Assert.Equal(SocketError.Success, sender.Send(big, big.Length));
        Assert.Equal(SocketError.Success, sender.Send(rtcp, rtcp.Length));
        Assert.Equal(SocketError.MessageSize, sender.Send(new byte[70000], 70000));
        Assert.True(IceTcpFramedConnection.IsPriorityPacket([22, 3, 1], 3));
        Assert.False(IceTcpFramedConnection.IsPriorityPacket(normal1, normal1.Length));

        receiver.Start();
        sender.Start();

        Assert.True(received.TryTake(out var first, 5000));
        Assert.Equal(rtcp, first);
        Assert.True(received.TryTake(out var second, 5000));
        Assert.Equal(normal1, second);
        Assert.True(received.TryTake(out var third, 5000));
        Assert.Equal(big, third);

        sender.Dispose();
        Assert.Equal(SocketError.Disconnecting, sender.Send(normal1, normal1.Length));
        await closed.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(1, receiver.CloseReason);
        Assert.False(receiver.IsConnected);
    }

    [Fact]
    public void IceTcpFramedConnection_RefusesPacketsPastItsQueueCap()
    {
        var (a, b) = ConnectedPair();
        using var other = b;
        var closed = 0;
        var connection = new IceTcpFramedConnection(a, 1000, (_, _, _) => { }, _ => closed++);
        byte[] rtcp = [0x80, 200, 0, 1];
        for (var i = 0; i < 512; i++)
        {
            Assert.Equal(SocketError.Success, connection.Send(rtcp, rtcp.Length));
        }

        Assert.Equal(SocketError.NoBufferSpaceAvailable, connection.Send(rtcp, rtcp.Length));
        Assert.Equal(1, connection.DroppedPackets);
        Assert.Equal(512 * 6, connection.PriorityQueuedBytes);

        connection.Dispose();
        connection.Dispose();
        Assert.Equal((0, 1), (connection.QueuedBytes, closed));
    }

    private class CountingChannel : IBfcpChannel
    {
        public int Sends;
        public Task Send(BfcpMessage message, CancellationToken cancellationToken)
        {
            Sends++;
            return Task.CompletedTask;
        }
    }

    [Fact]
    public async Task BfcpTransaction_RetransmitsThenExpires_CompletedLingersThenExpires()
    {
        var message = BfcpMessageFactory.CreateHelloMessage(1, new Conference { FloorId = 1 });
        var channel = new CountingChannel();
        var transaction = new BfcpTransaction(message, channel, isRequestTransaction: true, maxAttemptCount: 2, initialRetransmitTimeoutMs: 10);

        await transaction.Process(CancellationToken.None);
        Assert.Equal(1, channel.Sends);
        await transaction.Process(CancellationToken.None);
        Assert.Equal(1, channel.Sends);
        for (var i = 0; i < 50 && transaction.State != BfcpTransactionStateEnum.Expired; i++)
        {
            await Task.Delay(15);
            await transaction.Process(CancellationToken.None);
        }
        Assert.Equal(BfcpTransactionStateEnum.Expired, transaction.State);
        Assert.Equal(3, channel.Sends);

        var answered = new BfcpTransaction(message, channel, isRequestTransaction: false, initialRetransmitTimeoutMs: 1);
        answered.Complete();
        await answered.Process(CancellationToken.None);
        Assert.Equal(BfcpTransactionStateEnum.Completed, answered.State);
        await Task.Delay(40);
        await answered.Process(CancellationToken.None);
        Assert.Equal(BfcpTransactionStateEnum.Expired, answered.State);
        Assert.Equal(3, channel.Sends);
    }

    [Fact]
    public async Task WaitOneAsync_SignalTimeoutAndCancel()
    {
        using var handle = new AutoResetEvent(true);
        Assert.True(await handle.WaitOneAsync(1000, CancellationToken.None));
        Assert.False(await handle.WaitOneAsync(20, CancellationToken.None));
        using var cts = new CancellationTokenSource(20);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => handle.WaitOneAsync(5000, cts.Token));
    }

    private class QueueTransport : DatagramTransport
    {
        public readonly ConcurrentQueue<object> Incoming = new();
        public int GetReceiveLimit() => 1500;
        public int GetSendLimit() => 1500;
        public void Send(byte[] buf, int off, int len) { }
        public void Close() { }
        public int Receive(byte[] buf, int off, int len, int waitMillis)
        {
            if (!Incoming.TryDequeue(out var next))
            {
                return -1;
            }
            if (next is Exception ex)
            {
                throw ex;
            }
            var data = (byte[])next;
            data.CopyTo(buf, off);
            return data.Length;
        }
    }

    [Fact]
    public async Task DatagramTransportObserver_DeliversDatagramsAndErrors()
    {
        var transport = new QueueTransport();
        var channel = DatagramTransportObserver.CreateObserveChannel(transport);
        Assert.Same(channel, DatagramTransportObserver.CreateObserveChannel(transport));

        transport.Incoming.Enqueue(new byte[] { 1, 2, 3 });
        transport.Incoming.Enqueue(new IOException("gone"));
        using var cts = new CancellationTokenSource(5000);
        var data = await channel.Reader.ReadAsync(cts.Token);
        var error = await channel.Reader.ReadAsync(cts.Token);
        DatagramTransportObserver.FreeTransport(transport);

        Assert.Equal(new byte[] { 1, 2, 3 }, data.Response);
        Assert.Equal("gone", error.Exception.Message);
        Assert.NotSame(channel, DatagramTransportObserver.CreateObserveChannel(transport));
        DatagramTransportObserver.FreeTransport(transport);
    }

    [Fact]
    public void PooledVideoFrame_CopiesLength_ThrowsAfterDispose()
    {
        Assert.Throws<ArgumentOutOfRangeException>(() => PooledVideoFrame.Rent(0));
        var frame = PooledVideoFrame.Rent(5);
        frame.Buffer[0] = 7;
        Assert.Equal(5, frame.ToArray().Length);
        Assert.Equal(7, frame.ToArray()[0]);
        frame.Dispose();
        frame.Dispose();
        Assert.Throws<ObjectDisposedException>(() => frame.Buffer);
    }
}
