/*
 * A record of payment metadata that holds Amount as a nullable double rather than a decimal. The
 * agency code sits one level down, inside its own AgencyCode record.
 */
namespace Domain.Entities.PaymentProviderSettings.Model.PaymentProviderRequests.ElvelixPayment;

public sealed record PostPaymentMetadataDetails(
    double? Amount,
    AgencyCode Agency_code,
    string Agency_name,
    string Revenue_code,
    string Revenue_name,
    string Payment_reference,
    string Revenue_item_reference,
    string Invoice_no,
    string PayerName
    );

public sealed record AgencyCode(
    string Agency_code
    );
