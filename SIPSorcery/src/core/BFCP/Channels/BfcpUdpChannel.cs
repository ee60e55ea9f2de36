/*
 * Carries BFCP over UDP: a UdpReceiver on a socket bound within the given port range feeds
 * datagrams into the channel, and a transaction engine matches requests, replies and acks by
 * transaction id. Outgoing requests get a fresh id and become request transactions, and non-ack
 * replies become response transactions. Start must be called before anything is received.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using SIPSorcery.core.BFCP.Transaction;
using SIPSorcery.Net;
using SIPSorcery.net.BFCP;
using SIPSorcery.net.BFCP.Packetization;
using SIPSorcery.Sys;

namespace SIPSorcery.core.BFCP.Channels
{
    public class BfcpUdpChannel : BfcpChannel
    {
        private readonly UdpReceiver _udpReceiver;
        private readonly BfcpTransactionEngine _transactionEngine;

        public BfcpUdpChannel(IPAddress bindAddress, PortRange portRange, ILogger logger = null) : base(logger)
        {
            Socket = NetServices.CreateBoundUdpSocket(portRange, bindAddress, false, true);

            _udpReceiver = new UdpReceiver(Socket);
            _udpReceiver.OnPacketReceived += OnPacketReceived;
            // A receiver shutdown also closes the whole channel through the same Close path.
            _udpReceiver.OnClosed += Close;
            _transactionEngine = new BfcpTransactionEngine(logger);
        }

        public override void Start()
        {
            _udpReceiver.BeginReceiveFrom();
        }

        public override void SendRequest(BfcpMessage message)
        {
            // The engine's id overwrites any id the message already carried, so the peer's reply
            // can be matched by it. This method writes nothing to the socket itself; it only wraps
            // and registers the transaction.
            var transactionId = _transactionEngine.GetUniqueTransactionId();
            message.Header.TransactionId = transactionId;

            var bfcpTransaction = new BfcpTransaction(message, this, isRequestTransaction: true);
            _transactionEngine.AddTransaction(bfcpTransaction);

            Logger.LogDebug("Bfcp request sent. {bfcpPrimitive}, {transactionId}", message.Header.Primitive, message.Header.TransactionId);
        }

        public override async Task SendResponse(BfcpMessage message)
        {
            // Acks are sent once straight through the channel and never registered, so nothing
            // waits on them. Other replies are kept so that a repeated request can trigger a
            // resend.
            if (message.IsAck())
            {
                await ((IBfcpChannel)this).Send(message, CancellationToken.None);
            }
            else
            {
                var bfcpTransaction = new BfcpTransaction(message, this, isRequestTransaction: false);
                _transactionEngine.AddTransaction(bfcpTransaction);
            }

            Logger.LogDebug("Bfcp response sent. {bfcpPrimitive}, {transactionId}", message.Header.Primitive, message.Header.TransactionId);
        }

        public override void Close(string reason)
        {
            // Receiving stops before the base channel closes.
            _udpReceiver?.Close(reason);
            base.Close(reason);
        }

        public override void Dispose()
        {
            Close("dispose");
            // The engine is disposed only after Close has stopped the receiver.
            _transactionEngine.Dispose();
            base.Dispose();
        }

        /// <summary>
        /// Runs as async void for each datagram, so any failure, parse errors included, is caught
        /// below and logged with the raw packet in Base64 instead of escaping to the receiver.
        /// </summary>
        private async void OnPacketReceived(UdpReceiver receiver, int localPort, IPEndPoint remoteEndPoint, byte[] packet)
        {
            try
            {
                // The sender becomes the destination only when the remote description gave none, so
                // no other host can take over the session.
                if(DestinationEndPoint == null)
                {
                    DestinationEndPoint = remoteEndPoint;
                }
                var message = BfcpConvertor.GetMessage(packet);
                Logger.LogDebug("Bfcp message received {localPort}, {remoteEndPoint}, {bfcpPrimitive}, {transactionId}", localPort, remoteEndPoint, message.Header.Primitive, message.Header.TransactionId);

                bool isAck = message.IsAck();
                // A reply (R bit set) belongs to one of our requests, a request to one of our
                // replies; both sides count ids from one, so the id alone does not tell them apart.
                if (_transactionEngine.TryGetTransaction(message.Header.TransactionId, message.Header.TransactionResponder, out var bfcpTransaction))
                {
                    // An ack for a known transaction only completes it; nothing is forwarded.
                    if (isAck)
                    {
                        bfcpTransaction.Complete();
                    }
                    else
                    {
                        // UDP: send ACK and wait for response from server
                        // TCP/TLS: send request and wait for answer

                        if (bfcpTransaction.IsRequestTransaction)
                        {
                            // The peer's reply completes our request before the reply goes to the
                            // base-class handler.
                            bfcpTransaction.Complete();

                            // handle request and send response
                            OnPacketReceived(message);
                        }
                        else
                        {
                            // re-send ACK for responses
                            if (bfcpTransaction.State == BfcpTransactionStateEnum.Completed)
                            {
                                // A request matching a response transaction is a repeat; once that
                                // transaction is Completed the stored reply is sent again and the
                                // request is not processed twice.
                                await ((IBfcpChannel)this).Send(bfcpTransaction.Message, CancellationToken.None);
                            }
                        }
                    }
                }
                else // no transaction found
                {
                    // ignore ack messages
                    if (!isAck)
                    {
                        // Unmatched non-ack messages are treated as new requests; unmatched acks
                        // are dropped.
                        OnPacketReceived(message);
                    }
                }
            }
            catch (Exception e)
            {
                var base64 = Convert.ToBase64String(packet);
                Logger.LogError(e, "Error processing bfcp message {packet}", base64);
            }
        }
    }
}
