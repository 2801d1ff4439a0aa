/*
 * Holds one named text value sent with a payment request.
 */
namespace Domain.Entities.PaymentProviderSettings.Model.PaymentProviderRequests;
public sealed record PostPaymentMetaData(string Name, string Value);
