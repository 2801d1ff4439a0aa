using Application.Abstractions;
using Domain.Abstractions;
using MediatR;

namespace Application.Behaviours
{
    /// <summary>
    /// Saves what an ITransactional handler left staged once it is done. No database transaction is
    /// held while the handler runs: its gateway writes go through other connections and must see
    /// the log it saved.
    /// </summary>
    public class TransactionBehavior<TRequest, TResponse>
        : IPipelineBehavior<TRequest, TResponse>
        where TRequest : IRequest<TResponse>
    {
        private readonly IUnitOfWork _unitOfWork;

        public TransactionBehavior(IUnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }

        public async Task<TResponse> Handle(
            TRequest request,
            RequestHandlerDelegate<TResponse> next,
            CancellationToken cancellationToken)
        {
            if (request is not ITransactional)
            {
                return await next();
            }

            var response = await next();

            await _unitOfWork.PersistChangesAsync(cancellationToken: cancellationToken);

            return response;
        }
    }
}
