/*
 * Request shapes for printing a payment: both carry a transaction id, and one also names the
 * payment gateway.
 */
using MediatR;
namespace Application.UseCases.Payments.PrintPaymentTransactions

{
    public class PrintPaymentRequest
    {
        public string TransactionId {  get; init; }
        
        public string PaymentGateWay { get; init; }
        
    }

    public class ElvelixPaymentPrintPaymentRequest
    {
        public string TransactionId {  get; init; }
        
    }

}
