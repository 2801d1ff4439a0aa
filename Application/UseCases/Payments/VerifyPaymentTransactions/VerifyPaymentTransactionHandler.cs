/*
 * Looks up a payment transaction by its reference and reports its outcome, and for a paid
 * transaction produces a PDF receipt that is returned or emailed. Handle takes the reference from
 * either a plain or an encoded field, loads the stored transaction log, and then takes one of
 * three paths. Logs already marked successful are answered from stored data, logs with status code
 * "02" are reported as unsuccessful, and every other log is re-checked with its payment gateway
 * and the answer is recorded through the repository, with a background notification queued when
 * the payment is confirmed. Paid outcomes that carry a payment reference go to SendReceipt, which
 * builds the receipt HTML with a QR code, renders it to a PDF file, and either returns the bytes
 * or emails the file. Failures come back as Result errors, and exceptions are logged and turned
 * into failures.
 */
using Application.Abstractions;
using Application.Abstractions.Email;
using Application.Abstractions.ExternalServiceCommunication;
using Application.Abstractions.PdfGenerator;
using Application.Exceptions;
using Application.Helpers;
using Dapper;
using DinkToPdf;
using Domain.Abstractions;
using Domain.Entities.MerchantSettings;
using Domain.Entities.PaymentProviderSettings;
using Domain.Entities.PaymentTransactionsLog;
using Domain.Primitives;
using Hangfire;
using MediatR;
using Microsoft.Extensions.Logging;
using System.Globalization;

