/*
 * Lets a query supply its own cache key and optional lifetime.
 */
namespace Application.Abstractions.Caching;

public interface ICachedQuery
{
    string CacheKey { get; }

    TimeSpan? Expiration { get; }
}
