using Microsoft.Extensions.Caching.Memory;

namespace ObreVia.Core.API.Utils
{
    /// <summary>
    /// One process-wide cache, so a key removed by one task (DocumentUploader's clean-up) is gone
    /// for every loader that stored it.
    /// </summary>
    public static class MemoryCacheService
    {
        private static readonly MemoryCache cache = new MemoryCache(new MemoryCacheOptions());

        /// <summary>
        /// Returns the cached value, or loads and keeps it for the given minutes. A failed load
        /// stores nothing, so the next call tries again.
        /// </summary>
        public static async Task<T> GetCacheAsync<T>(Func<Task<T>> load, string key, int minutes, bool slidingExpiration)
        {
            if (cache.TryGetValue(key, out T? cached))
            {
                return cached!;
            }

            var value = await load().ConfigureAwait(false);
            var options = new MemoryCacheEntryOptions();
            if (slidingExpiration)
            {
                options.SlidingExpiration = TimeSpan.FromMinutes(minutes);
            }
            else
            {
                options.AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(minutes);
            }
            cache.Set(key, value, options);
            return value;
        }

        public static void Remove(string key)
        {
            cache.Remove(key);
        }
    }
}
