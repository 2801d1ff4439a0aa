/*
 * Lets callers choose a gateway, start a payment either by rotation or through a named provider,
 * and verify a payment. The three processing calls return a nullable Result.
 */
using Application.UseCases.Payments.PostTransaction;
using Application.UseCases.Payments.VerifyPaymentTransactions;
using Domain.Entities.PaymentTransactionsLog;
using Domain.Primitives;

namespace Application.Abstractions.ExternalServiceCommunication
{
    /// <summary>
    /// Picks the payment gateway for a merchant, starts payments with it and verifies them.
    /// </summary>
    public interface IPaymentProviderRouteService
    {
        /// <summary>
        /// The result is a nullable gateway name. excludeFailProvider is optional.
        /// </summary>
        Task<string?> GetNextGatewayAsync(string? excludeFailProvider = null, CancellationToken cancellationToken = default);

        /// <summary>
        /// selectedGateway may be null. paymentProviderCount and allowFailedWindowCount (which
        /// defaults to 2) are inputs to the rotation.
        /// </summary>
        Task<Result<PostTransactionResponse>?> ProcessPaymentWithRoundRobinAsync(CreateTransactionLogDto request,
            string? selectedGateway, int paymentProviderCount, int allowFailedWindowCount = 2, CancellationToken cancellationToken = default);

        Task<Result<PostTransactionResponse>?> ProcessPaymentWithPaymentProviderAsync(CreateTransactionLogDto request,
            string paymentProviderName, CancellationToken cancellationToken = default);

        Task<Result<VerifyPaymentTransactionResponse>?> VerifyPaymentWithPaymentProviderAsync(VerifyPaymentRequest request,
            CancellationToken cancellationToken = default);
    }
}
