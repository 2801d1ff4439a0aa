/*
 * Holds one metadata entry whose keys are fixed as capitalized under Newtonsoft and lowercase
 * under System.Text.Json.
 */
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace Domain.Entities.PaymentProviderSettings.Model.PaymentProviderRequests.ElvelixPayment;

public sealed record PostPaymentMetaData(
    [property: JsonProperty(PropertyName = "Name")]
    [property: JsonPropertyName("name")]
    string Name,
    [property: JsonProperty(PropertyName = "Value")]
    [property: JsonPropertyName("value")]
    string Value
);
