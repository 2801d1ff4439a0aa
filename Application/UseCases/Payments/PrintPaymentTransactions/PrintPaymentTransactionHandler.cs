/*
 * Answers a print request for a payment transaction by finding its transaction log, first by
 * transaction reference number and then by assessment number, and branching on whether a gateway
 * answer is stored and on the log's success flag. A log already marked successful gets a response
 * built from its stored fields plus a PDF receipt. A log marked failed returns a failure that
 * still carries identifying details. A log with no gateway answer is first verified with the
 * payment provider, then validated through the repository; a collection notification is queued
 * with Hangfire and a receipt is produced. GenerateReceipt renders the HTML receipt with a QR
 * code, converts it to PDF and keeps it on disk per reference number, while GetAbsoluteUrl
 * supplies the base of the receipt link.
 */
using Application.Abstractions;
using Application.Abstractions.Email;
using Application.Abstractions.ExternalServiceCommunication;
using Application.Abstractions.PdfGenerator;
using AutoMapper;
using DinkToPdf;
using Domain.Entities.MerchantSettings;
using Domain.Entities.PaymentProviderSettings;
using Domain.Entities.PaymentTransactionsLog;
using Domain.Primitives;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Globalization;
using Application.Helpers;
using Microsoft.Extensions.Options;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using System.IO;
using Newtonsoft.Json;
using Hangfire;
using Application.UseCases.Payments.VerifyPaymentTransactions;

namespace Application.UseCases.Payments.PrintPaymentTransactions
{
    /// <summary>
    /// Dependencies arrive through the constructor and are held read-only for the lifetime of the
    /// handler instance.
    /// </summary>
    internal class PrintPaymentTransactionHandler : IHandlerWrapper<PrintPaymentTransactionQuery, VerifyTransactionResponse>
    {
        private readonly IConfiguration _configuration;
        private readonly ITransactionLogRepository _iTransactionLogRepository;
        private readonly IPaymentProviderRouteService _iPaymentProviderRouteService;
        private readonly IPaymentProviderRepository _iPaymentProviderRepository;
        /// <summary>
        /// Used together with _merchantRepository in GenerateReceipt to resolve the merchant whose
        /// template and settings shape the receipt.
        /// </summary>
        private readonly IMerchantTenantProvider _iMerchantTenantProvider;
        private readonly IMerchantRepository _merchantRepository;
        private readonly IPdfService _iPdfService;
        private readonly IEmailService _emailService;
        private readonly IBarcodeService _iBarcodeService;
        private readonly ILogger<PrintPaymentTransactionHandler> _logger;
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly IWebHostEnvironment _env;

        public PrintPaymentTransactionHandler(IConfiguration configuration, IHttpContextAccessor httpContextAccessor, IWebHostEnvironment env, ITransactionLogRepository iTransactionLogRepository, IPaymentProviderRouteService iPaymentProviderRouteService, IPaymentProviderRepository iPaymentProviderRepository, IMerchantTenantProvider iMerchantTenantProvider, IMerchantRepository merchantRepository, IPdfService iPdfService, IEmailService emailService, IBarcodeService iBarcodeService, ILogger<PrintPaymentTransactionHandler> logger)
        {
            _iTransactionLogRepository = iTransactionLogRepository;
            _iPaymentProviderRouteService = iPaymentProviderRouteService;
            _iPaymentProviderRepository = iPaymentProviderRepository;
            _iMerchantTenantProvider = iMerchantTenantProvider;
            _merchantRepository = merchantRepository;
            _iPdfService = iPdfService;
            _emailService = emailService;
            _iBarcodeService = iBarcodeService;
            _logger = logger;
            _httpContextAccessor = httpContextAccessor;
            _env = env;
            _configuration = configuration;
        }

