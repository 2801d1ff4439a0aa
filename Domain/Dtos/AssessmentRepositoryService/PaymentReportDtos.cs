/*
 * Plain data shapes for assessment-payment exchanges: status and response wrappers, a merchant's
 * collection reports keyed by payment reference, and the required fields for posting a payment
 * against an assessment. They hold no behaviour beyond one derived success flag.
 */
using System.Collections.Generic;
#nullable disable
namespace Domain.Dtos.AssessmentRepositoryService;
public class MessageClass
{
    public int StatusId { get; set; }
    public string StatusMessage { get; set; }
    public string RecordResponseObject { get; set; }
    /// <summary>
    /// Success is derived, not stored: only StatusId 1 counts, so 0, 2 or any other value reads
    /// false.
    /// </summary>
    public bool IsSuccessful => StatusId == 1;  
}

public class ResponseData<T>
{
    public bool Succeeded { get; set; }
    public string Message { get; set; }
    public T RecordResponseObject { get; set; }
}

public class CollectionReport
{
    public string PaymentRefNumber { get; set; }
    public string StatusCode { get; set; }
    public string StatusMessage { get; set; }
}

public class Data
{
    public string MerchantCode { get; set; }
    public List<CollectionReport> CollectionReports { get; set; }
}

public class PaymentNotificationResponse
{
    public bool Succeeded { get; set; }
    public string Message { get; set; }
    public string StatusCode { get; set; }
    public string Errors { get; set; }
    public Data Data { get; set; }
}

public class PaymentOnAssessmentDto
{
    public required string TransactionReferenceNumber { get; set; }
    public required string AssessmentRefNo { get; set; }
    public required decimal? AmountPaid { get; set; }
    public required string PaymentRefNumber { get; set; }
    public required string PlatFormName { get; set; }
}

public class ProcessAssessmentTransaction
{
    public required string PlatFormName { get; set; }
    public required string AssessmentNo { get; set; }
    public required decimal? Amount { get; set; }
    public required string PaymentRefNumber { get; set; }
    /// <summary>
    /// Optional fields have defaults so callers need not set them: empty channel and narration,
    /// provider "ICMA", and IsUsed false rather than null.
    /// </summary>
    public string PaymentChannel { get; set; } = string.Empty;
    public string Narration { get; set; } = string.Empty;
    public string PaymentProvider { get; set; } = "ICMA";
    public bool? IsUsed { get; set; }=false;
}
