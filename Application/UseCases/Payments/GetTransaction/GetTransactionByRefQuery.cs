/*
 * Looks up one transaction log by its reference number and returns it as a TransactionLogDto. The
 * handler logs the lookup, asks the repository for the matching entity and turns a null answer
 * into a "Transaction.NotFound" failure. A found entity is mapped through
 * TransactionLogDto.FromEntity, so the caller never receives the domain entity itself.
 */
using Application.Abstractions;
using Domain.Entities.PaymentTransactionsLog;
using Domain.Primitives;
using MediatR;
using Microsoft.Extensions.Logging;

namespace Application.UseCases.Payments.GetTransaction
{
    public sealed record GetTransactionByRefQuery(string TransactionReference)
        : IRequestWrapper<TransactionLogDto>;


    internal class GetTransactionByRefQueryHandler
         : IHandlerWrapper<GetTransactionByRefQuery, TransactionLogDto>
    {
        private readonly ITransactionLogRepository _transactionLogRepository;
        private readonly ILogger<GetTransactionByRefQueryHandler> _logger;

        public GetTransactionByRefQueryHandler(
            ITransactionLogRepository transactionLogRepository,
            ILogger<GetTransactionByRefQueryHandler> logger)
        {
            _transactionLogRepository = transactionLogRepository;
            _logger = logger;
        }

        /// <summary>
        /// No input check happens here: the reference is passed to the repository as given,
        /// including empty or blank values.
        /// </summary>
        public async Task<Result<TransactionLogDto>> Handle(
            GetTransactionByRefQuery request, CancellationToken cancellationToken)
        {
            _logger.LogInformation("Fetching transaction log for reference: {TransactionReference}",
                request.TransactionReference);

            var transaction = await _transactionLogRepository
                .GetTransactionLogByTransRefNoAsync(request.TransactionReference, cancellationToken);

            // A missing record is logged as a warning and returned as a failure result rather than
            // thrown.
            if (transaction is null)
            {
                _logger.LogWarning("Transaction not found for reference: {TransactionReference}",
                    request.TransactionReference);
                return Result.Failure<TransactionLogDto>(
                    new Error("Transaction.NotFound",
                        $"No transaction was found for reference '{request.TransactionReference}'."));
            }

            return Result.Success(TransactionLogDto.FromEntity(transaction));
        }
    }
}
