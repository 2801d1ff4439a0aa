/*
 * Models one payment attempt and its outcome. The factory copies a create dto into a new entity
 * with a caller-chosen id. The update method then merges gateway and notice results into that same
 * instance, keeping earlier values wherever the update leaves a nullable field null. Every setter
 * is private, so state changes only through these members and the constructors, one of which is
 * left for row materialisation.
 */
using Domain.Entities.PaymentProviderTransactionLogs;
using Domain.Primitives;

namespace Domain.Entities.PaymentTransactionsLog;

/// <summary>
/// One payment a payer started, keyed by its transaction reference number. Logs come only from
/// CreatePaymentTransactionLog; the gateway's answer and the later notices change them.
/// </summary>
public sealed class TransactionLog : Entity<TransactionLogId>
{
    #region fields

    /// <summary>
    /// Fields that the dto does not carry, such as the status, receipt and payment reference
    /// fields, start null or false. The navigation collection is not assigned on this path, so it
    /// stays null on a newly created log.
    /// </summary>
    private TransactionLog(TransactionLogId id, CreateTransactionLogDto dto) : base(id)
    {
        TransactionReferenceNumber = dto.TransactionReferenceNumber;
        MerchantCode = dto.MerchantCode;
        Surname = dto.Surname;
        OtherNames = dto.OtherNames;
        Address = dto.Address;
        Email = dto.Email;
        PhoneNumber = dto.PhoneNumber;
        RevenueName = dto.RevenueName;
        RevenueCode = dto.RevenueCode;
        AgencyName = dto.AgencyName;
        AgencyCode = dto.AgencyCode;
        AssessedAmount = dto.AssessedAmount;
        AmountPaid = dto.AmountPaid;
        PaymentGateWay = dto.PaymentGateWay;
        AllowPartPayment = dto.AllowPartPayment;
        CountryName = dto.CountryName;
        StateName = dto.StateName;
        City = dto.City;
        Area = dto.Area;
        LGA = dto.LGA;
        AssessmentNumber = dto.AssessmentNumber;
        PayerUtin = dto.PayerUtin;
        PaymentPeriod = dto.PaymentPeriod;
        PayerType = dto.PayerType;
        DateCreated = dto.DateCreated;
        SignaturePath = dto.SignaturePath;
    }

    /// <summary>
    /// Used by Entity Framework Core and Dapper when they read rows.
    /// </summary>
    private TransactionLog()
    {
        // Materialised rows get an empty collection, not null, before any related rows are loaded.
        PaymentTransactionLogs = new List<PaymentTransactionLogs>();
    }

    #endregion

    #region properties

    public string TransactionReferenceNumber { get; private set; } = string.Empty;
    public string? PaymentReferenceNumber { get; private set; }
    public string? AssessmentNumber { get; private set; }
    public string? PayerUtin { get; private set; }
    public string? ReceiptNumber { get; private set; }
    public string Surname { get; private set; } = string.Empty;
    public string? OtherNames { get; private set; }
    public string? Address { get; private set; }
    public string Email { get; private set; } = string.Empty;
    public string? PhoneNumber { get; private set; }
    public string? AgencyName { get; private set; }
    public string? AgencyCode { get; private set; }
    public string RevenueName { get; private set; } = string.Empty;
    public string RevenueCode { get; private set; } = string.Empty;
    /// <summary>
    /// Nullable so that rows without amounts can load; the create path always sets both from the
    /// dto's non-nullable decimals.
    /// </summary>
    public decimal? AssessedAmount { get; private set; }
    public decimal? AmountPaid { get; private set; }
    public string? PaymentPeriod { get; private set; }
    public string PaymentGateWay { get; private set; } = string.Empty;
    public string? CountryName { get; private set; }
    public string? StateName { get; private set; }
    public string? City { get; private set; }
    public string? Area { get; private set; }
    public string? LGA { get; private set; }
    public bool AllowPartPayment { get; private set; }
    /// <summary>
    /// Null while the payment is pending, then true or false from the gateway's answer.
    /// </summary>
    public bool? TransactionSuccessful { get; private set; }
    public string? TransactionStatusMessage { get; private set; }
    public string? TransactionStatusCode { get; private set; }
    public string? PaymentGateWayJsonResponse { get; private set; }
    public DateTime DateCreated { get; private set; }
    public bool ReemsUploadStatus { get; private set; }
    public string? MerchantCode { get; private set; }
    public string? PayerType { get; private set; }
    public bool IsMailSent { get; private set; }
    public bool HasAssessRepoUpdated { get; private set; }
    public string? SignaturePath { get; private set; }

    //navigate properties
    public ICollection<PaymentTransactionLogs> PaymentTransactionLogs { get; set; }

    #endregion

    #region methods

    /// <summary>
    /// Wraps the dto's Guid as the id; no domain event is raised and nothing is saved here.
    /// </summary>
    public static TransactionLog CreatePaymentTransactionLog(CreateTransactionLogDto dto)
    {
        return new TransactionLog(new TransactionLogId(dto.TransactionLogId), dto);
    }

    /// <summary>
    /// Text and the nullable status take the dto's value where it has one; the two notice flags are
    /// always taken from the dto.
    /// </summary>
    public static TransactionLog UpdatePaymentTransactionLogs(TransactionLog transactionLog, UpdateTransactionLogDto dto)
    {
        // Each null-coalescing step keeps the stored value when the update omits a field, so an
        // update can set these fields but never clear them. For example, a stored ReceiptNumber
        // "R1" with a dto ReceiptNumber of null stays "R1", and a null TransactionSuccessful
        // leaves a pending log pending.
        transactionLog.PaymentGateWay = dto.PaymentGateWay ?? transactionLog.PaymentGateWay;
        transactionLog.PaymentReferenceNumber = dto.PaymentReferenceNumber ?? transactionLog.PaymentReferenceNumber;
        transactionLog.ReceiptNumber = dto.ReceiptNumber ?? transactionLog.ReceiptNumber;
        transactionLog.TransactionStatusCode = dto.TransactionStatusCode ?? transactionLog.TransactionStatusCode;
        transactionLog.TransactionStatusMessage = dto.TransactionStatusMessage ?? transactionLog.TransactionStatusMessage;
        transactionLog.PaymentGateWayJsonResponse = dto.PaymentGateWayJsonResponse ?? transactionLog.PaymentGateWayJsonResponse;
        transactionLog.TransactionSuccessful = dto.TransactionSuccessful ?? transactionLog.TransactionSuccessful;
        // These are plain bool copies, so a dto that carries only a gateway answer still writes
        // false to both flags; a caller must put the current flag values into the dto to keep
        // them.
        transactionLog.ReemsUploadStatus = dto.ReemsUploadStatus;
        transactionLog.HasAssessRepoUpdated = dto.HasAssessRepoUpdated;
        // Returns the same instance it changed; nothing reaches the database until the caller
        // saves the tracked entity.
        return transactionLog;
    }

    #endregion
}
