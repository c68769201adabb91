using System.Collections.Concurrent;

namespace ObreVia.Core.API.Utils
{
    /// <summary>
    /// Runs one load per key at a time: callers that ask while it runs share its task. The result
    /// is then kept in MemoryCacheService under the key, so MemoryCacheService.Remove drops it.
    /// </summary>
    public class AsyncCacheLoader<TKey, TValue> where TKey : notnull
    {
        private readonly ConcurrentDictionary<TKey, Lazy<Task<TValue>>> _running = new ConcurrentDictionary<TKey, Lazy<Task<TValue>>>();

        public async Task<TValue> GetAsync(Func<CancellationToken, Task<TValue>> load, TKey key, int minutes, CancellationToken cancellationToken)
        {
            // Lazy makes sure only the caller whose entry won GetOrAdd starts the load.
            var running = _running.GetOrAdd(key, k => new Lazy<Task<TValue>>(() =>
                MemoryCacheService.GetCacheAsync(() => load(cancellationToken), k.ToString()!, minutes, false)));
            try
            {
                return await running.Value.ConfigureAwait(false);
            }
            finally
            {
                // Only this entry is removed, never a newer load started for the same key.
                _running.TryRemove(new KeyValuePair<TKey, Lazy<Task<TValue>>>(key, running));
            }
        }
    }
}
