using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace SmartCareApp.Api.Common;

/// <summary>
/// Async mutual exclusion per key (one semaphore per key, process-local). Single-instance only.
/// The map grows by one entry per distinct key for the process lifetime.
/// </summary>
public sealed class KeyedLock
{
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _locks = new();

    /// <summary>Acquires the lock for <paramref name="key"/>; dispose the returned value to release it.</summary>
    public async Task<IDisposable> AcquireAsync(string key, CancellationToken ct)
    {
        // Under contention the factory may run more than once, but only the stored semaphore is
        // returned to every caller.
        var semaphore = _locks.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));
        // If cancelled while waiting this throws before a Releaser exists, so there is nothing to
        // release.
        await semaphore.WaitAsync(ct);
        return new Releaser(semaphore);
    }

    private sealed class Releaser : IDisposable
    {
        private readonly SemaphoreSlim _semaphore;
        private int _released;

        public Releaser(SemaphoreSlim semaphore) => _semaphore = semaphore;

        public void Dispose()
        {
            // The exchange makes Dispose idempotent; a second dispose must not release again and
            // let two holders in at once.
            if (Interlocked.Exchange(ref _released, 1) == 0)
            {
                _semaphore.Release();
            }
        }
    }
}
