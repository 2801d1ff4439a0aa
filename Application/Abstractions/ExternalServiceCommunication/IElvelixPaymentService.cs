/*
 * Declares the two gateway calls; each takes a domain request model and an optional cancellation
 * token, and returns its response details wrapped in a Result.
 */
using Application.UseCases.Payments.PostTransaction;
using Application.UseCases.Payments.VerifyPaymentTransactions;
using Domain.Entities.PaymentProviderSettings.Model.PaymentProviderRequests.ElvelixPayment;
using Domain.Primitives;

namespace Application.Abstractions.ExternalServiceCommunication
{
    /// <summary>
    /// The ElvelixPaymentSwitch gateway: starts a payment and verifies it by transaction id.
    /// </summary>
    public interface IElvelixPaymentService
    {
        Task<Result<InitializePaymentsResponseDetails>> PostTransactionToPaymentProviderAsync(ElvelixPaymentRequest request,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Verification uses its own request type and returns details separate from the start
        /// call's.
        /// </summary>
        Task<Result<ElvelixPaymentVerifyPaymentsResponseDetails>> VerifyPaymentTransactionsAsync(ElvelixPaymentVerifyPaymentRequest request,
            CancellationToken cancellationToken = default);
    }
}
