/*
 * Input for opening a payment log: a caller-chosen id and reference, the payer's identity and
 * location, revenue and agency codes, and the assessed and paid amounts. The TransactionLog
 * constructor copies most of these fields. It does not copy PaymentProviderId, and it uses
 * TransactionLogId only to build the key.
 */
namespace Domain.Entities.PaymentTransactionsLog;

/// <summary>
/// Input of TransactionLog.CreatePaymentTransactionLog, also handed to the payment gateway.
/// </summary>
public class CreateTransactionLogDto
{
    /// <summary>
    /// Wrapped unchanged into the new log's TransactionLogId, so the caller chooses the key.
    /// </summary>
    public Guid TransactionLogId { get; set; }
    public string TransactionReferenceNumber { get; set; } = string.Empty;
    public string? MerchantCode { get; set; }
    public string Surname { get; set; } = string.Empty;
    public string? OtherNames { get; set; }
    public string? Address { get; set; }
    public string Email { get; set; } = string.Empty;
    public string? PhoneNumber { get; set; }
    public string RevenueName { get; set; } = string.Empty;
    public string RevenueCode { get; set; } = string.Empty;
    public string? AgencyName { get; set; }
    public string? AgencyCode { get; set; }
    /// <summary>
    /// Both amounts are non-nullable here but nullable on TransactionLog, so a created log always
    /// has a value for each, 0 when unset.
    /// </summary>
    public decimal AssessedAmount { get; set; }
    public decimal AmountPaid { get; set; }
    public string PaymentGateWay { get; set; } = string.Empty;
    public bool AllowPartPayment { get; set; }
    public string? CountryName { get; set; }
    public string? StateName { get; set; }
    public string? City { get; set; }
    public string? Area { get; set; }
    public string? LGA { get; set; }
    public string? AssessmentNumber { get; set; }
    public string? PayerUtin { get; set; }
    public string? PaymentPeriod { get; set; }
    public string? PayerType { get; set; }
    public DateTime DateCreated { get; set; }
    public Guid PaymentProviderId { get; set; }
    public string? SignaturePath { get; set; }
}
