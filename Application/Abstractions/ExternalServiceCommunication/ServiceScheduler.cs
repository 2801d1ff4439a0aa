/*
 * Forwards a payment-collection notification for a transaction and gateway to the injected
 * notification service and returns its result unchanged.
 */
using Domain.Primitives;
using Microsoft.Extensions.Logging;

namespace Application.Abstractions.ExternalServiceCommunication
{
    public class ServiceScheduler
    {
        private readonly INotifyPaymentCollectionService _iNotifyPaymentCollectionService;
        public ServiceScheduler(INotifyPaymentCollectionService iNotifyPaymentCollectionService)
        {
            _iNotifyPaymentCollectionService = iNotifyPaymentCollectionService;
        }
        /// <summary>
        /// Adds no handling of its own, so any failure or exception from the service reaches the
        /// caller as is.
        /// </summary>
        public async Task<Result<string>> DoNotificationProcessesAsync(string transactionId, string paymentGateWay, CancellationToken cancellationToken = default)
        {
            return await _iNotifyPaymentCollectionService.NotifiyCollectionServiceAsync(transactionId, paymentGateWay, cancellationToken);
        }
    }
}