        /// <summary>
        /// Every outcome is a Result; some failures also carry a partially filled response so the
        /// caller can still show identifying details.
        /// </summary>
        public async Task<Result<VerifyTransactionResponse>> Handle(PrintPaymentTransactionQuery request, CancellationToken cancellationToken)
        {
            var transactionId = request.TransactionId;
            // Used to title-case the provider's error name in the verification failure message,
            // e.g. "INVALID REFERENCE" is lowered and becomes "Invalid Reference".
            var info = new CultureInfo("en-US", false).TextInfo;
            var response = new VerifyTransactionResponse();

            try
            {
                // Fetch transaction log
                var transLog = await _iTransactionLogRepository.GetTransactionLogByTransRefNoAsync(transactionId, cancellationToken);
                if (transLog is null)
                {
                    // The caller may pass an assessment number instead of a reference; when that
                    // lookup succeeds, transactionId is replaced by the log's reference so later
                    // messages and the queued notification use the reference.
                    transLog = await _iTransactionLogRepository.GetByAssessmentNumberAsync(transactionId, cancellationToken);
                    if (transLog is not null)
                    {
                        transactionId = transLog.TransactionReferenceNumber;
                    }
                }

                if (transLog is null)
                {
                    return Result.Failure<VerifyTransactionResponse>(new Domain.Primitives.Error("PrintPaymentError.InvalidTransactionId", $"This transaction id {transactionId} does not exist"));
                }

                // Format amount and date
                var amountPaid = $"{Convert.ToDouble(transLog?.AmountPaid):n2}";
                // The amount above uses the n2 format, so 1500 becomes "1,500.00" under a culture
                // with those separators, and a null amount converts to 0 and prints "0.00"; the
                // date uses the current culture's day and month names.
                var transactionDateTime = string.Format("{0:dddd, d MMMM yyyy}", transLog?.DateCreated);
                var paymentReferenceNumber = string.Empty;

                // First branch: the gateway has answered and the log records success, so the
                // receipt is built from stored data without calling the provider again.
                if (transLog?.PaymentGateWayJsonResponse != null
                    && transLog?.TransactionSuccessful == true)
                {
                    // Only whether the provider exists is used here; a gateway name with no
                    // provider record stops the print.
                    bool providerNotFound = await _iPaymentProviderRepository.GetProviderByNameAsync(transLog.PaymentGateWay, cancellationToken) is null;

                    if (providerNotFound)
                    {
                        _logger.LogError("Request in PrintPaymentTransactionHandler: {@Request}", "Mismatched Payment provider " + transLog.PaymentGateWay + " detected. Kindly contact the admin.");
                        return Result.Failure<VerifyTransactionResponse>(new Domain.Primitives.Error("PaymentProvider.Mismatch", "Mismatched Payment provider " + transLog.PaymentGateWay + " detected. Kindly contact the admin."));
                    }

                    // Payment and transaction dates both come from the log's creation date.
                    response = new VerifyTransactionResponse()
                    {
                        TransactionReferenceNumber = transLog.TransactionReferenceNumber,
                        RevenueName = transLog.RevenueName,
                        AgencyName = transLog.AgencyName,
                        AmountPaid = amountPaid,
                        ReceiptNo = transLog.ReceiptNumber,
                        PaymentReferenceNumber = transLog.PaymentReferenceNumber,
                        PaymentDateTime = transactionDateTime,
                        TransactionDateTime = transactionDateTime,
                        PayerName = transLog.Surname + " " + transLog.OtherNames,
                        PaymentPeriod = transLog.PaymentPeriod,
                        StatusMessage = "Transaction Successful.",
                        Status = true,
                        Address = transLog.Address,
                        PayerID = transLog.PayerUtin,
                        PaymentCode = transLog.AssessmentNumber
                    };

                    // Without a payment reference no receipt is attempted, yet the result is still
                    // a success with Status true.
                    if (string.IsNullOrWhiteSpace(transLog.PaymentReferenceNumber))
                    {
                        response.StatusMessage = $"Transaction successful, Unable to send receipt. Reason: Payment Reference Details Validation Fail For {transLog.TransactionReferenceNumber}.";
                        return Result.Success(response);
                    }

                    // Generate receipt
                    var (generated, message, fileName, receiptFile) = await GenerateReceipt(response, transLog);
                    // The link is base URL + "/receipts/" + file name, and the generator's message
                    // is appended, e.g. "Transaction Successful. Receipt generated."
                    if (generated)
                    {
                        response.ReceiptUrl = $"{GetAbsoluteUrl()}/receipts/{fileName}";
                        response.StatusMessage += $" {message}.";
                        response.FileByteArray = receiptFile;
                        return Result.Success(response);
                    }

                    // A failed generation still returns success; ReceiptUrl stays unset and the
                    // bytes are empty or the unsaved PDF when only the disk write failed.
                    response.FileByteArray = receiptFile;
                    return Result.Success(response);
                }
                else if (transLog?.PaymentGateWayJsonResponse != null
                         && transLog?.TransactionSuccessful == false)
                {
                    // Second branch: the gateway answered with a failure, so only identifying
                    // details with Status false are returned inside a failure result.
                    response = new VerifyTransactionResponse()
                    {
                        TransactionReferenceNumber = transLog.TransactionReferenceNumber,
                        RevenueName = transLog.RevenueName,
                        AgencyName = transLog.AgencyName,
                        TransactionDateTime = string.Format("{0:dddd, d MMMM yyyy}", transLog?.DateCreated),
                        PayerName = transLog?.Surname + " " + transLog?.OtherNames,
                        StatusMessage = "Transaction UnSuccessful.",
                        Status = false
                    };

                    return Result.Failure<VerifyTransactionResponse>(response, new Domain.Primitives.Error("PrintPaymentError.Payment Unsuccessful", "unable to send mail due to invalid email address " + paymentReferenceNumber + " supplied."));
                }
                else if (transLog.PaymentGateWayJsonResponse is null
                    && transLog.TransactionSuccessful is null)
                {
                    // Third branch: no stored gateway answer and no success flag; the provider
                    // record is also needed for its BankCode during validation below.
                    var provider = await _iPaymentProviderRepository.GetProviderByNameAsync(transLog.PaymentGateWay, cancellationToken);

                    if (provider == null)
                    {
                        _logger.LogError("Request in PrintPaymentTransactionHandler: {@Request}", "Mismatched Payment provider " + transLog.PaymentGateWay + " detected. Kindly contact the admin.");

                        return Result.Failure<VerifyTransactionResponse>(
                            new Domain.Primitives.Error("PaymentProvider.Mismatch", "Mismatched Payment provider " + transLog.PaymentGateWay + " detected. Kindly contact the admin."));
                    }

                    var requestDto = new VerifyPaymentRequest();

                    // The request uses the log's reference rather than the caller's input, which
                    // may have been an assessment number.
                    requestDto.TransactionId = transLog.TransactionReferenceNumber;
                    requestDto.PaymentGateWay = transLog.PaymentGateWay;

                    // A log the gateway has not answered for yet is verified with the gateway first.
                    Result<VerifyPaymentTransactionResponse>? responseDto = await _iPaymentProviderRouteService.VerifyPaymentWithPaymentProviderAsync(requestDto, cancellationToken);

                    // IS TRANSACTION VERIFICATION SUCCESSFUL
                    if (responseDto is not null && !responseDto.IsSuccess)
                    {
                        // The response passed here is still the empty instance created at the
                        // start of Handle.
                        return Result.Failure<VerifyTransactionResponse>(response, new Domain.Primitives.Error("PrintPayment.Verification Unsuccessful", $"Unable to Print payment for this Transaction Id ({transLog?.TransactionReferenceNumber}). Reason: {info.ToTitleCase(responseDto.Error.Name.ToLower())}"));
                    }

                    // A null verification result, or a successful one without a value, skips this
                    // block and ends in the failure at the end of the branch.
                    if (responseDto?.Value is not null && responseDto.IsSuccess)
                    {

                        var transDetails = responseDto.Value;

                        // The provider's code, message, raw JSON, amount, payment reference and
                        // the provider's bank code go to the repository, whose result supplies
                        // IsSuccessful, ResponseMessage and ReceiptNo used below.
                        var validateRequest = await _iTransactionLogRepository.ValidatePaymentProviderResponse(transLog.TransactionReferenceNumber,
                            transDetails.ResponseCode,
                            transDetails.ResponseMessage,
                            transDetails.JsonResponse,
                            transDetails.AmountPaid,
                            provider.BankCode,
                            transDetails.PaymentReferenceNumber, null, cancellationToken);

                        // Only a payment the gateway's answer shows paid gets a receipt.
                        if (!validateRequest.IsSuccess || validateRequest.Value.IsSuccessful != true)
                        {
                            // The reason shown is the validation result's own response message.
                            return Result.Failure<VerifyTransactionResponse>(new Domain.Primitives.Error("PrintPayment.Verification Unsuccessful", $"Unable to process transaction successfully. Reason: {validateRequest.Value.ResponseMessage}"));
                        }

                        // Queued only after validation confirms payment, so the collection service
                        // is notified of confirmed payments only; the job runs in the background
                        // and does not delay the print.
                        BackgroundJob.Enqueue<INotifyPaymentCollectionService>(x => x.NotifiyCollectionServiceAsync(transactionId, transLog.PaymentGateWay, cancellationToken));

                        // ReceiptNo and PaymentReferenceNumber come from the validation and
                        // provider answer, because the log held no gateway answer when it was
                        // read.
                        response = new VerifyTransactionResponse()
                        {
                            TransactionReferenceNumber = transLog.TransactionReferenceNumber,
                            RevenueName = transLog.RevenueName,
                            AgencyName = transLog.AgencyName,
                            AmountPaid = amountPaid,
                            ReceiptNo = validateRequest.Value.ReceiptNo,
                            PaymentReferenceNumber = responseDto.Value.PaymentReferenceNumber,
                            PaymentDateTime = transactionDateTime

                        };

                        response.TransactionDateTime = string.Format("{0:dddd, d MMMM yyyy}", transLog?.DateCreated);

                        response.PayerName = transLog?.Surname + " " + transLog?.OtherNames;

                        response.PaymentPeriod = transLog.PaymentPeriod;

                        response.StatusMessage = "Transaction Successful.";

                        response.Status = true;

                        response.Address = transLog.Address;

                        response.PayerID = transLog.PayerUtin;

                        response.PaymentCode = transLog.AssessmentNumber;

                        // Receipt handling matches the first branch: success whether or not
                        // generation worked, with a link only when a file name came back.
                        var (generated, message, fileName, receiptFile) = await GenerateReceipt(response, transLog);

                        if (generated)
                        {
                            response.ReceiptUrl = $"{GetAbsoluteUrl()}/receipts/{fileName}";
                            response.StatusMessage += $" {message}.";

                            response.FileByteArray = receiptFile;

                            return Result.Success(response);
                        }

                        response.FileByteArray = receiptFile;

                        return Result.Success(response);
                    }

                    // Reached when verification returned null or succeeded without a value.
                    return Result.Failure<VerifyTransactionResponse>(response, new Domain.Primitives.Error("PrintPayment.Verification Unsuccessful", $"unable to Print payment details for this transaction id {transLog?.TransactionReferenceNumber} at this time. Kindly try again or contact admin"));
                }
            }
            catch (Exception ex)
            {
                // The exception is logged in full, while the caller only sees a generic message.
                _logger.LogError(ex, "Request in PrintPaymentTransactionHandler: {@Request}", $"Unable to process transaction successfully. {ex}");
                return Result.Failure<VerifyTransactionResponse>(new Domain.Primitives.Error("PrintPayment.Exception Error", "Unable to process transaction successfully."));
            }

            // Reached for flag combinations no branch covers: a stored gateway answer with a null
            // success flag, or no stored answer with the success flag set.
            _logger.LogCritical("Request in PrintPaymentTransactionHandler: {@Request}", $"Unable to complete transaction process. Kindly try again or contact admin. {transactionId}");
            return Result.Failure<VerifyTransactionResponse>(new Domain.Primitives.Error("PrintPayment.Verification Unsuccessful", $"Unable to complete transaction process. Kindly try again or contact admin. {transactionId}"));
        }

