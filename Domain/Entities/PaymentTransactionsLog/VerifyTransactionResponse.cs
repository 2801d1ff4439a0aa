/*
 * Holds the outcome of checking a transaction: whether it succeeded, the status code and message,
 * the receipt, the payer and the payment details. Most text fields start as empty strings, and the
 * file bytes start as an empty array.
 */
namespace Domain.Entities.PaymentTransactionsLog;

public class VerifyTransactionResponse
{
    public bool Status { get; set; }
    /// <summary>
    /// ReceiptUrl has no initializer, so it stays null unless a caller sets it;
    /// TransactionStatusCode and Email below behave the same way.
    /// </summary>
    public string ReceiptUrl { get; set; }
    public string TransactionReferenceNumber { get; set; } = string.Empty;
    public string RevenueName { get; set; } = string.Empty;
    public string PaymentPeriod { get; set; } = string.Empty;
    public string AgencyName { get; set; } = string.Empty;
    public string AmountPaid { get; set; } = string.Empty;
    public string ReceiptNo { get; set; } = string.Empty;
    public string PaymentReferenceNumber { get; set; } = string.Empty;
    public string PaymentDateTime { get; set; } = string.Empty;
    public string TransactionDateTime { get; set; } = string.Empty;
    public string PayerName { get; set; } = string.Empty;
    public string PayerID { get; set; } = string.Empty;
    public string PaymentCode { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public string TransactionStatusCode { get; set; }
    public string StatusMessage { get; set; } = string.Empty;
    public string Email { get; set; }    
    /// <summary>
    /// The collection expression gives an empty byte array, so readers can check Length without a
    /// null check.
    /// </summary>
    public byte[] FileByteArray { get; set; } = [];

}
