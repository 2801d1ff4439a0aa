/*
 * Outbound payment body whose metadata list carries name/value pairs; Amount is sent as text, not
 * as a number.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace Domain.Entities.PaymentProviderSettings.Model.PaymentProviderRequests.ElvelixPayment;

/// <summary>
/// MetaData is written as "MetaData" by Newtonsoft and as "metaData" by System.Text.Json.
/// </summary>
public sealed record PostPayment(
    string Amount,
    string TransactionId,
    string Email,
    string Currency,
    string PayerName,
    string CallBackUrl,
    [property: JsonProperty(PropertyName = "MetaData")]
    [property: JsonPropertyName("metaData")]
    List<PostPaymentMetaData> MetaData
);
