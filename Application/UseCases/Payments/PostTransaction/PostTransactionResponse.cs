/*
 * Holds the transaction result returned to callers, plus the classes that a provider's
 * payment-initialisation JSON reply deserialises into.
 */
using Newtonsoft.Json;

namespace Application.UseCases.Payments.PostTransaction;

public sealed class PostTransactionResponse
{
    /// <summary>
    /// These first three properties have private setters, so outside code cannot assign them.
    /// </summary>
    public string Message { get; private set; } = string.Empty;

    public string PayerUtin { get; private set; } = string.Empty;

    public string AssessmentRefNo { get; private set; } = string.Empty;
    public string TransactionRefNo { get; set; } = string.Empty;

    public string PostParamsToExpress { get; set; } = string.Empty;

    public string ResponseCode { get; set; } = string.Empty;

    public string ResponseMessage { get; set; } = string.Empty;
}


public class InitializePaymentsResponseDetails
{
    /// <summary>
    /// Newtonsoft maps the JSON "$id" key onto this property.
    /// </summary>
    [JsonProperty("$id")]
    public string Id { get; set; } = string.Empty;
    /// <summary>
    /// Marked required, so any code that builds this class must set Data.
    /// </summary>
    public required InitializePaymentsResponseData Data { get; set; }


    public string ResponseCode { get; set; } = string.Empty;


    public string ResponseMessage { get; set; } = string.Empty;
}

public class InitializePaymentsResponseData
{
    [JsonProperty("$id")]
    public string Id { get; set; } = string.Empty;
    public string PaymentUrl { get; set; } = string.Empty;
    public string AccessCode { get; set; } = string.Empty;
}
