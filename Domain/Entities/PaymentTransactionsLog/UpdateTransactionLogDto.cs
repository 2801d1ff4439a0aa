namespace Domain.Entities.PaymentTransactionsLog;

/// <summary>
/// What a gateway answer, a webhook or a notice writes back to a log, found by its reference.
/// </summary>
public class UpdateTransactionLogDto
{
    public string TransactionReferenceNumber { get; set; } = string.Empty;
    public string? PaymentGateWay { get; set; }
    public string? PaymentReferenceNumber { get; set; }
    public string? ReceiptNumber { get; set; }
    public string? TransactionStatusCode { get; set; }
    public string? TransactionStatusMessage { get; set; }
    public string? PaymentGateWayJsonResponse { get; set; }
    public bool? TransactionSuccessful { get; set; }
    public bool ReemsUploadStatus { get; set; }
    public bool HasAssessRepoUpdated { get; set; }
}
