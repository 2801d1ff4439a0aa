/*
 * Calls a payment provider's HTTP API to start a payment and to verify one, turning each reply
 * into a Result. Both methods put a bearer token from AppSettings on the injected HttpClient's
 * default headers and post a JSON body to a path from ServiceMethods. They retry only on
 * WebException, with exponential waits. A successful HTTP reply is read as JSON and mapped by its
 * response code. A non-success status, an empty reply message or an exception inside the try
 * yields a failure instead of throwing.
 */
using Application.Abstractions.ExternalServiceCommunication;
using Application.Helpers;
using Application.UseCases.Payments.PostTransaction;
using Application.UseCases.Payments.VerifyPaymentTransactions;
using Domain.Entities.PaymentProviderSettings.Model.PaymentProviderRequests.ElvelixPayment;
using Domain.Primitives;
using Infrastructure.Helpers;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Polly;
using Polly.Retry;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;

namespace Infrastructure.ExternalServiceCommunication;

public class ElvelixPaymentService : IElvelixPaymentService
{

    /// <summary>
    /// One client is shared by both methods. The Authorization header set on its
    /// DefaultRequestHeaders stays on the instance and goes out with every later request it sends.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly ILogger<ElvelixPaymentService> _logger;
    private readonly AppSettings _appSettings;

    public ElvelixPaymentService(HttpClient httpClient, IOptions<AppSettings> appSettings,
        ILogger<ElvelixPaymentService> logger)
    {
        _httpClient = httpClient;
        _logger = logger;
        _appSettings = appSettings.Value;

    }