        /// <summary>
        /// Checks the top-level ServiceBaseUrl key, then AppSettings:ServiceBaseUrl; when both are
        /// missing the throw is caught in Handle and the print becomes the generic exception
        /// failure.
        /// </summary>
        private string GetAbsoluteUrl()
        {
            return _configuration["ServiceBaseUrl"] ?? _configuration["AppSettings:ServiceBaseUrl"] ?? throw new InvalidOperationException("ServiceBaseUrl is not configured");
        }

        /// <summary>
        /// Status true means a PDF is available, either read from an earlier file or freshly
        /// generated and saved; on false the message explains why.
        /// </summary>
        private async Task<(bool status, string message, string fileName, byte[] receiptFile)> GenerateReceipt(VerifyTransactionResponse verifyTransactionResponse, TransactionLog transLog)
        {
            // The file name derives from the trimmed, lowercased reference, so " ABC123 " becomes
            // "abc123.pdf" and a reference maps to the same file on every print.
            var transactionName = transLog?.TransactionReferenceNumber.Trim().ToLower() ?? "";

            // Without a resolved merchant there is no template to render, so generation stops
            // before any QR code or file work.
            var merchant = _iMerchantTenantProvider.GetMerchant(_merchantRepository);

            if (merchant == null)
            {
                return (false, "Transaction successful, Unable to generate receipt. Reason: Technical Issue. Contact Admin.", "", Array.Empty<byte>());
            }

            // The confirmation link carries the reference encoded by EncoderAndDecoderKey in
            // "Encode" mode, and the barcode service turns that link into the QR value placed in
            // the template.
            string confirmUrl = $"/api/v1/Payment/verifyPaymentTransaction?&T0dTUY4zM=" + @EncoderAndDecoderKey.EncoderAndDecoder(transLog.TransactionReferenceNumber.TrimEnd(), "Encode");
            string qrCodeUrl = await _iBarcodeService.GetBarcode(confirmUrl).ConfigureAwait(false);

            // The template is rendered from the response, QR code and merchant, with the
            // merchant's ReceiptTemplateRequired flag passed along; an empty or whitespace result
            // ends generation.
            var transactionReceipt = await _iTransactionLogRepository.GetReceiptTemplate(verifyTransactionResponse, qrCodeUrl, merchant, merchant.ReceiptTemplateRequired);

            if (string.IsNullOrWhiteSpace(transactionReceipt))
            {
                return (false, "Unable to generate receipt. Reason: Technical Issue. Contact Admin.", "", Array.Empty<byte>());
            }


            var fileName = transactionName + ".pdf";
            // The folder sits under the process's current directory, not under the web root.
            var outputDirectory = Path.Combine(Directory.GetCurrentDirectory(), "PdfReceiptGeneratedFiles");

            var outputFilePath = Path.Combine(outputDirectory, fileName);
            // An existing file is returned as is, so a reprint never regenerates it even if the
            // log's data has changed; the template above is still rendered first.
            if (File.Exists(outputFilePath))
            {
                var existingReceipt = await File.ReadAllBytesAsync(outputFilePath);
                return (true, "Receipt retrieved from existing file", fileName, existingReceipt);
            }


            // Orientation is passed as the enum name string, "Landscape".
            var pdfRequest = new PdfConverterRequest
            {
                HtmlContent = transactionReceipt,
                OutputDirectoryName = "PdfReceiptGeneratedFiles",
                OutputFileName = fileName,
                IsRawHtml = true,
                OutputPath = outputFilePath,
                Orientation = DinkToPdf.Orientation.Landscape.ToString()
            };


            // Created before conversion so the output path points into an existing folder.
            if (!Directory.Exists(outputDirectory))
            {
                Directory.CreateDirectory(outputDirectory);
            }


            var FileByteArray = await _iPdfService.ToPdf(pdfRequest);



            // Null or empty output counts as a failed conversion and nothing is written.
            if (FileByteArray == null || FileByteArray.Length == 0)
            {
                return (false, "Missing necessary information. Unable to generate receipt. Reason: Technical Issue. Contact Admin.", "", Array.Empty<byte>());
            }

            try
            {
                // The handler writes the bytes itself, which is what lets the cache check above
                // find the file on later prints.
                await File.WriteAllBytesAsync(outputFilePath, FileByteArray);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Request in PrintPaymentTransactionHandler: {@Request}", $"Unable to save receipt {outputFilePath}");
                // The bytes are still returned so the caller can deliver the receipt, but the
                // empty file name means no download link is built.
                return (false, "Receipt generated but failed to save file. Contact Admin.", "", FileByteArray);
            }


            return (true,
                    "Receipt generated",
                    fileName,
                    FileByteArray);
        }

    }
}
