/*
 * Holds a payment check's outcome, receipt number and message.
 */
namespace Domain.Entities.PaymentTransactionsLog
{
    public class ValidatePaymentResponse
    {
        /// <summary>
        /// Defaults to null, unlike the two strings below.
        /// </summary>
        public bool? IsSuccessful { get; set; }
        public string ReceiptNo { get; set; } = string.Empty;
        public string ResponseMessage { get; set; } = string.Empty;
    }
}