namespace Application.UseCases.Payments.VerifyPaymentTransactions
{
    /// <summary>
    /// Query handler whose collaborators all arrive through the primary constructor. It reads and
    /// writes transaction logs, resolves providers and the current merchant, and drives PDF,
    /// barcode and email services.
    /// </summary>
    internal class VerifyPaymentTransactionHandler(
        ITransactionLogRepository _iTransactionLogRepository,
        IPaymentProviderRouteService _iPaymentProviderRouteService,
        IPaymentProviderRepository _iPaymentProviderRepository,
        IMerchantTenantProvider _iMerchantTenantProvider,
        IMerchantRepository _merchantRepository,
        IPdfService _iPdfService,
        IEmailService _emailService,
        IBarcodeService _iBarcodeService,
        ILogger<VerifyPaymentTransactionHandler> _logger,
        IUnitOfWork _unitOfWork) :
        IHandlerWrapper<VerifyPaymentTransactionQuery, VerifyTransactionResponse>
    {

        /// <summary>
        /// Returns Result.Success for every verified outcome, including an unsuccessful payment.
        /// Result.Failure is used only when the reference is unknown, the provider record is
        /// missing, the gateway or validation step fails, or an exception is thrown.
        /// </summary>
        public async Task<Result<VerifyTransactionResponse>> Handle(VerifyPaymentTransactionQuery request, CancellationToken cancellationToken)
        {
            //TextInfo builtin for title case
            TextInfo textInfo = new CultureInfo("en-US", false).TextInfo;
            // Starts empty so that the failure results at the gateway-error and final fallback
            // returns carry an empty response body when no other response has been built.
            VerifyTransactionResponse verifyTransactionResponse = new();
            // Declared outside the try so both catch blocks can put the reference in their log
            // lines and error messages.
            var transactionId = "";
            try
            {
                // The encoded field is decoded only when the plain field is blank. If both fields
                // are filled, or both are blank, transactionId stays empty and the lookup below
                // runs with an empty reference.
                if (string.IsNullOrWhiteSpace(request.TransactionId) && !string.IsNullOrWhiteSpace(request.EncodedRequest))
                {
                    transactionId = EncoderAndDecoderKey.EncoderAndDecoder(request.EncodedRequest, "Decode") ?? "";
                }

                if (!string.IsNullOrWhiteSpace(request.TransactionId) && string.IsNullOrWhiteSpace(request.EncodedRequest))
                {
                    transactionId = request.TransactionId;
                }


                // Every later step relies on this log; a missing row ends the request with an
                // InvalidTransactionId failure.
                var transLog = await _iTransactionLogRepository.GetTransactionLogByTransRefNoAsync(transactionId, cancellationToken);
                if (transLog == null)
                {
                    return Result.Failure<VerifyTransactionResponse>(new Error("VerifyPaymentError.InvalidTransactionId", $"This transaction id {transactionId} does not exist"));
                }
                #region Transaction Details
                // The n2 format uses the current culture, so under comma grouping 1234.5 becomes
                // "1,234.50".
                double transAmount = Convert.ToDouble(transLog?.AmountPaid);
                var formatedAmt = $"{transAmount:n2}";

                // Renders the weekday name, the day without a leading zero, the full month name
                // and a four-digit year. The same string is reused for both payment and
                // transaction date on the stored-success path.
                var formattedDate = $"{(string.Format("{0:dddd, d MMMM yyyy}", transLog?.DateCreated))}";
                #endregion

                #region sendReceipt to email address
                // A third-party address takes priority over the log's own email. emailsendTo is
                // true only when the chosen address passes IsValidEmail. A blank third-party field
                // falls back to the log email, but an invalid third-party address does not.
                bool emailsendTo = false;
                string toEmail = string.Empty;
                if (!string.IsNullOrWhiteSpace(request.ThirdPartyEmail))
                {
                    toEmail = request.ThirdPartyEmail;
                    emailsendTo = request.ThirdPartyEmail.IsValidEmail();
                }

                if (string.IsNullOrWhiteSpace(toEmail) && !string.IsNullOrWhiteSpace(transLog.Email))
                {
                    toEmail = transLog.Email;
                    emailsendTo = transLog.Email.IsValidEmail();
                }
                #endregion

                // A log already marked successful with a stored gateway response is answered from
                // the database without calling the gateway again.
                if (transLog?.PaymentGateWayJsonResponse != null && transLog.TransactionSuccessful == true)
                {
                    // The provider lookup only confirms that the gateway named in the log is still
                    // configured; its result is not otherwise used on this path.
                    var paymentProviderCode = await _iPaymentProviderRepository.GetProviderByNameAsync(transLog.PaymentGateWay, cancellationToken);
                    if (paymentProviderCode == null)
                    {
                        _logger.LogError($"Request in {nameof(VerifyPaymentTransactionHandler)}: {{@Request}}", $"Mismatched Payment provider {transLog.PaymentGateWay} detected. Kindly contact the admin.");
                        return Result.Failure<VerifyTransactionResponse>(
                            new Error("PaymentProvider.Mismatch", $"Mismatched Payment provider {transLog.PaymentGateWay} detected. Kindly contact the admin."));
                    }

                    verifyTransactionResponse = new()
                    {
                        TransactionReferenceNumber = transLog.TransactionReferenceNumber,
                        RevenueName = transLog.RevenueName,
                        AgencyName = transLog.AgencyName,
                        AmountPaid = formatedAmt
                    };
                    verifyTransactionResponse.ReceiptNo = transLog.ReceiptNumber ?? "";
                    verifyTransactionResponse.PaymentReferenceNumber = transLog.PaymentReferenceNumber ?? "";
                    verifyTransactionResponse.PaymentDateTime = formattedDate;
                    verifyTransactionResponse.TransactionDateTime = formattedDate;
                    verifyTransactionResponse.PayerName = $"{transLog.Surname} {transLog.OtherNames}";
                    verifyTransactionResponse.PaymentPeriod = transLog.PaymentPeriod;
                    verifyTransactionResponse.StatusMessage = "Transaction Successful.";
                    // The cast cannot fail here because the enclosing condition already required
                    // TransactionSuccessful to be true.
                    verifyTransactionResponse.Status = (bool)transLog.TransactionSuccessful;
                    verifyTransactionResponse.Address = transLog.Address;
                    verifyTransactionResponse.TransactionStatusCode = transLog.TransactionStatusCode;
                    verifyTransactionResponse.Email = transLog.Email;

                    // Without a payment reference no receipt is produced, but the payment still
                    // counts as successful and is returned as a success.
                    if (string.IsNullOrWhiteSpace(transLog.PaymentReferenceNumber))
                    {
                        verifyTransactionResponse.StatusMessage = $"Transaction successful, Unable to send receipt. Reason: Payment Reference Details Validation Fail For {transLog.TransactionReferenceNumber}.";
                        return Result.Success(verifyTransactionResponse);
                    }

                    // When emailsendTo is true, toEmail was set from a non-blank value. So either
                    // this branch or the next one always returns, and a stored success never
                    // reaches the gateway call below.
                    if (emailsendTo && !string.IsNullOrWhiteSpace(toEmail) && !string.IsNullOrWhiteSpace(transLog.PaymentReferenceNumber))
                    {
                        var (sendEmailSuccess, emailMessage, fileByteArray) = await SendReceipt(verifyTransactionResponse, transLog, toEmail, request.EncodedRequest);
                        // Whether or not sending worked, the PDF bytes are returned. On failure
                        // the message from SendReceipt is dropped and StatusMessage stays
                        // "Transaction Successful."; for early failures the bytes are an empty
                        // array.
                        if (sendEmailSuccess)
                        {
                            verifyTransactionResponse.StatusMessage += $" {emailMessage}.";
                            verifyTransactionResponse.FileByteArray = fileByteArray;
                            return Result.Success(verifyTransactionResponse);
                        }
                        verifyTransactionResponse.FileByteArray = fileByteArray;
                        return Result.Success(verifyTransactionResponse);
                    }
                    else if (!emailsendTo)
                    {
                        verifyTransactionResponse.StatusMessage = $"Transaction successful, Unable to send receipt. Reason: Invalid or no email address {toEmail} detected.";
                        return Result.Success(verifyTransactionResponse);
                    }
                }
                else if (transLog?.TransactionStatusCode == "02")
                {
                    VerifyTransactionResponse unsuccessfulResponse = new()
                    {
                        TransactionReferenceNumber = transLog.TransactionReferenceNumber,
                        RevenueName = transLog.RevenueName,
                        AgencyName = transLog.AgencyName,
                        AmountPaid = formatedAmt
                    };
                    unsuccessfulResponse.ReceiptNo = transLog.ReceiptNumber ?? "";
                    unsuccessfulResponse.PaymentReferenceNumber = transLog.PaymentReferenceNumber ?? "";
                    unsuccessfulResponse.PaymentDateTime = formattedDate;
                    unsuccessfulResponse.TransactionDateTime = $"{(string.Format("{0:dddd, d MMMM yyyy}", transLog?.DateCreated))}";
                    unsuccessfulResponse.PayerName = $"{transLog?.Surname} {transLog?.OtherNames}";
                    unsuccessfulResponse.PaymentPeriod = transLog.PaymentPeriod;
                    unsuccessfulResponse.StatusMessage = "Transaction UnSuccessful.";
                    unsuccessfulResponse.Status = false;
                    unsuccessfulResponse.TransactionStatusCode = transLog.TransactionStatusCode;
                    verifyTransactionResponse = unsuccessfulResponse;
                    return Result.Success(verifyTransactionResponse);
                }

                // Reached only for logs that are neither stored successes nor "02". A missing
                // provider is needed here for its BankCode, which is passed into validation.
                var paymentProvider = await _iPaymentProviderRepository.GetProviderByNameAsync(transLog.PaymentGateWay, cancellationToken);
                if (paymentProvider == null)
                {
                    _logger.LogError($"Request in {nameof(VerifyPaymentTransactionHandler)}: {{@Request}}", $"Mismatched Payment provider {transLog.PaymentGateWay} detected. Kindly contact the admin.");
                    return Result.Failure<VerifyTransactionResponse>(
                        new Error("PaymentProvider.Mismatch", $"Mismatched Payment provider {transLog.PaymentGateWay} detected. Kindly contact the admin."));
                }

                // The gateway is asked about the log's own reference number rather than the raw
                // request input.
                var paymentVerificationRequest = new VerifyPaymentRequest
                {
                    TransactionId = transLog.TransactionReferenceNumber,
                    PaymentGateWay = transLog.PaymentGateWay
                };
                var result = await _iPaymentProviderRouteService.VerifyPaymentWithPaymentProviderAsync(paymentVerificationRequest, cancellationToken);
                // Lowercasing and then title-casing the error name turns "INVALID REFERENCE" into
                // "Invalid Reference". A null result gives a null comparison, skips this branch
                // and falls through to the final failure.
                if (result?.IsSuccess == false)
                {
                    return Result.Failure<VerifyTransactionResponse>(verifyTransactionResponse,
                        new Error("VerifyPayment.Verification Unsuccessful",
                              $"Unable to verify payment for this Transaction Id ({transLog?.TransactionReferenceNumber}). Reason: {textInfo.ToTitleCase(result.Error.Name.ToLower())}"));
                }

                if (result?.Value != null && result.IsSuccess)
                {
                    VerifyPaymentTransactionResponse paymentVerificationResponse = result.Value;
                    // Records the gateway's code, message, raw JSON, amount and payment reference
                    // against the log. The returned value supplies the success flag, message and
                    // receipt number used below.
                    var validateResult = await _iTransactionLogRepository.ValidatePaymentProviderResponse(transLog.TransactionReferenceNumber,
                        paymentVerificationResponse.ResponseCode,
                        paymentVerificationResponse.ResponseMessage,
                        paymentVerificationResponse.JsonResponse,
                        paymentVerificationResponse.AmountPaid, paymentProvider.BankCode, paymentVerificationResponse.PaymentReferenceNumber, cancellationToken: cancellationToken);
                    if (!validateResult.IsSuccess)
                    {
                        return Result.Failure<VerifyTransactionResponse>(new Error("VerifyPayment.Verification Unsuccessful",
                            $"Unable to process transaction successfully. Reason: {validateResult.Value.ResponseMessage}"));
                    }

                    #region Send Notification
                    //notify revenue collection server of the successfull transaction
                    if (validateResult.Value.IsSuccessful == true)
                        BackgroundJob.Enqueue<INotifyPaymentCollectionService>(x => x.NotifiyCollectionServiceAsync(transactionId, transLog.PaymentGateWay, cancellationToken));
                    #endregion

                    // Rebuilt from the log plus the validation and gateway results. The receipt
                    // number comes from validation, and the payment reference and status code come
                    // from the gateway answer.
                    verifyTransactionResponse = new()
                    {
                        TransactionReferenceNumber = transLog.TransactionReferenceNumber,
                        RevenueName = transLog.RevenueName,
                        AgencyName = transLog.AgencyName,
                        AmountPaid = formatedAmt,
                        ReceiptNo = validateResult.Value.ReceiptNo,
                        PaymentReferenceNumber = result.Value.PaymentReferenceNumber,
                        PaymentDateTime = formattedDate
                    };

                    verifyTransactionResponse.TransactionDateTime = $"{(string.Format("{0:dddd, d MMMM yyyy}", transLog?.DateCreated))}";
                    verifyTransactionResponse.PayerName = $"{transLog?.Surname} {transLog?.OtherNames}";
                    verifyTransactionResponse.PaymentPeriod = transLog.PaymentPeriod;
                    // A payment that is not confirmed shows the validation's own message in place
                    // of the success text.
                    verifyTransactionResponse.StatusMessage = validateResult.Value.IsSuccessful == true ? "Transaction Successful." : validateResult.Value.ResponseMessage;
                    verifyTransactionResponse.Status = validateResult.Value.IsSuccessful == true;
                    verifyTransactionResponse.TransactionStatusCode = result.Value.ResponseCode;

                    // A payment the gateway's answer does not show paid gets no receipt and keeps that answer's message.
                    if (!verifyTransactionResponse.Status)
                    {
                        return Result.Success(verifyTransactionResponse);
                    }

                    // These three branches cover every combination of emailsendTo and the
                    // gateway's payment reference, so a confirmed payment always returns inside
                    // them.
                    if (emailsendTo && !string.IsNullOrWhiteSpace(result.Value.PaymentReferenceNumber))
                    {
                        var (sendEmailSuccess, emailMessage, fileByteArray) = await SendReceipt(verifyTransactionResponse, transLog, toEmail, request.EncodedRequest);
                        if (sendEmailSuccess)
                        {
                            verifyTransactionResponse.StatusMessage += $" {emailMessage}.";
                            verifyTransactionResponse.FileByteArray = fileByteArray;
                            return Result.Success(verifyTransactionResponse);
                        }
                        verifyTransactionResponse.FileByteArray = fileByteArray;
                        return Result.Success(verifyTransactionResponse);
                    }
                    else if (emailsendTo && string.IsNullOrWhiteSpace(result.Value.PaymentReferenceNumber))
                    {
                        return Result.Success(verifyTransactionResponse);
                    }
                    else if (!emailsendTo)
                    {
                        verifyTransactionResponse.StatusMessage = $"Transaction successful, Unable to send receipt. Reason: Invalid or no email address {toEmail} detected.";
                        return Result.Success(verifyTransactionResponse);
                    }

                }
                // Reached when the gateway call returns no value, for example a null result. The
                // response is whatever was built before this point, which here is still the empty
                // one from the start.
                return Result.Failure<VerifyTransactionResponse>(verifyTransactionResponse,
                               new Error("VerifyPayment.Verification Unsuccessful",
                                     $"unable to verify payment details for this transaction id {transLog?.TransactionReferenceNumber} at this time. Kindly try again or contact admin"));


            }
            catch (ConcurrencyException cx)
            {
                _logger.LogCritical($"Request in {nameof(VerifyPaymentTransactionHandler)}: {{@Request}}", $"Unable to process transaction successfully. {cx}");
                return Result.Failure<VerifyTransactionResponse>(new Error("VerifyPayment.Exception Error", $"Unable to process transaction successfully. {cx}"));
            }
            catch (Exception ex)
            {
                // Any other exception is reduced to a generic message with the reference; the
                // exception itself is not written to the log.
                _logger.LogCritical($"Request in {nameof(VerifyPaymentTransactionHandler)}: {{@Request}}", $"Unable to complete transaction process. Kindly try again or contact admin. {transactionId}");

                return Result.Failure<VerifyTransactionResponse>(new Error("VerifyPayment.Verification Unsuccessful",
                    $"Unable to complete transaction process. Kindly try again or contact admin. {transactionId}"));

            }
        }

        /// <summary>
        /// Returns a success flag, a message and the PDF bytes. Handle appends the message only
        /// when the flag is true. The PDF bytes are empty for failures before rendering, and are
        /// filled once the PDF exists, even when the email fails.
        /// </summary>
        async Task<(bool, string, byte[])> SendReceipt(VerifyTransactionResponse verifyTransactionResponse, TransactionLog? transLog, string receiverEmail, string encodedRequest)
        {
            #region fileName for saving to directory - PdfGeneratedDirectory
            // Builds the file name from the trimmed, lowercased transaction reference followed by
            // the receiver address after RemoveSpecialCharacters, so each reference and address
            // pair gets its own file.
            var transactionName = (transLog?.TransactionReferenceNumber.Trim().ToLower() + (receiverEmail.Trim().RemoveSpecialCharacters()).ToLower());
            // Without a current merchant there is no template data, so no receipt can be rendered.
            var merchant = _iMerchantTenantProvider.GetMerchant(_merchantRepository);
            if (merchant == null)
            {
                return (false, $"Transaction successful, Unable to send receipt to {receiverEmail}. Reason: Technical Issue. Contact Admin.", []);
            }

            // The QR code points back to the verify endpoint, carrying the reference encoded by
            // the same helper that Handle uses to decode.
            var qrcodeURLPath = $"/api/v1/Payment/verifyPaymentTransaction?" +
                $"&T0dTUY4zM={EncoderAndDecoderKey.EncoderAndDecoder(transLog.TransactionReferenceNumber.TrimEnd(),"Encode")}";
            var qrCodeUrl = await _iBarcodeService.GetBarcode(qrcodeURLPath).ConfigureAwait(false);
            #endregion
            #region html reeceipt Template
            // The merchant's ReceiptTemplateRequired setting is passed along with the response and
            // QR code to choose the template. A blank result stops the receipt below.
            string htmlContent = await _iTransactionLogRepository.GetReceiptTemplate(verifyTransactionResponse, qrCodeUrl, merchant, merchant.ReceiptTemplateRequired);

            var htmlContentRequest = new PdfConverterRequest()
            {
                HtmlContent = htmlContent
            };

            if (string.IsNullOrWhiteSpace(htmlContentRequest.HtmlContent))
            {
                return (false, $"Unable to send receipt to {receiverEmail}. Reason: Technical Issue. Contact Admin.", []);
            }
            #endregion
            // The output path is worked out from the same lowercased file name that is set as
            // OutputFileName below.
            var outputPath = (transactionName.Trim().ToLower() + ".pdf").CreateCustomDirectory(null);
            #region paramters to send to pdf conversion
            htmlContentRequest.OutputDirectoryName = $"PdfReceiptGeneratedFiles";
            htmlContentRequest.OutputFileName = transactionName + ".pdf";
            htmlContentRequest.IsRawHtml = true;
            htmlContentRequest.OutputPath = outputPath;
            htmlContentRequest.Orientation = Orientation.Landscape.ToString();
            #endregion
            // The PDF is rendered in landscape from raw HTML. Null or empty bytes end the send
            // with a failure and an empty array.
            var fileByteArray = await _iPdfService.ToPdf(htmlContentRequest);
            if (fileByteArray == null || fileByteArray.Length == 0) //validate byteArray success 
            {
                return (false, $"Missing neccessary information. Unable to send receipt. Reason: Technical Issue. Contact Admin.", []);
            }

            // to avoid sending to email if user is printing out pdf doc..
            if (encodedRequest != "" && !string.IsNullOrWhiteSpace(encodedRequest))
            {
                return (true, "Receipt is confirm", fileByteArray);
            }

            #region Send Receipt to email address
            var names = verifyTransactionResponse.PayerName;

            // Email attaches the file from disk rather than the in-memory bytes. The file is
            // looked up under the output directory in the process's current directory and must
            // exist there.
            var directoryPath = Path.Combine(Directory.GetCurrentDirectory(), htmlContentRequest.OutputDirectoryName);
            var fileExist = directoryPath.DoesFileExist(htmlContentRequest.OutputFileName);
            if (!fileExist)
            {
                return (false, $"Unable to send receipt {receiverEmail}. Reason: Technical Issue. Contact Admin.", []);
            }
            var subject = "Online Payment Receipt";
            string attachmentFullPath = Path.Combine(directoryPath, htmlContentRequest.OutputFileName);

            #region HTML MAIL TEMPLATE
            var templateParams = new DynamicParameters();
            templateParams.Add("@Name", names);
            templateParams.Add("@StateLogo", merchant.AuthorizedSignature);
            templateParams.Add("@DocumentTitle", subject);
            templateParams.Add("@CompanyCredit", "A Product of REEMS Powered by Northwind Solutions.");
            // Reads the mail body template from the HtmlTemplates folder under the current
            // directory. Each placeholder is replaced with an HTML-encoded value so names or
            // merchant data cannot inject markup.
            var htmlText = File.ReadAllText(Path.Combine(Directory.GetCurrentDirectory(), "HtmlTemplates", "PayResponseBodyMail.html"));
            htmlText = htmlText.Replace("##PayerName##", System.Net.WebUtility.HtmlEncode(names));
            // Uses the raw log date in long-date form for the current culture, not the formatted
            // string used in the response.
            htmlText = htmlText.Replace("##DateCreated##", System.Net.WebUtility.HtmlEncode(transLog.DateCreated.ToLongDateString()));
            htmlText = htmlText.Replace("##TransactionStateName##", System.Net.WebUtility.HtmlEncode(merchant.FullName));
            htmlText = htmlText.Replace("##ContactEmail##", System.Net.WebUtility.HtmlEncode(merchant.Email));
            #endregion 
            var attachments = new List<string>(1)
            {
                attachmentFullPath
            };
           
            // A single message is sent to the receiver with the PDF attached by path.
            bool isEmailSent = await _emailService.SendEmailsAsync(receiverEmail, subject, htmlText, attachments);

            if (isEmailSent)
            {
                #region delete file attached before returning control to client
                // The PDF file is removed only after a successful send. When sending fails, the
                // file stays on disk and the bytes are still returned.
                if (File.Exists(attachmentFullPath))
                {
                    File.Delete(attachmentFullPath);
                } 
                #endregion
                return (true, $"Receipt sent to your email address {receiverEmail}", fileByteArray);
            }
            else
            {
                return (false, $"Unable to send receipt. Reason to {receiverEmail}: Technical Issue. Contact Admin.", fileByteArray);
            }
            #endregion 
        }


        /// <summary>
        /// Maps a gateway response code to a success flag: "00" is true, "02" is false, and every
        /// other code, including null, gives null.
        /// </summary>
        private static bool? ResolveTransactionSuccessful(string? responseCode) => responseCode switch
        {
            "00" => true,
            "02" => false,
            "05" => null,
            "06" => null,
            "09" => null,
            _ => null,
        };
    }
}
