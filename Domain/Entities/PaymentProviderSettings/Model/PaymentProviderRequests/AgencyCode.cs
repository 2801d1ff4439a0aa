/*
 * Wraps a single agency code string in an immutable record with value equality.
 */
namespace Domain.Entities.PaymentProviderSettings.Model.PaymentProviderRequests;

public sealed record AgencyCode(string Agency_code)
{
}
