/*
 * Newtonsoft.Json models for a transaction lookup result: a ResponseData envelope wraps a typed
 * record, and Data describes one payment and nests its verification history.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Application.UseCases.Payments.VerifyPaymentTransactions;

namespace Application.UseCases.Payments.PrintPaymentTransactions

{

  
    public class Data
    {
        /// <summary>
        /// Maps the JSON key "$id" onto Id.
        /// </summary>
        [JsonProperty("$id")]
        public string Id { get; set; }
        public string Amount { get; set; }
        public string PaymentType { get; set; }
        public string Currency { get; set; }
        public string Status { get; set; }
        public bool IsSuccessful { get; set; }
        public string GatewayResponse { get; set; }
        public string TransactionId { get; set; }
        public string PaymentDate { get; set; }
        public string PaymentReference { get; set; }
        public VerifyPaymentHistories VerifyPaymentHistories { get; set; }
        public int MerchantId { get; set; }
    }

    public class VerifyPaymentHistories
    {
        [JsonProperty("$id")]
        public string Id { get; set; }
        /// <summary>
        /// Reads the list from the JSON key "$verifyPaymentValues"; if that key is absent, the list
        /// stays null.
        /// </summary>
        [JsonProperty("$verifyPaymentValues")]
        public List<VerifyPaymentValue> VerifyPaymentValues { get; set; }
    }


    public class ResponseData<T>
    {
        public int StatusId { get; set; }
        public string StatusMessage { get; set; }
        public T RecordResponseObject { get; set; }
        /// <summary>
        /// Derived from StatusId, so it is never null: StatusId 1 gives true, and 0 or 2 give
        /// false.
        /// </summary>
        public bool? IsSuccessful => StatusId == 1;
    }

}
