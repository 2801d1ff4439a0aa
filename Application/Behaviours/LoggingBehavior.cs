/*
 * A MediatR pipeline step that logs each request's type name before the rest of the pipeline runs
 * and logs the outcome once it returns.
 */
using Domain.Primitives;
using MediatR;
using Microsoft.Extensions.Logging;

namespace Application.Behaviours
{
    public class LoggingBehavior<TRequest, TResponse>
        : IPipelineBehavior<TRequest, TResponse>
        where TRequest : IRequest<TResponse>
    {
        private readonly ILogger<LoggingBehavior<TRequest, TResponse>> _logger;

        public LoggingBehavior(ILogger<LoggingBehavior<TRequest, TResponse>> logger)
        {
            _logger = logger;
        }

        public async Task<TResponse> Handle(
            TRequest request,
            RequestHandlerDelegate<TResponse> next,
            CancellationToken cancellationToken)
        {
            var requestName = typeof(TRequest).Name;
            _logger.LogInformation("Processing request {RequestName}", requestName);

            var response = await next();

            // Only a response that is a failed Result logs a warning with its error code and name;
            // any other response, whether a Result or not, logs completion. An exception from next
            // skips both messages.
            if (response is Result { IsFailure: true } result)
            {
                _logger.LogWarning("Request {RequestName} failed with {ErrorCode}: {ErrorName}",
                    requestName, result.Error.Code, result.Error.Name);
            }
            else
            {
                _logger.LogInformation("Completed request {RequestName}", requestName);
            }

            return response;
        }
    }
}
