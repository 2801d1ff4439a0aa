/*
 * Contract for transaction log persistence and payment follow-up. It covers adding, updating and
 * fetching logs by reference or assessment number, and listing logs pending collection or
 * assessment-repository posting. It also covers generating references, validating provider
 * responses into a Result, DTO-driven updates, receipt templates and searches by email or
 * reference.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Domain.Entities.MerchantSettings;
using Domain.Primitives;

namespace Domain.Entities.PaymentTransactionsLog;

public interface ITransactionLogRepository
{
    Task AddAsync(TransactionLog transactionLog, CancellationToken cancellationToken = default);
    void Update(TransactionLog entity);
    Task<TransactionLog?> GetByIdAsync(string transRefNo, CancellationToken cancellationToken = default);
    Task<TransactionLog?> GetByAssessmentNumberAsync(string assessmentNumber, CancellationToken cancellationToken = default);
    Task<List<TransactionLog>> GetPendingTransactionLogToCollectionAsync(CancellationToken cancellationToken = default);
    Task<List<TransactionLog>> GetPendingTransactionLogToAssessRepoAsync(CancellationToken cancellationToken = default);
    Task<TransactionLog> GetTransactionLogByTransRefNoAsync(string transRefNo, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns an unnamed three-part tuple whose parts the signature does not name, so confirm
    /// their meaning and order in the implementation before relying on them.
    /// </summary>
    Task<(string, int, int)> GeUniqueTransactionRefNumberAsync(CancellationToken cancellationToken = default);

    Task<Result<ValidatePaymentResponse>> ValidatePaymentProviderResponse(string transactionRefNo, string? responseCode,
        string? responseMessage, string? jsonResponse, string? responseAmount, string? bankCode,
        string? responsePaymentRefNumber, string? providerCode = null, CancellationToken cancellationToken = default);
    
    Task<int> UpdatePaymentTransactionLogs(UpdateTransactionLogDto updateTransLogDto);
    Task<string> GetReceiptTemplate(VerifyTransactionResponse request,string recepitConfirmQrCode, Merchant merchant,
        bool templateRequire=false);
    
    /// <summary>
    /// The cancellation token comes before limit, so passing a limit by position needs a token
    /// first; limit defaults to 10.
    /// </summary>
    Task<List<TransactionLog>> GetTransactionsByEmailOrRefAsync(
        string email,
        string transactionReference,
        CancellationToken cancellationToken = default,
        int limit = 10);
}
