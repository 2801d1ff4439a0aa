/*
 * A MediatR pipeline step that logs, by request type name, how long the rest of the pipeline took,
 * including the handler.
 */
using System.Diagnostics;
using MediatR;
using Microsoft.Extensions.Logging;

namespace Application.Behaviours
{
    public class TimingBehavior<TRequest, TResponse>
        : IPipelineBehavior<TRequest, TResponse>
        where TRequest : IRequest<TResponse>
    {
        private readonly ILogger<TimingBehavior<TRequest, TResponse>> _logger;

        public TimingBehavior(ILogger<TimingBehavior<TRequest, TResponse>> logger)
        {
            _logger = logger;
        }

        public async Task<TResponse> Handle(
            TRequest request,
            RequestHandlerDelegate<TResponse> next,
            CancellationToken cancellationToken)
        {
            var stopwatch = Stopwatch.StartNew();

            var response = await next();

            // If next throws, Stop and the log are skipped, so a failed request leaves no timing
            // entry.
            stopwatch.Stop();
            _logger.LogInformation("Request {RequestName} took {ElapsedMilliseconds} ms",
                typeof(TRequest).Name, stopwatch.ElapsedMilliseconds);

            return response;
        }
    }
}