    /// <summary>
    /// Builds the provider request from the domain request, adds a callback URL carrying the
    /// encoded transaction id, posts it, and wraps the decoded reply in a Result. Exceptions raised
    /// inside the try are logged and returned as failures.
    /// </summary>
    public async Task<Result<InitializePaymentsResponseDetails>> PostTransactionToPaymentProviderAsync(Domain.Entities.PaymentProviderSettings.Model.PaymentProviderRequests.ElvelixPayment.ElvelixPaymentRequest request, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Entering {Method}", "ElvelixPaymentService.PostTransactionToPaymentProviderAsync");
        try
        {
            // The leading space is removed again by Trim below, which also drops any whitespace
            // around the configured key.
            var credentials = " " + _appSettings.ElvelixPublicKey;

            string assessmentNo = "";

            // Trailing whitespace is cut before encoding, so "TX1  " and "TX1" encode the same
            // way. If ElvelixCallBackUrl already has a query string, the appended "?&" starts a
            // second one.
            var encodedTransactionId = AppWebExtension.Base64UrlEncode(request.TransactionId.TrimEnd());

            // The encoded id travels as the T0dTUY4zM query value that verify reads back.
            var callBackUrl = _appSettings.ElvelixCallBackUrl + "?&T0dTUY4zM=" + encodedTransactionId;

            _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", credentials.Trim());

            // A null AssessmentNo is sent as an empty string in the metadata.
            if (request.AssessmentNo is not null)
            {
                assessmentNo = request.AssessmentNo;
            }

            var agencyCode = new AgencyCode(request.AgencyCode);

            // String concatenation treats a null part as empty, so a null OtherNames leaves a
            // trailing space after the surname.
            var payerName = request.Surname + " " + request.OtherNames;

            // The amount goes from decimal to double, so a value such as 1500.50 becomes 1500.5 in
            // the metadata.
            var paymentRequestModel = new PostPaymentMetadataDetails((double)request.AmountPaid, agencyCode, request.AgencyName, request.RevenueCode, request.RevenueName, "", "", assessmentNo, payerName);

            // The metadata is one entry named revenue_items. Its value is JSON array text holding
            // the single revenue item, so it ends up as an escaped JSON string inside the outer
            // body.
            var paymentRevenueItemsMetadata = new List<PostPaymentMetadataDetails>(1) { paymentRequestModel };

            var paymentMetaDataRecord = new List<PostPaymentMetaData>(1) { new("revenue_items", JsonConvert.SerializeObject(paymentRevenueItemsMetadata)) };

            // Convert.ToString of the decimal keeps its scale and uses the current culture. So
            // 1500.50m gives "1500.50" here, beside 1500.5 in the metadata, and a culture with a
            // comma decimal would give "1500,50".
            var paymentRequest = new Domain.Entities.PaymentProviderSettings.Model.PaymentProviderRequests.ElvelixPayment.PostPayment(Convert.ToString(request.AmountPaid),
                 request.TransactionId, request.Email, _appSettings.NigeriaCurrency, payerName,
                 callBackUrl,paymentMetaDataRecord);

            var postPaymentRequestContent = new List<KeyValuePair<string, string>>()
            {
               new ("amount", paymentRequest.Amount),
               new ("transactionid", paymentRequest.TransactionId),
               new ("email", paymentRequest.Email),
               new ("PayerName", payerName),
               new ("currency", paymentRequest.Currency),
               new ("callbackurl", paymentRequest.CallBackUrl),
            };

            foreach (var item in paymentRequest.MetaData)
            {
                postPaymentRequestContent.Add(new KeyValuePair<string, string>(item.Name, item.Value));
            }

            // This serialized PostPayment object is the request body, and the same text is logged
            // below.
            var serializedPaymentRequest = JsonConvert.SerializeObject(paymentRequest);

            _logger.LogInformation("BaseUrl:{@BaseUrl}", _httpClient.BaseAddress);

            _logger.LogInformation("PaymentObject: {@PaymentObject}", serializedPaymentRequest);

            var paymentRequestContent = new StringContent(serializedPaymentRequest, Encoding.UTF8, "application/json");

            // Execute the POST request with retry policy
            var response = await Policy
   .Handle<WebException>(ex =>
   {
       _logger.LogDebug("PollyRetries: {@PollyRetries}", ex.GetType().Name + " : " + ex.Message);
       return true;
   })
   .WaitAndRetryAsync(5, retryAttempt => TimeSpan.FromSeconds(Math.Pow(2, retryAttempt)))
   .ExecuteAsync(async () =>
   {
       return await _httpClient.PostAsync(ServiceMethods.ElvelixInitializePaymentMethod, paymentRequestContent, cancellationToken);
   });


            if (response.IsSuccessStatusCode)
            {
                _logger.LogError("HTTP Response Error: {@Response}", response);

                // PostAsync buffers the reply body by default, so it can be read here as text for
                // the log and read again as JSON below.
                var responseContent = await response.Content.ReadAsStringAsync(cancellationToken);

                _logger.LogInformation("HTTP Response: StatusCode={StatusCode}, Content={Content}", response.StatusCode,
                    responseContent);

                var responseMessage = await response.Content.ReadFromJsonAsync<Application.UseCases.Payments.PostTransaction.InitializePaymentsResponseDetails>(cancellationToken);

                _logger.LogInformation("ElvelixPostTransactionResponse: {@ElvelixPostTransactionResponse}", responseMessage);

                // Check if response is null or doesn't contain a valid response code
                if (responseMessage == null || string.IsNullOrEmpty(responseMessage.ResponseMessage))
                {
                    _logger.LogError("API Response Error: {@Response}", response);
                    return Result.Failure<InitializePaymentsResponseDetails>(
                        new Error("PaymentGateWay.Failure",
                            responseMessage?.ResponseMessage ?? response.ReasonPhrase ?? "Unknown error occurred"));
                }

                _logger.LogInformation("ElvelixResponseCode: {ResponseCode}, Message: {ResponseMessage}", responseMessage.ResponseCode, responseMessage.ResponseMessage);

                // "00" and the pending codes "05", "06" and "09" succeed. "02" fails with the code
                // PaymentGateWay.Failed, which callers can tell apart from the
                // PaymentGateWay.Failure used for every other code and error.
                return responseMessage.ResponseCode switch
                {
                    "00" => Result.Success(responseMessage),
                    "02" => Result.Failure<InitializePaymentsResponseDetails>(
                        new Error("PaymentGateWay.Failed", responseMessage.ResponseMessage ?? "Payment failed")),
                    "05" or "06" or "09" => Result.Success(responseMessage), // Pending status indicates successful initialization
                    _ => Result.Failure<InitializePaymentsResponseDetails>(
                        new Error("PaymentGateWay.Failure",
                            responseMessage.ResponseMessage ?? response.ReasonPhrase ?? "Unknown error occurred"))
                };
            }

            // Any non-success status lands here without a retry and reports only the reason
            // phrase.
            _logger.LogError("HTTP Response Error: {@Response}", response);

            return Result.Failure<InitializePaymentsResponseDetails>(new Error("PaymentGateWay.Failure", response.ReasonPhrase ?? "Unknown error occurred"));
        }
        catch (HttpRequestException ex)
        {
            _logger.LogError(ex, "Http Request Exception occurred at {Method}", "ElvelixPaymentService.PostTransactionToPaymentProviderAsync");
            return Result.Failure<InitializePaymentsResponseDetails>(new Error("PaymentGateWay.Failure", ex.InnerException?.Message ?? ex.Message));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Exception occurred at {Method}", "ElvelixPaymentService.PostTransactionToPaymentProviderAsync");
            return Result.Failure<InitializePaymentsResponseDetails>(new Error("PaymentGateWay.Failure", ex.Message));
        }
    }

