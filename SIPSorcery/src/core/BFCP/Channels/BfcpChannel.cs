/*
 * Base class for a BFCP transport that owns a socket. Subclasses create the socket, start it and
 * provide the request and response sends. The shared Send path serialises a message into a pooled
 * buffer and sends it to DestinationEndPoint. Received messages reach subscribers through
 * OnPacketReceived.
 */
using Microsoft.Extensions.Logging;
using SIPSorcery.net.BFCP.Packetization;
using System.Buffers;
using System.Net;
using System.Net.Sockets;

namespace SIPSorcery.core.BFCP.Channels;

public abstract class BfcpChannel : IBfcpChannel, IDisposable
{
    private bool _isClosed;

    protected readonly ILogger Logger;
    protected Socket Socket;
    private readonly ArrayPool<byte> _arrayPool= ArrayPool<byte>.Shared;

    public IPEndPoint DestinationEndPoint { get; set; }
    /// <summary>
    /// Reads the socket's bound local port, so the socket must be set and bound first.
    /// </summary>
    public int Port => ((IPEndPoint)Socket.LocalEndPoint).Port;

    public event Action<BfcpMessage>? MessageReceived;

    protected BfcpChannel(ILogger? logger)
    {
        Logger = logger ?? Sys.Log.Logger;
    }
    
    public abstract void Start();

    public abstract void SendRequest(BfcpMessage message);

    public abstract Task SendResponse(BfcpMessage message);

    public virtual void Close(string reason)
    {
        // A second Close returns here and does not close the socket again.
        if (_isClosed)
        {
            return;
        }
            
        try
        {
            _isClosed = true;
            Socket?.Close();
        }
        catch (Exception excp)
        {
            Logger.LogError("Exception RTPChannel.Close. " + excp);
        }
    }

    public virtual void Dispose()
    {
        Socket?.Dispose();
    }

    async Task IBfcpChannel.Send(BfcpMessage message, CancellationToken cancellationToken)
    {
        // A pooled array can be larger than requested. It is zeroed so that bytes from an earlier
        // use do not end up in the serialised message.
        var buffer = _arrayPool.Rent(message.Length);
        Array.Clear(buffer);
        BfcpConvertor.GetBytes(message, buffer);
        // Only the first message.Length bytes are sent, not the whole rented array.
        var bufferMemory = new ReadOnlyMemory<byte>(buffer, 0, message.Length);
        Logger.LogDebug("Send Bfcp message {primitive}, {transactionId}", message.Header.Primitive, message.Header.TransactionId);
        await Socket.SendToAsync(bufferMemory, SocketFlags.None, DestinationEndPoint, cancellationToken);
        // The buffer goes back to the pool after the send completes.
        _arrayPool.Return(buffer);
    }

    protected void OnPacketReceived(BfcpMessage message)
    {
        MessageReceived?.Invoke(message);
    }
}
