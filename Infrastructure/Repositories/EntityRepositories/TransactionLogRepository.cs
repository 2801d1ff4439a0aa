/*
 * Stores and reads payment transaction logs, using Entity Framework queries on the inherited
 * DbContext and Dapper SQL and stored procedure calls on the injected factory. A payment
 * provider's reply enters through ValidatePaymentProviderResponse, which loads the log by
 * transaction reference, compares amounts as digit strings, chooses a success, failure or mismatch
 * outcome and writes it with one UPDATE via UpdatePaymentTransactionLogs. Two pending queries then
 * select successful logs in stage order: first those with ReemsUploadStatus false, then those with
 * it true but HasAssessRepoUpdated still false. Receipt HTML is built separately by filling a
 * template file with request, merchant and downloaded image data. Every setting comes from the
 * AppSettings section, which the constructor reads once.
 */
using Application.Dapper;
using Application.Helpers;
using Dapper;
using Domain.Abstractions;
using Domain.Entities.MerchantSettings;
using Domain.Entities.PaymentTransactionsLog;
using Domain.Primitives;
using Infrastructure.Contexts;
using Infrastructure.ExternalServiceCommunication;
using Infrastructure.Helpers;
using Infrastructure.Repositories.GenericRepository;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using File = System.IO.File;
using Path = System.IO.Path;

#nullable disable

namespace Infrastructure.Repositories.EntityRepositories;

public class TransactionLogRepository : RepositoryAsync<TransactionLog, TransactionLogId>, ITransactionLogRepository
{
    private readonly IConfiguration _configuration;
    private readonly IDapperFactory _iDapperFactory;
    /// <summary>
    /// Bound once in the constructor; supplies MerchantCode, PaymentProviderCode,
    /// ReceiptPrefixValue and StateLogoUrl to the methods below.
    /// </summary>
    private readonly AppSettings _appSettings;
    private readonly string connectionString;
    private readonly IUnitOfWork _unitOfWork;

    /// <summary>
    /// A missing AppSettings section or "Database" connection string throws ArgumentNullException
    /// here, so a misconfigured host fails when the repository is resolved rather than on the first
    /// query.
    /// </summary>
    public TransactionLogRepository(ApplicationDbContext context, IConfiguration configuration,
        IDapperFactory iDapperFactory, IUnitOfWork unitOfWork)
           : base(context)
    {
        _configuration = configuration;
        _iDapperFactory = iDapperFactory;
        _appSettings = _configuration.GetSection("AppSettings").Get<AppSettings>()
            ?? throw new ArgumentNullException(nameof(configuration));
        connectionString = configuration.GetConnectionString("Database")
            ?? throw new ArgumentNullException(nameof(configuration));
        _unitOfWork = unitOfWork;
    }

    /// <summary>
    /// Looks the log up by transaction reference, not by key; SingleOrDefaultAsync returns null
    /// when nothing matches and throws if two rows share the reference.
    /// </summary>
    public async Task<TransactionLog?> GetByIdAsync(string transRefNo, CancellationToken cancellationToken = default)
    {
        return await DbContext.Set<TransactionLog>()
            .SingleOrDefaultAsync(c => c.TransactionReferenceNumber == transRefNo, cancellationToken);
    }

    /// <summary>
    /// Same single-match rule as GetByIdAsync, applied to the assessment number, so duplicate
    /// assessment numbers make this throw.
    /// </summary>
    public async Task<TransactionLog?> GetByAssessmentNumberAsync(string assessmentNumber, CancellationToken cancellationToken = default)
    {
        return await DbContext.Set<TransactionLog>()
            .SingleOrDefaultAsync(c => c.AssessmentNumber == assessmentNumber, cancellationToken);
    }

