/*
 * Holds the result of printing a payment transaction, with amounts, references, payer and gateway
 * response details all kept as text.
 */
namespace Application.UseCases.Payments.PrintPaymentTransactions
{
    public sealed class PrintPaymentTransactionResponse
    {
        /// <summary>
        /// Every property starts as an empty string, so an unset field serializes as empty rather
        /// than null.
        /// </summary>
        public string TransactionReferenceNumber { get; set; } = string.Empty;
        public string AmountPaid { get; set; } = string.Empty;
        public string PaymentReferenceNumber { get; set; } = string.Empty;
        public string ReceiptNo { get; set; } = string.Empty;
        public string PayerName { get; set; } = string.Empty;
        public string ResponseMessage { get; set; } = string.Empty;
        public string JsonResponse { get; set; } = string.Empty;
        public string ResponseCode { get; set; } = string.Empty;
    }
}
