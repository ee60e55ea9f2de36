using Microsoft.Extensions.Logging;
using SIPSorcery.core.BFCP.Channels;
using System.Collections.Concurrent;

namespace SIPSorcery.core.BFCP.Transaction;

/// <summary>
/// Background loop that drives retransmission and removes expired transactions, keyed by
/// transaction id and whether the transaction is a request of ours or a reply to the peer.
/// </summary>
internal class BfcpTransactionEngine : IDisposable
{
    /// <summary>
    /// Longest idle wait when nothing is queued, so a new transaction or cancellation is noticed
    /// within 200 ms.
    /// </summary>
    private const int MaxTransactionCheckIntervalMs = 200;
    private const int TransactionCheckIntervalMs = 50;

    private readonly ILogger _logger;
    private readonly ConcurrentDictionary<(int Id, bool IsRequest), BfcpTransaction> _transactions = new();
    private readonly CancellationTokenSource _cts = new();
    private readonly AutoResetEvent _transactionAdded = new(false);

    private volatile int _disposed;
    private int _transactionCounter;
    
    public BfcpTransactionEngine(ILogger? logger = null)
    {
        _logger = logger ?? Sys.Log.Logger;
        _ = Task.Run(ProcessTransactions);
    }

    public void AddTransaction(BfcpTransaction transaction)
    {
        // Keeps the counter at the latest id of our own requests, so GetUniqueTransactionId
        // continues from it; the peer's ids in our replies do not move it.
        if (transaction.IsRequestTransaction)
        {
            Interlocked.Exchange(ref _transactionCounter, transaction.Id);
        }
        // A duplicate is ignored; the first transaction with that id and kind stays.
        _transactions.TryAdd((transaction.Id, transaction.IsRequestTransaction), transaction);
        
        _transactionAdded.Set();
    }

    public bool TryGetTransaction(int transactionId, bool isRequestTransaction, out BfcpTransaction transaction)
    {
        return _transactions.TryGetValue((transactionId, isRequestTransaction), out transaction);
    }

    public ushort GetUniqueTransactionId()
    {
        // Wraps modulo 65536 after the cast, so ids can repeat over a long session.
        return (ushort)Interlocked.Increment(ref _transactionCounter);
    }

    public void Dispose()
    {
        // Quick exit first; the CompareExchange makes sure only one caller does the teardown.
        if (_disposed == 1)
        {
            return;
        }

        if (Interlocked.CompareExchange(ref _disposed, 1, 0) == 0)
        {
            _cts.Cancel();
            _cts.Dispose();
            _transactions.Clear();
        }
    }

    private async Task ProcessTransactions()
    {
        while (!_cts.IsCancellationRequested)
        {
            try
            {
                if (_transactions.IsEmpty)
                {
                    // Sleeps until a transaction is added, the timeout passes, or shutdown begins.
                    await _transactionAdded.WaitOneAsync(MaxTransactionCheckIntervalMs, _cts.Token);
                }

                // Transactions run one after another, so a slow send delays the rest of the pass.
                foreach (var transaction in _transactions.Values.Where(t=>t.State != BfcpTransactionStateEnum.Expired))
                {
                    await transaction.Process(_cts.Token);
                }

                // Removal runs in a separate pass, after every transaction has had its turn this
                // round.
                foreach (var transaction in _transactions.Values.Where(t=>t.State==BfcpTransactionStateEnum.Expired))
                {
                    _transactions.TryRemove((transaction.Id, transaction.IsRequestTransaction), out _);
                }
                await Task.Delay(TransactionCheckIntervalMs, _cts.Token);
            }
            catch (TaskCanceledException) { }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error processing bfcp transactions");
            }
        }
    }
}
