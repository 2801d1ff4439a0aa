/*
 * Carries one payment's optional amount, agency, revenue and reference details, with the agency
 * code nested as its own record.
 */
namespace Domain.Entities.PaymentProviderSettings.Model.PaymentProviderRequests;

using System.Text.Json.Serialization;

public sealed record PostPaymentMetadataDetails(
    double? Amount,
    AgencyCode Agency_code,
    string Agency_name,
    string Revenue_code,
    string Revenue_name,
    string Payment_reference,
    string Revenue_item_reference,
    string Invoice_no
)
{

}
