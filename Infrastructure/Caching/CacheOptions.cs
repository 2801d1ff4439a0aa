/*
 * Builds distributed-cache entry options with an absolute expiry measured from the moment of
 * writing, falling back to one minute when no expiration is given.
 */
using Microsoft.Extensions.Caching.Distributed;

namespace Infrastructure.Caching;

public static class CacheOptions
{
    /// <summary>
    /// A new options instance is returned on every read.
    /// </summary>
    public static DistributedCacheEntryOptions DefaultExpiration =>
        new DistributedCacheEntryOptions { AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(1) };

    public static DistributedCacheEntryOptions Create(TimeSpan? expiration) =>
        expiration is null ? DefaultExpiration
            : new DistributedCacheEntryOptions { AbsoluteExpirationRelativeToNow = expiration };
}
