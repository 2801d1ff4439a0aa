/*
 * Holds the data shapes for verifying a payment: two request types, gateway verification responses
 * read with Newtonsoft.Json, a flattened per-transaction result, and a generic status wrapper.
 * VerifyPaymentResponse and ElvelixPaymentVerifyPaymentsResponseDetails have the same members, and
 * each nests a Data, which can nest VerifyPaymentHistories and its list of VerifyPaymentValue. The
 * JsonProperty attributes bind members to JSON keys that begin with "$", which plain member names
 * cannot match.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Application.UseCases.Payments.VerifyPaymentTransactions;

public class VerifyPaymentRequest
{
    public string? TransactionId { get; set; }

    public string? PaymentGateWay { get; set; }
}

public class ElvelixPaymentVerifyPaymentRequest
{
    public string? TransactionId { get; init; }
}

/// <summary>
/// Data is declared required, so every object initializer must set it. The string members start
/// empty rather than null.
/// </summary>
public sealed class VerifyPaymentResponse
{
    [JsonProperty("$id")]
    public string Id { get; set; } = string.Empty;
    public required Data Data { get; set; }
    public string ResponseCode { get; set; } = string.Empty;

    public string ResponseMessage { get; set; } = string.Empty;
}

/// <summary>
/// Every member is a string that defaults to empty, so amounts and codes are carried as unparsed
/// text.
/// </summary>
public sealed class VerifyPaymentTransactionResponse
{
    public string TransactionReferenceNumber { get; set; } = string.Empty;

    public string AmountPaid { get; set; } = string.Empty;

    public string PaymentReferenceNumber { get; set; } = string.Empty;

    public string ReceiptNo { get; set; } = string.Empty;

    public string PayerName { get; set; } = string.Empty;

    public string ResponseMessage { get; set; } = string.Empty;

    public string JsonResponse { get; set; } = string.Empty;

    public string ResponseCode { get; set; } = string.Empty;
}

/// <summary>
/// Has the same members as VerifyPaymentResponse but is not sealed.
/// </summary>
public class ElvelixPaymentVerifyPaymentsResponseDetails
{
    [JsonProperty("$id")]
    public string Id { get; set; } = string.Empty;
    public required Data Data { get; set; }
    public string ResponseCode { get; set; } = string.Empty;

    public string ResponseMessage { get; set; } = string.Empty;
}

public class Data
{
    [JsonProperty("$id")]
    public string? Id { get; set; }
    public string? Amount { get; set; }
    public string? PaymentType { get; set; }
    public string? Currency { get; set; }
    public string? Status { get; set; }
    /// <summary>
    /// Defaults to false when the JSON omits the key.
    /// </summary>
    public bool IsSuccessful { get; set; }
    public string? GatewayResponse { get; set; }
    public string? TransactionId { get; set; }
    public string? PaymentDate { get; set; }
    public string? PaymentReference { get; set; }
    public VerifyPaymentHistories? VerifyPaymentHistories { get; set; }
    /// <summary>
    /// Defaults to 0 when the JSON omits the key.
    /// </summary>
    public int MerchantId { get; set; }
}

public class VerifyPaymentValue
{
    [JsonProperty("$id")]
    public string? Id { get; set; }
    public string? Type { get; set; }
    public string? Message { get; set; }
}

public class VerifyPaymentHistories
{
    [JsonProperty("$id")]
    public string? Id { get; set; }
    /// <summary>
    /// Binds to the literal "$verifyPaymentValues" key, not "verifyPaymentValues".
    /// </summary>
    [JsonProperty("$verifyPaymentValues")]
    public List<VerifyPaymentValue>? VerifyPaymentValues { get; set; }
}

public class ResponseData<T>
{
    public int StatusId { get; set; }
    public string? StatusMessage { get; set; }
    public T? RecordResponseObject { get; set; }

    /// <summary>
    /// True only when StatusId is exactly 1. Although the type is nullable, it is never null: a
    /// StatusId of 0 gives false.
    /// </summary>
    public bool? IsSuccessful => StatusId == 1;
}
