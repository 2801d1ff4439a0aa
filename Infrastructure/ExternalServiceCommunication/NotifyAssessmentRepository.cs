/*
 * Sends paid assessments to a remote assessment service and records the outcome on each
 * transaction log. The single-payment method loads the log by reference number and takes provider
 * and channel codes from the gateway's provider record, falling back to app settings. It posts a
 * ProcessAssessmentTransaction and, when a body comes back, stores its IsSuccessful flag on the
 * log. The batch method does the same for every pending log, resolving the codes per log, and only
 * logs per-item errors. Both methods return HTTP transport failures as failure results instead of
 * throwing, and read a reply whose body is not JSON as no reply.
 */
using Application.Abstractions.ExternalServiceCommunication;
using Domain.Dtos.AssessmentRepositoryService;
using Domain.Entities.PaymentProviderSettings;
using Domain.Entities.PaymentTransactionsLog;
using Domain.Primitives;
using Infrastructure.Helpers;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Polly;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Text;

namespace Infrastructure.ExternalServiceCommunication
{
    /// <summary>
    /// The injected HttpClient carries the base address set at registration, so the relative
    /// endpoint path used below resolves against it.
    /// </summary>
    public class NotifyAssessmentRepository : INotifyAssessmentRepository
    {
        private readonly HttpClient _httpClient;
        private readonly AppSettings _appSettings;
        private readonly ITransactionLogRepository _iTransactionLogRepository;
        private readonly ILogger<NotifyAssessmentRepository> _logger;
        private readonly IPaymentProviderRepository _iPaymentProviderRepository;

        public NotifyAssessmentRepository(HttpClient httpClient,
           IOptions<AppSettings> appSettings,
           ITransactionLogRepository iTransactionLogRepository,
           ILogger<NotifyAssessmentRepository> logger,
           IPaymentProviderRepository iPaymentProviderRepository)
        {
            _httpClient = httpClient;
            _appSettings = appSettings.Value;
            _iTransactionLogRepository = iTransactionLogRepository;
            _logger = logger;
            _iPaymentProviderRepository = iPaymentProviderRepository;
        }