    /// <summary>
    /// Posts only the transaction id to the verify method and maps the reply with the same code
    /// table as initialization. Errors and cancellation come back as failures.
    /// </summary>
    public async Task<Result<ElvelixPaymentVerifyPaymentsResponseDetails>> VerifyPaymentTransactionsAsync(ElvelixPaymentVerifyPaymentRequest request, CancellationToken cancellationToken = default)
    {
        try
        {
            var credentials = " " + _appSettings.ElvelixPublicKey;
            _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", credentials.Trim());

            // The fresh request copies only TransactionId, so any other field set on the incoming
            // request is not sent.
            var verifyRequest = new ElvelixPaymentVerifyPaymentRequest()
            {
                TransactionId = request.TransactionId
            };

            var paymentRequestContent = new StringContent(JsonConvert.SerializeObject(verifyRequest), Encoding.UTF8, "application/json");

            // Serialized a second time for the log; the text matches the posted body.
            var verifyRequestObject = JsonConvert.SerializeObject(verifyRequest);

            _logger.LogInformation("VerifyPaymentRequestObject: {@VerifyPaymentRequestObject}",
                    verifyRequestObject);

            // Execute the POST request with retry policy
            var response = await Policy
                .Handle<WebException>(ex =>
                {
                    _logger.LogDebug("PollyRetries: {@PollyRetries}", ex.GetType().Name + " : " + ex.Message);
                    return true;
                })
                .WaitAndRetryAsync(5, retryAttempt => TimeSpan.FromSeconds(Math.Pow(2, retryAttempt)))
                .ExecuteAsync(async () =>
                {
                    return await _httpClient.PostAsync(ServiceMethods.ElvelixVerifyPaymentPaymentMethod, paymentRequestContent, cancellationToken);
                });

            if (response.IsSuccessStatusCode)
            {
                var responseDetails = await response.Content
                     .ReadFromJsonAsync<ElvelixPaymentVerifyPaymentsResponseDetails>(cancellationToken)
                     .ConfigureAwait(false);

                _logger.LogInformation("ElvelixVerifyResponse: {@ElvelixVerifyResponse}", responseDetails);

                // Check if responseMessage is null or doesn't contain a valid response code
                if (responseDetails == null || string.IsNullOrEmpty(responseDetails.ResponseMessage))
                {
                    _logger.LogError("API Response Error: {@Response}", response);
                    return Result.Failure<ElvelixPaymentVerifyPaymentsResponseDetails>(
                        new Error("PaymentGateWay.Failure",
                            responseDetails?.ResponseMessage ?? response.ReasonPhrase ?? "Unknown error occurred"));
                }

                _logger.LogInformation("ElvelixVerifyResponseCode: {ResponseCode}, Message: {ResponseMessage}",
                    responseDetails.ResponseCode, responseDetails.ResponseMessage);

                // Pending codes count as success here too, so a caller must read ResponseCode to
                // tell "00" from "05", "06" or "09".
                return responseDetails.ResponseCode switch
                {
                    "00" => Result.Success(responseDetails),
                    "02" => Result.Failure<ElvelixPaymentVerifyPaymentsResponseDetails>(
                        new Error("PaymentGateWay.Failed", responseDetails.ResponseMessage ?? "Payment failed")),
                    "05" or "06" or "09" => Result.Success(responseDetails), // Pending status indicates successful initialization or verification
                    _ => Result.Failure<ElvelixPaymentVerifyPaymentsResponseDetails>(
                        new Error("PaymentGateWay.Failure",
                            responseDetails.ResponseMessage ?? response.ReasonPhrase ?? "Unknown error occurred"))
                };
            }

            // A non-success HTTP status is not retried and reports only the reason phrase.
            _logger.LogError("HTTP Response Error: {@Response}", response);
            return Result.Failure<ElvelixPaymentVerifyPaymentsResponseDetails>(new Error("PaymentGateWay.Failure", response.ReasonPhrase ?? "Unknown error occurred"));
        }
        catch (HttpRequestException ex)
        {
            _logger.LogError(ex, "Http Request Exception occurred at {Method}", "ElvelixPaymentService.VerifyPaymentTransactionsAsync");
            return Result.Failure<ElvelixPaymentVerifyPaymentsResponseDetails>(new Error("PaymentGateWay.Failure",ex.InnerException?.Message ?? ex.Message));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Exception occurred at {Method}", "ElvelixPaymentService.VerifyPaymentTransactionsAsync");
            return Result.Failure<ElvelixPaymentVerifyPaymentsResponseDetails>(new Error("PaymentGateWay.Failure", ex.InnerException?.Message ?? ex.Message));
        }
    }
}