    /// <summary>
    /// First stage of post-payment processing: successful logs not yet uploaded (ReemsUploadStatus
    /// false) that carry a non-blank payment reference.
    /// </summary>
    public async Task<List<TransactionLog>> GetPendingTransactionLogToCollectionAsync(CancellationToken cancellationToken = default)
    {
        return await DbContext.Set<TransactionLog>().Where(c => c.ReemsUploadStatus == false
        && c.TransactionSuccessful == true
        && !string.IsNullOrWhiteSpace(c.PaymentReferenceNumber))
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Second stage: picks only logs already marked uploaded, so a log reaches this list only after
    /// the first stage has set ReemsUploadStatus, and it also needs both an assessment number and a
    /// payment reference.
    /// </summary>
    public async Task<List<TransactionLog>> GetPendingTransactionLogToAssessRepoAsync(CancellationToken cancellationToken = default)
    {
       return await DbContext.Set<TransactionLog>().Where(c => c.ReemsUploadStatus == true
        && c.TransactionSuccessful == true && c.HasAssessRepoUpdated == false
        && !string.IsNullOrWhiteSpace(c.AssessmentNumber)
        && !string.IsNullOrWhiteSpace(c.PaymentReferenceNumber))
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Calls the reference-generating stored procedure with the configured merchant code and the
    /// local clock's current year sent as a string, then reads the output and return parameters
    /// once the call completes.
    /// </summary>
    public async Task<(string, int, int)> GeUniqueTransactionRefNumberAsync(CancellationToken cancellationToken = default)
    {
        DynamicParameters parameters = new DynamicParameters();
        parameters.Add("@MerchantCode", _appSettings.MerchantCode, DbType.String);
        parameters.Add("@Year", DateTime.Now.Year.ToString(), DbType.String);
        parameters.Add("@ErrMsg", null, DbType.String, ParameterDirection.Output, 1000);
        parameters.Add("@ErrId", null, DbType.Int32, ParameterDirection.Output, null);
        parameters.Add("@return_value", dbType: DbType.Int32, direction: ParameterDirection.ReturnValue);

        await _iDapperFactory.ExecuteAsync(ApplicationConstants.GenerateUniqueTransRefNo,
                                           parameters,
                                           CommandType.StoredProcedure);
        // Output parameters hold values only after ExecuteAsync has finished; the tuple's first
        // item is taken from @ErrMsg.
        var result = parameters.Get<string>("@ErrMsg");
        var errorId = parameters.Get<int>("@ErrId");
        var returnValue = parameters.Get<int?>("@return_value") ?? 0;

        return (result, errorId, returnValue);
    }

    public async Task<TransactionLog?> GetTransactionLogByTransRefNoAsync(string transRefNo,
        CancellationToken cancellationToken = default)
    {
        using var connection = _iDapperFactory.CreateConnection();

        // Dapper maps the selected columns to TransactionLog properties by name; a column left out
        // of this list stays at its default on the returned object.
        const string query = "SELECT\r\n    \"TransactionReferenceNumber\", \"Surname\", \"OtherNames\", \"PaymentReferenceNumber\", \"ReceiptNumber\", \"AssessmentNumber\", \"AssessedAmount\", \"Address\", \"AmountPaid\", \"DateCreated\", \"Email\", \"PaymentGateWay\", \"PaymentGateWayJsonResponse\", \"TransactionSuccessful\", \"AgencyName\", \"AgencyCode\", \"RevenueName\", \"RevenueCode\", \"PaymentPeriod\", \"Address\", \"PhoneNumber\", \"CountryName\", \"StateName\", \"City\", \"Area\", \"LGA\", \"PayerUtin\", \"TransactionStatusMessage\", \"TransactionStatusCode\", \"ReemsUploadStatus\", \"HasAssessRepoUpdated\"\r\nFROM \"Payments\".\"TransactionLogs\"\r\nWHERE \"TransactionReferenceNumber\" = @TransactionRefNo";

        // Returns null when no row has the reference.
        return await connection.QueryFirstOrDefaultAsync<TransactionLog>(query, new { TransactionRefNo = transRefNo });
    }

    /// <summary>
    /// Decides a provider reply's outcome and records it: no log means nothing is written and the
    /// default response is returned; a log already paid is answered as it stands; a matching
    /// amount with code "00" means success with a new receipt; a matching amount with any other
    /// code means failure; a differing amount means a mismatch failure whatever the code.
    /// </summary>
    public async Task<Result<ValidatePaymentResponse>> ValidatePaymentProviderResponse(string transactionRefNo, string responseCode, string responseMessage, string jsonResponse, string? responseAmount, string? bankCode,string? responsePaymentRefNumber, string? providerCode = null, CancellationToken cancellationToken = default)
    {
        UpdateTransactionLogDto updateTransLogDto = new();
        ValidatePaymentResponse response = new();

        var transLog = await GetByIdAsync(transactionRefNo, cancellationToken);
        // Everything below needs an existing log; an unknown reference skips to the final return.
        if (transLog != null)
        {
            // A log already paid keeps its receipt, its success and its upload flags: a reply that
            // comes again writes nothing and is answered with what the log holds.
            if (transLog.TransactionSuccessful == true)
            {
                response.IsSuccessful = true;
                response.ReceiptNo = transLog.ReceiptNumber;
                response.ResponseMessage = transLog.TransactionStatusMessage;
                return response;
            }

            string amountPaid = Convert.ToString(transLog.AmountPaid);

            // Stripping the dot turns the stored amount into a digit string, e.g. "1500.00"
            // becomes "150000".
            string amountPaidDigits = string.Concat(amountPaid.Split('.'));

            // The reply amount loses its dots and then its commas, e.g. "1,500.00" becomes
            // "150000" and matches the example above; a blank reply becomes "0". Both sides must
            // therefore carry the same number of decimal digits to compare equal.
            var replyAmount = responseAmount;
            responseAmount = !string.IsNullOrWhiteSpace(responseAmount) ? string.Concat(responseAmount.Split('.')) : "0";
            responseAmount = !string.IsNullOrWhiteSpace(responseAmount) ? string.Concat(responseAmount.Split(',')) : "0";

            // Convert.ToInt64 throws a FormatException if either string still holds anything other
            // than digits and a sign.
            if (Convert.ToInt64(responseAmount) == Convert.ToInt64(amountPaidDigits))
            {
                string rand = AppWebExtension.GetDigitRandomNumbers();

                // Drops the last character of the configured provider code, e.g. "ABC1" gives
                // "ABC".
                var provCode = string.Concat(_appSettings.PaymentProviderCode.Reverse().Skip(1).Reverse());
                providerCode = string.IsNullOrWhiteSpace(providerCode) ? provCode : providerCode;

                // Receipt number is the configured prefix followed by the digits from
                // GetDigitRandomNumbers, e.g. prefix "RC" and digits "48213" give "RC48213".
                var receiptNumber = _appSettings.ReceiptPrefixValue + string.Join(string.Empty, rand);

                // Only code "00" sets a receipt number and payment reference and marks the
                // transaction successful.
                if (responseCode == "00")
                {
                    updateTransLogDto = new()
                    {
                        ReceiptNumber = receiptNumber,
                        PaymentReferenceNumber = responsePaymentRefNumber,
                        TransactionStatusMessage = responseMessage,
                        TransactionStatusCode = responseCode,
                        PaymentGateWayJsonResponse = jsonResponse,
                        TransactionReferenceNumber = transactionRefNo,
                        TransactionSuccessful = true

                    };

                    response.IsSuccessful = true;
                    response.ReceiptNo = receiptNumber;
                    response.ResponseMessage = responseMessage;

                }
                else
                {
                    // The failure DTO leaves ReceiptNumber and PaymentReferenceNumber unset, and
                    // the UPDATE writes them as they stand.
                    updateTransLogDto = new()
                    {
                        TransactionStatusMessage = responseMessage,
                        TransactionStatusCode = responseCode,
                        PaymentGateWayJsonResponse = jsonResponse,
                        TransactionReferenceNumber = transactionRefNo,
                        TransactionSuccessful = false
                    };
                    response.IsSuccessful = false;
                    response.ResponseMessage = responseMessage;
                }


            }
            // Checked separately after the matching-amount block, so a mismatch always ends with
            // this DTO and response.
            if (Convert.ToInt64(responseAmount) != Convert.ToInt64(amountPaidDigits))
            {
                // The message shows the reply amount as it came, not the digit string compared above.
                _ = double.TryParse(replyAmount, out var replyAmountShown);
                updateTransLogDto = new()
                {
                    TransactionStatusMessage = $"Amount {Convert.ToDouble(amountPaid):N2} Paid Mismatched From Payment Switch Payment {replyAmountShown:N2}, Please contact the administrator. - {responseMessage}",
                    TransactionStatusCode = responseCode,
                    TransactionReferenceNumber = transactionRefNo,
                    PaymentGateWayJsonResponse = jsonResponse,
                    TransactionSuccessful = false
                };

                response.IsSuccessful = false;
                response.ResponseMessage = $"Amount {Convert.ToDouble(amountPaid):N2} Paid Mismatched From Payment Switch Payment {replyAmountShown:N2}, Please contact the administrator. - {responseMessage}";
            }

            // Runs once for any found log not yet paid, so every reply, including a rejected one,
            // overwrites the row's status and raw JSON.
            await UpdatePaymentTransactionLogs(updateTransLogDto);

            return response;
        }

        return response;

    }

    /// <summary>
    /// Overwrites every listed column from the DTO, including ReemsUploadStatus and
    /// HasAssessRepoUpdated, so a property the caller left unset is written as it stands in the
    /// DTO. The result is the affected row count, which is 0 when the reference matches no row.
    /// </summary>
    public async Task<int> UpdatePaymentTransactionLogs(UpdateTransactionLogDto updateTransLogDto)
    {
        using var connection = _iDapperFactory.CreateConnection();

        const string sql = @"
                        UPDATE ""Payments"".""TransactionLogs""
                        SET
                            ""ReceiptNumber"" = @ReceiptNumber,
                            ""PaymentReferenceNumber"" = @PaymentReferenceNumber,
                            ""TransactionStatusMessage"" = @TransactionStatusMessage,
                            ""TransactionStatusCode"" = @TransactionStatusCode,
                            ""PaymentGateWayJsonResponse"" = @PaymentGateWayJsonResponse,
                            ""TransactionSuccessful"" = @TransactionSuccessful,
                            ""ReemsUploadStatus"" = @ReemsUploadStatus,
                            ""HasAssessRepoUpdated"" = @HasAssessRepoUpdated
                        WHERE ""TransactionReferenceNumber"" = @TransactionReferenceNumber
                        ";

        return await connection.ExecuteAsync(sql, new
        {
            updateTransLogDto.ReceiptNumber,
            updateTransLogDto.PaymentReferenceNumber,
            updateTransLogDto.TransactionStatusMessage,
            updateTransLogDto.TransactionStatusCode,
            updateTransLogDto.PaymentGateWayJsonResponse,
            updateTransLogDto.TransactionSuccessful,
            updateTransLogDto.TransactionReferenceNumber,
            updateTransLogDto.ReemsUploadStatus,
            updateTransLogDto.HasAssessRepoUpdated
        });
    }

    /// <summary>
    /// Returns up to the given number of logs matching the e-mail or the transaction reference,
    /// newest first by DateCreated.
    /// </summary>
    public async Task<List<TransactionLog>> GetTransactionsByEmailOrRefAsync(string email,
       string transactionReference,
       CancellationToken cancellationToken = default,
       int limit = 10)
    {
        using var connection = _iDapperFactory.CreateConnection();

        const string sql = @"SELECT
    ""TransactionReferenceNumber"", ""Surname"", ""OtherNames"", ""PaymentReferenceNumber"",
    ""ReceiptNumber"", ""AssessmentNumber"", ""AssessedAmount"", ""Address"", ""AmountPaid"",
    ""DateCreated"", ""Email"", ""PaymentGateWay"", ""TransactionSuccessful"", ""AgencyName"",
    ""AgencyCode"", ""RevenueName"", ""RevenueCode"", ""PaymentPeriod"", ""PhoneNumber"",
    ""CountryName"", ""StateName"", ""City"", ""Area"", ""LGA"", ""PayerUtin"", ""PayerType"",
    ""TransactionStatusMessage"", ""TransactionStatusCode""
FROM ""Payments"".""TransactionLogs""
WHERE (@Email IS NOT NULL AND ""Email"" = @Email)
   OR (@TransactionReference IS NOT NULL AND ""TransactionReferenceNumber"" = @TransactionReference)
ORDER BY ""DateCreated"" DESC
LIMIT @Limit";

        // Blank inputs become NULL, which switches off their clause in the WHERE; with both blank
        // no row matches and the list is empty.
        var results = await connection.QueryAsync<TransactionLog>(sql, new 
        {
            Email = string.IsNullOrWhiteSpace(email) ? null : email,
            TransactionReference = string.IsNullOrWhiteSpace(transactionReference) ? null : transactionReference,
            Limit = limit
        });

        return results?.AsList();
    }

    /// <summary>
    /// Reads a local image into a data URI, e.g. "logo.png" gives "data:image/png;base64,...". A
    /// missing file or any read error writes a console message and returns an empty string; an
    /// unlisted extension is labelled image/jpeg.
    /// </summary>
    private static string ConvertImageToDataUri(string imagePath)
    {
        try
        {
            if (!File.Exists(imagePath))
            {
                Console.WriteLine("Warning: Image not found at " + imagePath);
                return string.Empty;
            }

            byte[] imageBytes = File.ReadAllBytes(imagePath);
            string extension = Path.GetExtension(imagePath).ToLower();

            string mimeType = extension switch
            {
                ".jpg" or ".jpeg" => "image/jpeg",
                ".png" => "image/png",
                ".gif" => "image/gif",
                ".bmp" => "image/bmp",
                ".webp" => "image/webp",
                _ => "image/jpeg" // default fallback
            };

            string base64String = Convert.ToBase64String(imageBytes);
            return $"data:{mimeType};base64,{base64String}";
        }
        catch (Exception ex)
        {
            Console.WriteLine("Error converting image to data URI: " + ex.Message);
            return string.Empty;
        }
    }

    public static string ConvertToFileUri(string filePath)
    {
        return(File.Exists(filePath)) ? new Uri(filePath).AbsoluteUri : string.Empty;
    }

    private static async Task<string> ConvertImageUrlToBase64Async(string imageUrl, HttpClient httpClient)
    {
        if (string.IsNullOrWhiteSpace(imageUrl))
            return string.Empty;

        try
        {
            byte[] imageBytes = await httpClient.GetByteArrayAsync(imageUrl);

            // The extension is read from the URL's path, so a query string does not count; none gives png.
            string extension = System.IO.Path.GetExtension(new Uri(imageUrl).AbsolutePath).Replace(".", "").ToLower();
            extension = extension == "" ? "png" : extension;
            string base64 = Convert.ToBase64String(imageBytes);

            return $"data:image/{extension};base64,{base64}";
        }
        catch
        {
            return string.Empty;
        }
    }


    /// <summary>
    /// Builds receipt HTML from PaymentOnlineReceipt.html under the current working directory and
    /// throws FileNotFoundException if the file is absent. With templateRequire true the merchant
    /// background image is filled in, the state logo left blank and the header hidden; with false
    /// the logo is shown and the background and header are left empty and visible. Text values are
    /// HTML-encoded, while image data URIs are inserted as they are.
    /// </summary>
    public async Task<string>? GetReceiptTemplate(VerifyTransactionResponse request,
        string recepitConfirmQrCode,
        Merchant merchant,
        bool templateRequire = false)
    {

        // HTML Template path
        string templatePath = Path.Combine(Directory.GetCurrentDirectory(), "HtmlTemplates", "PaymentOnlineReceipt.html");

        if (!File.Exists(templatePath))
        {
            throw new FileNotFoundException("Receipt HTML template file not found.", templatePath);
        }

        // One client serves all four downloads and is disposed when the method returns.
        using var httpClient = new HttpClient();

        string receiptImagePath = GuardChecker.ObjectToString(merchant.ReceiptImagePath) ?? "";
        string signatureUri = GuardChecker.ObjectToString(merchant.AuthorizedSignature) ?? "";
        // The QR code, signature and background are all fetched as URLs, so each must be reachable
        // over HTTP to appear on the receipt.
        string qrCodeUri = GuardChecker.ObjectToString(recepitConfirmQrCode) ?? "";

        // Convert images to Base64 Data URIs
        string backgroundBase64 = await ConvertImageUrlToBase64Async(receiptImagePath, httpClient);
        string signatureBase64 = await ConvertImageUrlToBase64Async(signatureUri, httpClient);
        string qrBase64 = await ConvertImageUrlToBase64Async(qrCodeUri, httpClient);

        // The state logo comes from configuration rather than from the merchant.
        string stateLogoBase64 = await ConvertImageUrlToBase64Async(_appSettings.StateLogoUrl, httpClient);

        // Read HTML content from the template
        string content = File.ReadAllText(templatePath);

        // A value of its own, because the {{backgroundImagePath}} replacement further down runs
        // after the one in the branch below.
        string backgroundImagePath = templateRequire ? backgroundBase64 : "";
        string headerVisibility = templateRequire ? "visibility:hidden" : "visibility:visible";

        // These two placeholders are replaced before the general list, so the later
        // {{backgroundImagePath}} replacement finds nothing left to replace.
        if(templateRequire == false)
        {
            content = content.Replace("{{backgroundImagePath}}", "");
            content = content.Replace("{{stateLogo}}", stateLogoBase64);
        }
        else
        {
            content = content.Replace("{{backgroundImagePath}}", backgroundBase64);

            content = content.Replace("{{stateLogo}}", "");
        }

        // Stays empty unless AmountPaid parses as a decimal.
        string amountInWord = "";
        var amountInNaira = request.AmountPaid;
        decimal Value;

        // Try to convert the string to decimal Then Call ToWords
        if (decimal.TryParse(amountInNaira, out Value))
        {
            amountInWord = amountInNaira != null ? CurrencyToWordsConverter.ConvertToWords(Value, "Naira", "Kobo") : "";
        }

        // Replace placeholders in the HTML with actual data
        content = content.Replace("{{payerId}}", WebUtility.HtmlEncode(GuardChecker.ObjectToString(request.PayerID) ?? ""));
        content = content.Replace("{{paymentCode}}", WebUtility.HtmlEncode(GuardChecker.ObjectToString(request.PaymentCode) ?? ""));
        content = content.Replace("{{backgroundImagePath}}", GuardChecker.ObjectToString(backgroundImagePath) ?? "");
        content = content.Replace("{{headerVisibility}}", GuardChecker.ObjectToString(headerVisibility) ?? "");
        content = content.Replace("{{paymentRefNumber}}", WebUtility.HtmlEncode(GuardChecker.ObjectToString(request.PaymentReferenceNumber) ?? ""));
        content = content.Replace("{{receiptNo}}", WebUtility.HtmlEncode(GuardChecker.ObjectToString(request.ReceiptNo) ?? ""));
        content = content.Replace("{{date}}", WebUtility.HtmlEncode(request.PaymentDateTime ?? ""));
        content = content.Replace("{{payerName}}", WebUtility.HtmlEncode(GuardChecker.ObjectToString(request.PayerName) ?? ""));
        content = content.Replace("{{transactionRefNo}}", WebUtility.HtmlEncode(GuardChecker.ObjectToString(request.TransactionReferenceNumber) ?? ""));
        content = content.Replace("{{address}}", WebUtility.HtmlEncode(GuardChecker.ObjectToString(request.Address) ?? ""));
        content = content.Replace("{{revenueName}}", WebUtility.HtmlEncode(GuardChecker.ObjectToString(request.RevenueName) ?? ""));
        content = content.Replace("{{paymentPeriod}}", WebUtility.HtmlEncode(GuardChecker.ObjectToString(request.PaymentPeriod) ?? ""));
        content = content.Replace("{{amountPaid}}", WebUtility.HtmlEncode(request.AmountPaid ?? ""));
        content = content.Replace("{{amountInWord}}", WebUtility.HtmlEncode(amountInWord ?? ""));
        content = content.Replace("{{transStatusMsg}}", WebUtility.HtmlEncode(request.StatusMessage ?? ""));
        // Image placeholders get the data URI or an empty string, so a failed download leaves an
        // empty image source.
        content = content.Replace("{{authorizedSignature}}", signatureBase64 ?? "");
        content = content.Replace("{{stateName}}", WebUtility.HtmlEncode(merchant.Name ?? ""));
        content = content.Replace("{{qrImageCode}}", qrBase64 ?? "");
        content = content.Replace("{{stateNameUpperCase}}", WebUtility.HtmlEncode(merchant.FullName.ToUpperInvariant() ?? ""));
        content = content.Replace("{{statePhone}}", WebUtility.HtmlEncode(GuardChecker.ObjectToString(merchant.Phone) ?? ""));
        content = content.Replace("{{stateEmail}}", WebUtility.HtmlEncode(GuardChecker.ObjectToString(merchant.Email) ?? ""));
        content = content.Replace("{{urlToUse}}", WebUtility.HtmlEncode("www." + merchant.Url));

        return content;
    }



}
