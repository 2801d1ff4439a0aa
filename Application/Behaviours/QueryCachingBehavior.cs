/*
 * Sits in the MediatR pipeline and caches answers keyed by each ICachedQuery's CacheKey, passing
 * the cancellation token through to the cache. Requests that are not cached queries pass straight
 * through.
 */
using Application.Abstractions.Caching;
using Domain.Primitives;
using MediatR;

namespace Application.Behaviours
{
    /// <summary>
    /// Answers an ICachedQuery from the cache when its key is there; otherwise runs the handler and
    /// caches a successful answer for the query's expiration.
    /// </summary>
    public class QueryCachingBehavior<TRequest, TResponse>
        : IPipelineBehavior<TRequest, TResponse>
        where TRequest : IRequest<TResponse>
    {
        private readonly ICacheService _cacheService;

        public QueryCachingBehavior(ICacheService cacheService)
        {
            _cacheService = cacheService;
        }

        public async Task<TResponse> Handle(
            TRequest request,
            RequestHandlerDelegate<TResponse> next,
            CancellationToken cancellationToken)
        {
            if (request is not ICachedQuery cachedQuery)
            {
                return await next();
            }

            var cachedResponse = await _cacheService.GetAsync<TResponse>(cachedQuery.CacheKey, cancellationToken);
            // Any non-null cached value short-circuits the pipeline, so neither the handler nor
            // the behaviors after this one run.
            if (cachedResponse is not null)
            {
                return cachedResponse;
            }

            var response = await next();

            // Failed Results and responses that are not Results are never stored, so a failing
            // query reaches its handler on every request.
            if (response is Result { IsSuccess: true })
            {
                await _cacheService.SetAsync(cachedQuery.CacheKey, response, cachedQuery.Expiration, cancellationToken);
            }

            return response;
        }
    }
}
