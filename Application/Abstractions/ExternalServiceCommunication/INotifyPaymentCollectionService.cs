using Domain.Primitives;

namespace Application.Abstractions.ExternalServiceCommunication
{
    /// <summary>
    /// Reports paid transactions to the revenue collection service and clears generated receipts.
    /// </summary>
    public interface INotifyPaymentCollectionService
    {
        Task<Result<string>> NotifiyCollectionServiceAsync(string transactionId, string paymentGateWay,
            CancellationToken cancellationToken = default);

        Task<Result<string>> NotifiyAllPaymentToCollectionServiceAsync(CancellationToken cancellationToken = default);

        bool CleanUpPdfReceiptGeneratedFiles();
    }
}
