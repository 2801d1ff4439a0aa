/*
 * Request and record shapes for collection-report payment notifications. CollectionReportInput is
 * the JSON body, holding a merchant code, a declared count and a list of CollectionReportsRequest
 * items. Each item describes a single payment, with DataAnnotations marking its mandatory fields.
 * PaymentNotificationRequest pairs one such item with its input, and CollectionReportDto is a
 * flatter record with required provider, channel, reference, date, amount, revenue, agency and
 * currency fields.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
#nullable disable
namespace Domain.Dtos.PaymentCollectionService;
public class CollectionReportDto
{
    /// <summary>
    /// The required modifier forces object initializers to set these, yet the nullable types still
    /// let PaymentDate and AmountPaid be set to null.
    /// </summary>
    public required string ColProviderCode { get; set; }
    public required string ChannelCode { get; set; }
    public required string PaymentRefNumber { get; set; }
    public required DateTime? PaymentDate { get; set; }
    public required decimal? AmountPaid { get; set; }
    public string PayerName { get; set; } = string.Empty;
    public string PayerAddress { get; set; } = string.Empty;
    public string DepositSlipNumber { get; set; } = string.Empty;
    public string TelephoneNumber { get; set; } = string.Empty;
    public string PaymentMethodCode { get; set; } = string.Empty;
    public string PaymentValueStatusCode { get; set; } = string.Empty;
    public string ValueStatus { get; set; } = string.Empty;
    public DateTime? ValueDate { get; set; }
    public string ReceiptNo { get; set; } = string.Empty;
    public DateTime? ReceiptDate { get; set; }
    public required string RevenueCode { get; set; }
    public required string AgencyCode { get; set; }
    public required string CurrencyCode { get; set; }
    public string  IcmaReceipt { get; set; } = string.Empty;
    public string BankCode { get; set; } = string.Empty;
    public string BranchCode { get; set; } = string.Empty;
    public string PostedBy { get; set; } = string.Empty;
    public string TransactionReference { get; set; } = string.Empty;
    public string AssessmentNo { get; set; } = string.Empty;
    public string PaymentPeriod { get; set; } = string.Empty;
    public string PayerUtin { get; set; } = string.Empty;
    public string PlatformCode { get; set; } = string.Empty;
}

public class CollectionReportsRequest
{
    [Required]
    public string ProviderCode { get; set; }
    [Required]
    public string ChannelCode { get; set; }
    [Required]
    public string PaymentRefNumber { get; set; }
    /// <summary>
    /// [Required] takes effect only where DataAnnotations validation runs, and on the value types
    /// PaymentDate and AmountPaid it cannot detect absence, since a missing value becomes the
    /// type's default.
    /// </summary>
    [Required]
    public DateTime PaymentDate { get; set; }
    [Required]
    public decimal AmountPaid { get; set; }
    /// <summary>
    /// Read-only alias for AmountPaid, so setting AmountPaid to 1500 makes Amount 1500 as well.
    /// </summary>
    public decimal Amount => AmountPaid;
    [Required]
    public string PayerName { get; set; }
    /// <summary>
    /// Unsupplied document fields default to "N/A" and currency to "NGN" instead of null.
    /// </summary>
    public string DepositSlipNumber { get; set; } = "N/A";
    public string ChequeNumber { get; set; } = "N/A";
    public string ChequeBankName { get; set; } = "N/A";
    public string CurrencyCode { get; set; } = "NGN";
    public string PayerId { get; set; }
    /// <summary>
    /// PayerUtin mirrors PayerId, so payer identification is set only through PayerId.
    /// </summary>
    public string PayerUtin => PayerId;
    public string PayerAddress { get; set; }
    public string TelephoneNumber { get; set; }
    [Required]
    public string PaymentMethodCode { get; set; }
    public string PaymentMethodName { get; set; }
    [Required]
    public string PaymentValueStatusCode { get; set; }
    [Required]
    public string ValueStatus { get; set; }
    public DateTime? ValueDate { get; set; }
    [Required]
    public string ReceiptNo { get; set; }
    public DateTime? ReceiptDate { get; set; }
    [Required]
    public string RevenueCode { get; set; }
    [Required]
    public string RevenueName { get; set; }
    [Required]
    public string AgencyCode { get; set; }
    [Required]
    public string AgencyName { get; set; }
    [Required]
    public string BankCode { get; set; }
    [Required]
    public string BankName { get; set; }
    public string BranchCode { get; set; }
    public string BranchName { get; set; }
    [Required]
    public string PostedBy { get; set; }
    public string TransactionReference { get; set; }
    public string AssessmentNo { get; set; }
    public string ReversalID { get; set; }
    public bool IsReversed { get; set; }
    public string PaymentPeriod { get; set; }
    public string ControlNumber { get; set; } = "N/A";
    public string PlatformCode { get; set; } = string.Empty;
    public string IcmaReceipt { get; set; } = string.Empty;
}

public class PaymentNotificationRequest
{
    public CollectionReportsRequest Request { get; set; }
    public CollectionReportInput Input { get; set; }
}

public class CollectionReportInput
{
    /// <summary>
    /// The list starts empty rather than null, though the required CollectionReports member makes
    /// object initializers supply one anyway.
    /// </summary>
    public CollectionReportInput()
    {
        CollectionReports = new List<CollectionReportsRequest>();
    }

    [JsonPropertyName("merchantCode")]
    public required string MerchantCode { get; set; }
    /// <summary>
    /// CollectionReportCount is stored independently of the list, and nothing here keeps it equal
    /// to CollectionReports.Count.
    /// </summary>
    [JsonPropertyName("collectionReportCount")]
    public required int CollectionReportCount { get; set; }
    [JsonPropertyName("collectionReports")]
    public required List<CollectionReportsRequest> CollectionReports { get; set; }

    /// <summary>
    /// JsonIgnore excludes these three from serialization in both directions, so their values come
    /// from code rather than the JSON body. ColProviderCategory otherwise stays "ExternalProvider".
    /// </summary>
    [JsonIgnore] 
    [JsonPropertyName("clientIpAddress")]
    public string? ClientIpAddress { get; set; }
    
    [JsonIgnore] 
    [JsonPropertyName("colProviderCode")]
    public string ColProviderCode { get; set; }
    [JsonIgnore] 
    [JsonPropertyName("colProviderCategory")]
    public string ColProviderCategory { get; set; } = "ExternalProvider";
}
