/*
 * Reports card payments from the local transaction log to a remote collection service over HTTP,
 * and marks each accepted payment as uploaded in the local store. Both notify methods follow the
 * same path. Each resolves the payment provider by gateway name, maps the log row plus provider
 * and app settings into one collection report, and wraps it in a single-report request. It then
 * POSTs that request, and for every returned report with status code "00" it rewrites the log row
 * with its upload flag set. The single-transaction method turns each problem into a failure
 * Result, while the batch method logs per-row problems and moves on to the next row.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Application.Abstractions.ExternalServiceCommunication;
using Domain.Dtos.AssessmentRepositoryService;
using Domain.Dtos.PaymentCollectionService;
using Domain.Entities.PaymentProviderSettings;
using Domain.Entities.PaymentTransactionsLog;
using Domain.Primitives;
using Infrastructure.Helpers;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;

namespace Infrastructure.ExternalServiceCommunication;

public class NotifyPaymentCollectionService(
    ITransactionLogRepository iTransactionLogRepository,
    HttpClient httpClient,
    IOptions<AppSettings> appSettings,
    ILogger<NotifyPaymentCollectionService> logger,
    IPaymentProviderRepository iPaymentProviderRepository) : INotifyPaymentCollectionService
{
    private readonly HttpClient _httpClient = httpClient;
    /// <summary>
    /// Options are read once at construction, so the fallback provider code, merchant code,
    /// platform name and currency used in every request are the values present when this instance
    /// was built.
    /// </summary>
    private readonly AppSettings _appSettings = appSettings.Value;
    private readonly ITransactionLogRepository _iTransactionLogRepository = iTransactionLogRepository;
    private readonly ILogger<NotifyPaymentCollectionService> _logger = logger;
    private readonly IPaymentProviderRepository _iPaymentProviderRepository = iPaymentProviderRepository;

    private readonly JsonSerializerOptions _jsonOptions = new JsonSerializerOptions
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true
    };


    /// <summary>
    /// Notifies the collection service about one transaction, found by its transaction reference
    /// number and reported under the named gateway's provider settings. It returns success with the
    /// service's message only when the HTTP call succeeds and the body reports Succeeded; every
    /// other outcome is a failure Result.
    /// </summary>
    public async Task<Result<string>> NotifiyCollectionServiceAsync(string transactionId, string paymentGateWay,
        CancellationToken cancellationToken = default)
    {
        PaymentNotificationResponse apiResponse = new();
        try
        {
            // The provider is resolved before the transaction log is read, so an unknown gateway
            // name fails without any database lookup of the transaction.
            var paymentProvider = await _iPaymentProviderRepository.GetProviderByNameAsync(paymentGateWay, cancellationToken);
            if(paymentProvider is null)
            {
                _logger.LogError("Request in VerifyPaymentTransactionHandler: Mismatched Payment provider {@Request} .Kindly contact the admin.", paymentGateWay);
                return Result.Failure<string>(
                    new Error("PaymentProvider.Mismatch",
                        $"Mismatched Payment provider {paymentGateWay} detected. Kindly contact the admin."));
            }

            var request = await _iTransactionLogRepository.GetTransactionLogByTransRefNoAsync(transactionId,
                cancellationToken);
            if (request is null)
            {
                return Result.Failure<string>(new Error("VerifyPaymentError.InvalidTransactionId",
                    $"This transaction id {transactionId} does not exist"));
            }

            if (request is not null)
            {
                // Provider values win when they are non-blank, otherwise settings fill in. For
                // example, a provider whose PaymentProviderCode is "  " reports the settings code,
                // and one with a blank ChannelCode reports the platform name. Payment, value and
                // receipt dates all take DateCreated, and the method, value status and codes are
                // fixed for card payments. A missing amount is sent as 0. PayerAddress joins six
                // parts with single spaces, so empty parts leave extra spaces rather than being
                // dropped.
                CollectionReportsRequest reportsRequest = new()
                {
                    ProviderCode = !string.IsNullOrWhiteSpace(paymentProvider.PaymentProviderCode) ? 
                                paymentProvider.PaymentProviderCode : 
                                _appSettings.PaymentProviderCode,
                    ChannelCode = !string.IsNullOrWhiteSpace(paymentProvider.ChannelCode) ? 
                                paymentProvider.ChannelCode : 
                                _appSettings.PlatformName,
                    PaymentRefNumber = request.PaymentReferenceNumber,
                    PaymentDate = request.DateCreated,
                    AmountPaid = request.AmountPaid ?? 0,
                    PayerName = $"{request.Surname} {request.OtherNames}",
                    PayerId = string.IsNullOrWhiteSpace(request.PayerUtin) ? null : request.PayerUtin,
                    PayerAddress = $"{request.Address} {request.Area} {request.City} {request.LGA} {request.StateName} {request.CountryName}",
                    DepositSlipNumber = request.TransactionReferenceNumber,
                    TelephoneNumber = request.PhoneNumber,
                    PaymentMethodCode = "05",
                    PaymentValueStatusCode = "00",
                    PaymentMethodName = "Card",
                    ValueStatus = "CLEARED",
                    ValueDate = request.DateCreated,
                    ReceiptNo = request.ReceiptNumber,
                    ReceiptDate = request.DateCreated,
                    IcmaReceipt = request.ReceiptNumber,
                    RevenueCode = request.RevenueCode,
                    RevenueName = request.RevenueName,
                    AgencyCode = request.AgencyCode,
                    AgencyName = request.AgencyName,
                    BankCode = paymentProvider.BankCode,
                    BankName = paymentProvider.BankName,
                    BranchCode = paymentProvider.BranchCode,
                    BranchName = paymentProvider.BranchName,
                    PostedBy = $"{request.Surname}<{request.Email}>",
                    TransactionReference = request.TransactionReferenceNumber,
                    AssessmentNo = request.AssessmentNumber,
                    PaymentPeriod = string.IsNullOrEmpty(request.PaymentPeriod) ? null : request.PaymentPeriod,
                    PlatformCode = _appSettings.PlatformName,
                    CurrencyCode = _appSettings.NigeriaCurrency,
                    IsReversed = false
                };

                // MerchantCode falls back to settings only when it is null, unlike the provider
                // fields above, which also fall back on blank text. ProviderCode already holds a
                // non-blank provider value or the settings value, so its ?? only changes anything
                // when that settings value is null.
                var requestPayLoad = new StringContent(JsonConvert.SerializeObject(CreateCollectionReportInputObject(
                        reportsRequest,
                        request.MerchantCode ?? _appSettings.MerchantCode,
                        reportsRequest.ProviderCode ?? _appSettings.PaymentProviderCode)
                    ), Encoding.UTF8, "application/json");

                var response =
                    await _httpClient.PostAsync(ServiceMethods.ICMAPaymentNotificationMethod, requestPayLoad,
                        cancellationToken);
                if (response.IsSuccessStatusCode)
                {
                    // The body is parsed with Newtonsoft; a body of the literal text null yields a
                    // null object and the failure below.
                    apiResponse =
                        JsonConvert.DeserializeObject<PaymentNotificationResponse>(
                            await response.Content.ReadAsStringAsync(cancellationToken));

                    if (apiResponse is null)
                    {
                        return Result.Failure<string>(new Error("PaymentNotification.Failure",
                            apiResponse?.Message ?? response.ReasonPhrase));
                    }

                    // When Succeeded is false, no branch here returns, so control drops to the
                    // generic failure after the outer if.
                    if (apiResponse is not null && response is not null && apiResponse.Succeeded)
                    {
                        //update local db 
                        foreach (var updateSummary in apiResponse.Data?.CollectionReports ?? [])
                        {
                            // Each returned report is handled independently. A null entry or a
                            // non-"00" code is only logged, so the call can still return success
                            // with the local row left unflagged.
                            if (updateSummary is null)
                            {
                                _logger.LogError("Request in NotifiyAllPaymentToCollectionServiceAsync: {@Request} Collection report is null or empty",
                                JsonConvert.SerializeObject(updateSummary));
                            }
                            else if(updateSummary.StatusCode != "00")
                            {
                                _logger.LogError("Request in NotifiyAllPaymentToCollectionServiceAsync: {@Request}Payment Collection Service Response Error",updateSummary.StatusMessage);

                            }
                            else if (updateSummary.StatusCode == "00")
                            {
                                // The row is flagged once per "00" entry. Since exactly one report
                                // is sent, that is normally one update, and the bool result of the
                                // update is not checked before success is returned.
                                await UpdatePaymentNotifyToCollectionServiceAsync(request, true, cancellationToken);
                            }
                        }

                        return Result.Success(apiResponse.Message);
                    }
                }
                else
                {
                    // On a non-success status, apiResponse is still the instance created at the
                    // top of the method, so the message is whatever that default holds, else the
                    // HTTP reason phrase.
                    return Result.Failure<string>(
                        new Error("NotifiyAllPaymentToCollectionService.Failure {@request}",
                            apiResponse.Message ?? response.ReasonPhrase));
                }
            }

            return Result.Failure<string>(new Error("PaymentNotification.Exeception", "Opps! Something went wrong."));
        }
        catch (HttpRequestException ex)
        {
            return Result.Failure<string>(
                new Error("PaymentNotification.Exeception", ex.InnerException?.Message ?? ex.Message));
        }
    }

    /// <summary>
    /// Sends every pending transaction log row to the collection service one request at a time,
    /// flagging each row the service accepts. Per-row problems are logged and skipped, so the
    /// method returns success even when no row was accepted.
    /// </summary>
    public async Task<Result<string>> NotifiyAllPaymentToCollectionServiceAsync(
        CancellationToken cancellationToken = default)
    {
        PaymentNotificationResponse apiResponse = new();
        try
        {
            var pendingTransactions = await _iTransactionLogRepository.GetPendingTransactionLogToCollectionAsync(cancellationToken);
            if (pendingTransactions is null)
            {
                // No pending list yields success with an empty message and no HTTP calls.
                return Result.Success(string.Empty);
            }

            foreach (var request in pendingTransactions)
            {
                // The provider is looked up per row, using the gateway name stored on that row.
                var paymentProvider = await _iPaymentProviderRepository.GetProviderByNameAsync(request.PaymentGateWay, cancellationToken);

                if (paymentProvider is null)
                {
                    _logger.LogError("Request in NotifiyAllPaymentToCollectionServiceAsync: {@Request} Mismatched Payment provider detected. Kindly contact the admin.", request.PaymentGateWay);
                    // Rows with an unknown gateway stay pending and are picked up again by the
                    // next run.
                    continue;
                }

                // The mapping matches the single-transaction path field for field, so a change to
                // one must be mirrored in the other to keep both paths reporting the same data.
                CollectionReportsRequest reportsRequest = new()
                {
                    ProviderCode = !string.IsNullOrWhiteSpace(paymentProvider.PaymentProviderCode) ? 
                                paymentProvider.PaymentProviderCode : 
                                _appSettings.PaymentProviderCode,
                    ChannelCode = !string.IsNullOrWhiteSpace(paymentProvider.ChannelCode) ? 
                                paymentProvider.ChannelCode : 
                                _appSettings.PlatformName,
                    PaymentRefNumber = request.PaymentReferenceNumber,
                    PaymentDate = request.DateCreated,
                    AmountPaid = request.AmountPaid ?? 0,
                    PayerName = $"{request.Surname} {request.OtherNames}",
                    PayerId = string.IsNullOrWhiteSpace(request.PayerUtin) ? null : request.PayerUtin,
                    PayerAddress = $"{request.Address} {request.Area} {request.City} {request.LGA} {request.StateName} {request.CountryName}",
                    DepositSlipNumber = request.TransactionReferenceNumber,
                    TelephoneNumber = request.PhoneNumber,
                    PaymentMethodCode = "05",
                    PaymentValueStatusCode = "00",
                    PaymentMethodName = "Card",
                    ValueStatus = "CLEARED",
                    ValueDate = request.DateCreated,
                    ReceiptNo = request.ReceiptNumber,
                    ReceiptDate = request.DateCreated,
                    IcmaReceipt = request.ReceiptNumber,
                    RevenueCode = request.RevenueCode,
                    RevenueName = request.RevenueName,
                    AgencyCode = request.AgencyCode,
                    AgencyName = request.AgencyName,
                    BankCode = paymentProvider.BankCode,
                    BankName = paymentProvider.BankName,
                    BranchCode = paymentProvider.BranchCode,
                    BranchName = paymentProvider.BranchName,
                    PostedBy = $"{request.Surname}<{request.Email}>",
                    TransactionReference = request.TransactionReferenceNumber,
                    AssessmentNo = request.AssessmentNumber,
                    PaymentPeriod = string.IsNullOrEmpty(request.PaymentPeriod) ? null : request.PaymentPeriod,
                    PlatformCode = _appSettings.PlatformName,
                    CurrencyCode = _appSettings.NigeriaCurrency,
                    IsReversed = false
                };

                var requestPayLoad = new StringContent(
                    JsonConvert.SerializeObject(CreateCollectionReportInputObject(
                        reportsRequest,
                        request.MerchantCode ?? _appSettings.MerchantCode,
                        reportsRequest.ProviderCode ?? _appSettings.PaymentProviderCode)), 
                        Encoding.UTF8,
                        "application/json"
                    );

                var response = await _httpClient.PostAsync(ServiceMethods.ICMAPaymentNotificationMethod, requestPayLoad, cancellationToken);

                if (response.IsSuccessStatusCode)
                {
                    // Unlike the single path, the body read here does not take the cancellation
                    // token.
                    apiResponse = JsonConvert.DeserializeObject<PaymentNotificationResponse>(
                        await response.Content.ReadAsStringAsync());

                    if (apiResponse is null)
                    {
                        //we can sink this exception as the business request actually was successful
                        _logger.LogError("Request in NotifiyAllPaymentToCollectionServiceAsync: {@Request} Payment Collection Service Response Error",apiResponse?.Message ?? response.ReasonPhrase);
                        // A null parse result skips the row without flagging it, so it remains
                        // pending.
                        continue;
                    }

                    if (apiResponse is not null && response is not null && apiResponse.Succeeded)
                    {
                        //update local db 
                        foreach (var updateSummary in apiResponse.Data?.CollectionReports ?? [])
                        {
                            if (updateSummary is null)
                            {
                                _logger.LogError("Request in NotifiyAllPaymentToCollectionServiceAsync: {@Request} Collection report is null or empty",
                                JsonConvert.SerializeObject(updateSummary));
                            }
                            else if(updateSummary.StatusCode != "00")
                            {
                                _logger.LogError("Request in NotifiyAllPaymentToCollectionServiceAsync: {@Request}Payment Collection Service Response Error",updateSummary.StatusMessage);

                            }
                            else if (updateSummary.StatusCode == "00")
                            {
                                // The flag is written against the row being iterated, so other
                                // pending rows are unaffected by this response.
                                await UpdatePaymentNotifyToCollectionServiceAsync(request, true, cancellationToken);
                            }
                        }
                    }
                }
                else
                {
                    // apiResponse can still hold the previous row's parsed response here, so the
                    // logged message may belong to an earlier transaction; otherwise the reason
                    // phrase is used.
                    _logger.LogError("Request in NotifiyAllPaymentToCollectionServiceAsync: {@Request} NotifiyAllPaymentToCollectionService.Failure:",apiResponse?.Message ?? response.ReasonPhrase);
                }
            }
            // The message returned is from the last parsed response, or from the initial empty
            // instance if none was parsed.
            return Result.Success(apiResponse?.Message);

        }
        catch (HttpRequestException ex)
        {
            // An HttpRequestException aborts the whole loop. Rows already flagged keep their
            // update, and the remaining rows stay pending for a later run.
            _logger.LogCritical("Request in NotifiyAllPaymentToCollectionServiceAsync: {@Request}",ex.InnerException?.Message ?? ex.Message);
            return Result.Failure<string>(
                new Error("NotifiyAllPaymentToCollectionService.Exeception",
                    ex.InnerException?.Message ?? ex.Message));
        }
    }


    /// <summary>
    /// Wraps one collection report in the request envelope the service expects. The count is fixed
    /// at 1 to match the single-element report list, and the provider code and merchant code are
    /// passed in already resolved by the caller.
    /// </summary>
    private PaymentNotificationRequest CreateCollectionReportInputObject(CollectionReportsRequest collectionReports,
        string merchantCode, string paymentProviderCode)
    {
        var paymentNotificationRequest = new PaymentNotificationRequest
        {
            Request = null
        };

        paymentNotificationRequest.Input = new CollectionReportInput
        {
            ColProviderCode = paymentProviderCode,
            MerchantCode = merchantCode,
            CollectionReportCount = 1,
            CollectionReports =
            [
                collectionReports
            ],
            ClientIpAddress = ""
        };
        return paymentNotificationRequest;
    }

    /// <summary>
    /// Re-reads the log row by its transaction reference number and writes it back with only
    /// ReemsUploadStatus changed to updateStatus. Returns true when the repository reports at least
    /// one affected row.
    /// </summary>
    private async Task<bool> UpdatePaymentNotifyToCollectionServiceAsync(TransactionLog request,
        bool updateStatus = false, CancellationToken cancellationToken = default)
    {
        int response = 0;
        //Update Local DB TransactionLog
        var localDbRequest = await _iTransactionLogRepository.GetByIdAsync(request.TransactionReferenceNumber, cancellationToken);
        if (localDbRequest is not null)
        {
            // Every other field is copied unchanged from the stored row.
            // TransactionSuccessful.Value throws InvalidOperationException when that stored value
            // is null, and that exception is not caught by either caller.
            var requestObj = new UpdateTransactionLogDto
            {
                TransactionStatusMessage = localDbRequest.TransactionStatusMessage,
                TransactionStatusCode = localDbRequest.TransactionStatusCode,
                TransactionReferenceNumber = localDbRequest.TransactionReferenceNumber,
                PaymentGateWayJsonResponse = localDbRequest.PaymentGateWayJsonResponse,
                TransactionSuccessful = localDbRequest.TransactionSuccessful.Value,
                ReemsUploadStatus = updateStatus,
                ReceiptNumber = localDbRequest.ReceiptNumber,
                PaymentReferenceNumber = localDbRequest.PaymentReferenceNumber,
                HasAssessRepoUpdated = localDbRequest.HasAssessRepoUpdated
            };
            response = await _iTransactionLogRepository.UpdatePaymentTransactionLogs(requestObj);
        }

        // A missing row or zero affected rows both give false.
        return response > 0 ? true : false;
    }

    /// <summary>
    /// Deletes the generated PDF receipt files, returning false if any error stops the deletion.
    /// </summary>
    public bool CleanUpPdfReceiptGeneratedFiles()
    {
        try
        {
            // The folder is resolved against the process's current working directory, which
            // depends on how the host was started.
            string folder = Path.Combine(Directory.GetCurrentDirectory(), "PdfReceiptGeneratedFiles");
            if (Directory.Exists(folder))
            {
                // Only files directly in the folder are removed; subfolders and their contents are
                // left in place.
                foreach (var file in Directory.GetFiles(folder))
                {
                    File.Delete(file);
                }
            }
        }
        catch (Exception ex)
        {
            // Files deleted before the failing one stay deleted, so false can mean a partial
            // cleanup.
            _logger.LogCritical("Request in CleanUpPdfReceiptGeneratedFiles: {@Request}",ex.InnerException?.Message ?? ex.Message);
            return false;

        }

        return true;
    }
}
