/*
 * Carries the amount paid, the reference number and the gateway name for a transaction-log lookup.
 */
namespace Domain.Entities.PaymentProviderTransactionLogs;
public class PaymentProviderTransactionLogRequest
{
    public decimal? AmountPaid { get; set; }
    public string? TransactionRefNumber { get; set; }
    public string? PaymentGatewayName { get; set; }
}