        /// <summary>
        /// Fails early when no log matches the reference number. Otherwise it returns the service's
        /// MessageClass on a 2xx response with a body. Any other outcome is a failure described by
        /// the service message, then the reason phrase, then an empty string.
        /// </summary>
        public async Task<Result<MessageClass>> NotifiyAssessmentRepositoryServiceAsync(PaymentOnAssessmentDto request, CancellationToken cancellationToken = default)
        {
            var transactionLog = await _iTransactionLogRepository.GetByIdAsync(request.TransactionReferenceNumber, cancellationToken);

            if (transactionLog is null)
            {

                _logger.LogError($"Request in {nameof(NotifiyAssessmentRepositoryServiceAsync)}: {{@Request}}", $"Transaction Log with reference number {request.TransactionReferenceNumber} not found.");
                return Result.Failure<MessageClass>(
                    new Error("PaymentAssessmentNotification.Failure",
                    Description: "Transaction Log not found."));
            }

            // The provider is looked up by the gateway name stored on the log; if none is found,
            // the settings' default provider code and platform name are used.
            var paymentProvider = await _iPaymentProviderRepository.GetProviderByNameAsync(transactionLog.PaymentGateWay, cancellationToken);
            var paymentProviderCode = _appSettings.PaymentProviderCode;
            var channelCode = _appSettings.PlatformName;
            if (transactionLog is not null && paymentProvider is not null)
            {
                paymentProviderCode = paymentProvider?.PaymentProviderCode;
                channelCode = paymentProvider.ChannelCode;

            }

            // IsUsed is always sent as false, and PlatFormName comes from the request here, while
            // the batch path uses the configured platform name.
            var payload = new ProcessAssessmentTransaction()
            {
                AssessmentNo = request.AssessmentRefNo,
                Amount = request.AmountPaid,
                PaymentProvider = paymentProviderCode,
                PaymentChannel = channelCode,
                PaymentRefNumber = request.PaymentRefNumber,
                Narration = "Electronic Assesement Normalization through Payment Online Application.",
                IsUsed = false,
                PlatFormName = request.PlatFormName,
            };

            try
            {
                var jsonPayload = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
                using HttpResponseMessage response = await _httpClient.PostAsync(ServiceMethods.ICMAAssessmentPaymentNotificationMethod, jsonPayload, cancellationToken);
                // The body is read before the status check so an error reply's StatusMessage can
                // describe the failure; a body that is not JSON reads as null.
                var apiResponse = await ReadMessageAsync(response, cancellationToken);

                if (!response.IsSuccessStatusCode)
                {
                    return Result.Failure<MessageClass>(
                        new Error("PaymentAssessmentNotification.Failure",
                            Description: apiResponse?.StatusMessage ?? response.ReasonPhrase ?? ""));
                }

                if (response.IsSuccessStatusCode)
                {
                    // A 2xx whose body deserializes to null fails without touching the log, and
                    // its description is the reason phrase.
                    if (apiResponse == null)
                    {
                        return Result.Failure<MessageClass>(
                            new Error("PaymentAssessmentNotification.Failure",
                                Description: apiResponse?.StatusMessage ?? response.ReasonPhrase));
                    }
                    if (apiResponse is not null)
                    {
                        // HasAssessRepoUpdated is set to the reply's IsSuccessful, so a reply of
                        // false records false; the update's own bool result is not checked.
                        await UpdatePaymentNotifyToAssessmentRepoServiceAsync(request.TransactionReferenceNumber, apiResponse.IsSuccessful, cancellationToken);
                        return Result.Success(apiResponse);
                    }

                }

                return Result.Success(apiResponse);
            }
            catch (HttpRequestException ex)
            {
                // Connection-level errors become a failure carrying the inner exception's message
                // when there is one.
                return Result.Failure<MessageClass>(
                    new Error("PaymentAssessmentNotification.Exeception",
                   ex.InnerException?.Message ?? ex.Message));
            }
        }
        /// <summary>
        /// Notifies every pending log in turn and returns the body read for the last item, which
        /// may be null, or an empty MessageClass when the list is empty. Per-item failures are only
        /// logged, so a success result does not mean every item went through.
        /// </summary>
        public async Task<Result<MessageClass>> NotifiyAssessmentRepositoryServiceAsync(CancellationToken cancellationToken = default)
        {
            var apiResponse = new MessageClass();
            try
            {
                // Only a null list is a failure, with an empty description; an empty list runs no
                // requests and succeeds.
                var transLogList = await _iTransactionLogRepository.GetPendingTransactionLogToAssessRepoAsync(cancellationToken);

                if (transLogList is null)
                {
                    return Result.Failure<MessageClass>(
                        new Error("PaymentAssessmentNotification.Response",
                            Description: string.Empty));
                }


                foreach (var request in transLogList)
                {
                    // Provider and channel codes come from this log's gateway.
                    var paymentProvider = await _iPaymentProviderRepository.GetProviderByNameAsync(request.PaymentGateWay ?? "", cancellationToken);
                    var paymentProviderCode = _appSettings.PaymentProviderCode;
                    var channelCode = _appSettings.PlatformName;
                    if (transLogList is not null && paymentProvider is not null)
                    {
                        paymentProviderCode = paymentProvider?.PaymentProviderCode;
                        channelCode = paymentProvider.ChannelCode;

                    }

                    // Assessment number, amount and payment reference come from the log itself,
                    // and the platform name is the configured one.
                    var payload = new ProcessAssessmentTransaction()
                    {
                        AssessmentNo = request.AssessmentNumber,
                        Amount = request.AmountPaid,
                        PaymentProvider = paymentProviderCode,
                        PaymentChannel = channelCode,
                        PaymentRefNumber = request.PaymentReferenceNumber,
                        Narration = "Electronic Assesement Normalization through Payment Online Application.",
                        IsUsed = false,
                        PlatFormName = _appSettings.PlatformName
                    };
                    var jsonPayload = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
                    using HttpResponseMessage response = await _httpClient.PostAsync(ServiceMethods.ICMAAssessmentPaymentNotificationMethod, jsonPayload, cancellationToken);
                    apiResponse = await ReadMessageAsync(response, cancellationToken);

                    if (response.IsSuccessStatusCode)
                    {
                        if (apiResponse == null)
                        {
                            _logger.LogError($"Request in {nameof(NotifiyAssessmentRepositoryServiceAsync)}: {{@Request}}",
                            $"Payment Assessment Repository Service Response Error {apiResponse?.StatusMessage ?? response.ReasonPhrase}");
                        }
                        else if (apiResponse is not null)
                        {
                            // Only this item's log is updated, with the reply's IsSuccessful flag;
                            // items with an error status or a null body stay unchanged.
                            await UpdatePaymentNotifyToAssessmentRepoServiceAsync(request.TransactionReferenceNumber, apiResponse.IsSuccessful, cancellationToken);


                        }
                    }
                 

                 else if (!response.IsSuccessStatusCode)
                    {
                        _logger.LogError($"Request in {nameof(NotifiyAssessmentRepositoryServiceAsync)}: {{@Request}}", $"NotifiyAssessmentRepositoryService.Failure: {apiResponse?.StatusMessage ?? response.ReasonPhrase}");
                    }
                 
                }

                return Result.Success(apiResponse);
            }
            catch (HttpRequestException ex)
            {
                // An HttpRequestException on any item ends the loop, and logs updated before it
                // keep their changes.
                return Result.Failure<MessageClass>(
                    new Error("PaymentAssessmentNotification.Exeception",
                   ex.InnerException?.Message ?? ex.Message));
            }
        }

