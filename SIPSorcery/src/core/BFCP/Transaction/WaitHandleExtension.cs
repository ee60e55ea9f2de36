/*
 * Lets code await a WaitHandle with a timeout and a CancellationToken: true when the handle is
 * signalled, false on timeout, and a cancelled task when the token fires.
 */
namespace SIPSorcery.core.BFCP.Transaction;

public static class WaitHandleExtension
{
    public static async Task<bool> WaitOneAsync(this WaitHandle handle, int millisecondsTimeout, CancellationToken cancellationToken)
    {
        RegisteredWaitHandle? registeredHandle = null;
        var tokenRegistration = new CancellationTokenRegistration();
        try
        {
            var tcs = new TaskCompletionSource<bool>();
            // The final argument makes the wait run only once. The callback completes the task
            // with true when signalled and false when timed out.
            registeredHandle = ThreadPool.RegisterWaitForSingleObject(
                handle,
                (state, timedOut) => ((TaskCompletionSource<bool>?)state)?.TrySetResult(!timedOut),
                tcs,
                millisecondsTimeout,
                true);
            // Cancellation cancels the task, so the await throws TaskCanceledException; the
            // engine's loop catches that exception.
            tokenRegistration = cancellationToken.Register(
                state => ((TaskCompletionSource<bool>)state!).TrySetCanceled(),
                tcs);
            return await tcs.Task;
        }
        finally
        {
            // Runs on every path, so neither the thread-pool wait nor the token callback stays
            // registered after the method returns.
            registeredHandle?.Unregister(null);
            await tokenRegistration.DisposeAsync();
        }
    }
}
