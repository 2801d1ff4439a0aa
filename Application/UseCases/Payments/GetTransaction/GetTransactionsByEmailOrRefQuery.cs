/*
 * Finds transaction logs by email, by transaction reference or by both, and returns them as DTOs.
 * The query record carries the two criteria, the validator enforces that at least one is present
 * and that any email is well formed, and the handler runs the search. The handler passes both
 * values to the repository together with a fixed trailing argument of 10. An empty or null result
 * becomes a "Transactions.NotFound" failure, and otherwise every entity is mapped through
 * TransactionLogDto.FromEntity.
 */
using Application.Abstractions;
using Domain.Entities.PaymentTransactionsLog;
using Domain.Primitives;
using FluentValidation;
using MediatR;
using Microsoft.Extensions.Logging;

namespace Application.UseCases.Payments.GetTransaction
{
    /// <summary>
    /// At least one of <c>Email</c> or <c>TransactionReference</c> must be supplied.
    /// </summary>
    public sealed record GetTransactionsByEmailOrRefQuery(string Email, string TransactionReference)
        : IRequestWrapper<IReadOnlyList<TransactionLogDto>>;


    internal class GetTransactionsByEmailOrRefQueryHandler
         : IHandlerWrapper<GetTransactionsByEmailOrRefQuery, IReadOnlyList<TransactionLogDto>>
    {
        private readonly ITransactionLogRepository _transactionLogRepository;
        private readonly ILogger<GetTransactionsByEmailOrRefQueryHandler> _logger;

        public GetTransactionsByEmailOrRefQueryHandler(
            ITransactionLogRepository transactionLogRepository,
            ILogger<GetTransactionsByEmailOrRefQueryHandler> logger)
        {
            _transactionLogRepository = transactionLogRepository;
            _logger = logger;
        }

        public async Task<Result<IReadOnlyList<TransactionLogDto>>> Handle(
            GetTransactionsByEmailOrRefQuery request, CancellationToken cancellationToken)
        {
            _logger.LogInformation(
                "Fetching transactions — Email: {Email}, TransactionReference: {TransactionReference}",
                request.Email, request.TransactionReference);

            // Both criteria are forwarded even when one is blank; combining them is left to the
            // repository.
            var transactions = await _transactionLogRepository
                .GetTransactionsByEmailOrRefAsync(request.Email, request.TransactionReference, cancellationToken, 10);

            // Null and an empty list are treated alike, so the caller always sees a failure
            // instead of an empty success.
            if (transactions is null || transactions.Count == 0)
            {
                return Result.Failure<IReadOnlyList<TransactionLogDto>>(
                    new Error("Transactions.NotFound",
                        "No transactions were found matching the supplied criteria."));
            }

            // The method group maps each entity in repository order, and the explicit type
            // argument yields a List that is then returned as IReadOnlyList.
            var result = transactions.Select(TransactionLogDto.FromEntity).ToList<TransactionLogDto>();
            return Result.Success<IReadOnlyList<TransactionLogDto>>(result);
        }
    }

    public class GetTransactionsByEmailOrRefQueryValidator : AbstractValidator<GetTransactionsByEmailOrRefQuery>
    {
        public GetTransactionsByEmailOrRefQueryValidator()
        {
            // The rule targets the whole object because it compares two properties; for example,
            // Email "" with TransactionReference " " fails, while Email "" with
            // TransactionReference "ABC" passes.
            RuleFor(x => x)
                .Must(x => !string.IsNullOrWhiteSpace(x.Email)
                        || !string.IsNullOrWhiteSpace(x.TransactionReference))
                .WithMessage("At least one of Email or TransactionReference must be provided.");

            // The format check applies only when Email has text, so a blank email next to a
            // reference is not flagged, but "abc" as the email is.
            When(x => !string.IsNullOrWhiteSpace(x.Email), () =>
                RuleFor(x => x.Email)
                    .EmailAddress()
                    .WithMessage("A valid email address is required."));
        }
    }
}