        /// <summary>
        /// The service's reply, or null when its body is not JSON, such as an HTML error page.
        /// </summary>
        private static async Task<MessageClass?> ReadMessageAsync(HttpResponseMessage response, CancellationToken cancellationToken)
        {
            try
            {
                return await response.Content.ReadFromJsonAsync<MessageClass>(cancellationToken);
            }
            catch (System.Text.Json.JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// Rewrites the log by copying its current status, gateway response, receipt and reference
        /// fields and changing only HasAssessRepoUpdated. Returns true when the repository reports
        /// a positive count, and false when the log is missing or the count is zero.
        /// </summary>
        private async Task<bool> UpdatePaymentNotifyToAssessmentRepoServiceAsync(string transactionReferenceNumber, bool updateStatus = false, CancellationToken cancellationToken = default)
        {
            var  response = 0;
            var transLog = await _iTransactionLogRepository.GetByIdAsync(transactionReferenceNumber, cancellationToken);
            if (transLog is not null)
            {
                // TransactionSuccessful must hold a value; a log whose flag is null throws
                // InvalidOperationException when this DTO is built.
                var transactionToUpdate = new UpdateTransactionLogDto
                {
                    TransactionStatusMessage = transLog.TransactionStatusMessage,
                    TransactionStatusCode = transLog.TransactionStatusCode,
                    TransactionReferenceNumber = transLog.TransactionReferenceNumber,
                    PaymentGateWayJsonResponse = transLog.PaymentGateWayJsonResponse,
                    TransactionSuccessful = transLog.TransactionSuccessful!.Value,
                    ReemsUploadStatus = transLog.ReemsUploadStatus,
                    ReceiptNumber = transLog.ReceiptNumber,
                    PaymentReferenceNumber = transLog.PaymentReferenceNumber,
                    HasAssessRepoUpdated = updateStatus
                };

                response = await _iTransactionLogRepository.UpdatePaymentTransactionLogs(transactionToUpdate);
            }
            if (response > 0) { return true; }
            return false;
        }


    }
}
