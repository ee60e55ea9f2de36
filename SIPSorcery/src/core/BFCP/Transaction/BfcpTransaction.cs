/*
 * Tracks one sent BFCP message for retransmission and, once completed, for how long it is kept.
 * Process is called repeatedly by the transaction engine and acts only in the Processing and
 * Completed states. Attempt count, last attempt time and completion time are the only changing
 * state, and Complete moves the transaction from retry to cache timing.
 */
using SIPSorcery.core.BFCP.Channels;
using SIPSorcery.net.BFCP.Packetization;

namespace SIPSorcery.core.BFCP.Transaction;

class BfcpTransaction
{
    private readonly int _maxAttemptCount;
    private readonly int _initialRetransmitTimeoutMs;
    private readonly IBfcpChannel _channel;
    
    private int _attemptsCount;
    private DateTime _lastAttemptAt;
    private DateTime _processedAt;

    /// <summary>
    /// Grows linearly with attempts: with 500 ms it is 0 before the first send, then 500, 1000 and
    /// 1500 ms.
    /// </summary>
    private int RetransmitTimeoutMs => _initialRetransmitTimeoutMs*_attemptsCount;
    /// <summary>
    /// With the defaults this is 500*16*1.25 = 10000 ms when there have been no attempts, and
    /// 1500*16*1.25 = 30000 ms after three attempts.
    /// </summary>
    private double TransactionCacheLifeTimeout => RetransmitTimeoutMs == 0 ? _initialRetransmitTimeoutMs*16*1.25 : RetransmitTimeoutMs*16*1.25;

    public BfcpTransaction(BfcpMessage message, IBfcpChannel channel, bool isRequestTransaction, int maxAttemptCount = 3, int initialRetransmitTimeoutMs = 500)
    {
        _channel = channel;
        IsRequestTransaction = isRequestTransaction;
        _maxAttemptCount = maxAttemptCount;
        _initialRetransmitTimeoutMs = initialRetransmitTimeoutMs;
        Message = message;
    }
    
    public bool IsRequestTransaction { get; }
    
    public BfcpMessage Message { get; }
    
    public BfcpTransactionStateEnum State { get; private set; }

    public ushort Id => Message.Header.TransactionId;

    public void Complete()
    {
        State = BfcpTransactionStateEnum.Completed;
        _processedAt = DateTime.UtcNow;
    }

    public async Task Process(CancellationToken cancellationToken)
    {
        switch (State)
        {
            // Before any attempt the timeout is 0 and _lastAttemptAt is its default, so the first
            // pass in this state sends at once.
            case BfcpTransactionStateEnum.Processing when _lastAttemptAt.AddMilliseconds(RetransmitTimeoutMs) < DateTime.UtcNow:
                // With the default of 3, the pass after the third send sets Expired, and the
                // engine skips expired transactions on later passes.
                if (_attemptsCount >= _maxAttemptCount)
                {
                    State = BfcpTransactionStateEnum.Expired;
                }
                _attemptsCount++;
                _lastAttemptAt = DateTime.UtcNow;
                await _channel.Send(Message, cancellationToken);
                break;
            // A completed transaction is kept for the cache lifetime, so a repeated request can
            // still be matched to it, and then it expires and the engine removes it.
            case BfcpTransactionStateEnum.Completed when _processedAt.AddMilliseconds(TransactionCacheLifeTimeout) < DateTime.UtcNow:
                State = BfcpTransactionStateEnum.Expired;
                break;
        }
    }
}
