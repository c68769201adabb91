/*
 * Checks that AsyncCacheLoader runs a loader once for callers who ask for the same key at the same
 * time, keeps serving that value, and loads again after MemoryCacheService.Remove drops the key.
 */
using ObreVia.Core.API.Utils;

namespace ObreVia.Core.Tests
{
    public class CacheTests
    {
        [Fact]
        public async Task ConcurrentCallersShareOneLoadUntilTheKeyIsRemoved()
        {
            var loader = new AsyncCacheLoader<string, int>();
            var key = Guid.NewGuid().ToString();
            var loads = 0;
            // The gate holds the first load open, so the second GetAsync arrives while it is still
            // running. Without the gate the two loads could simply run one after the other.
            var gate = new TaskCompletionSource();
            async Task<int> Load(CancellationToken cancellationToken)
            {
                var load = Interlocked.Increment(ref loads);
                await gate.Task;
                return load;
            }

            var first = loader.GetAsync(Load, key, 5, CancellationToken.None);
            var second = loader.GetAsync(Load, key, 5, CancellationToken.None);
            gate.SetResult();
            Assert.Equal(1, await first);
            Assert.Equal(1, await second);
            Assert.Equal(1, await loader.GetAsync(Load, key, 5, CancellationToken.None));

            // DocumentUploader drops its folder listings this way once a task ends.
            MemoryCacheService.Remove(key);
            // The next call loads again, and the counter's new value, 2, is what comes back.
            Assert.Equal(2, await loader.GetAsync(Load, key, 5, CancellationToken.None));
        }
    }
}
