/*
 * Holds relative endpoint paths for outbound HTTP calls to payment, notification and barcode
 * services. When combined with an HttpClient base address, paths with a leading slash resolve from
 * the host root, and paths without one resolve against the base path.
 */
namespace Infrastructure.ExternalServiceCommunication;

public static class ServiceMethods
{
    public const string ElvelixInitializePaymentMethod = "api/Payments/Initialize";
    public const string ElvelixVerifyPaymentPaymentMethod = "/api/Payments/VerifyPayment";
    public const string VerifyOldPaymentPaymentMethod = "xp-gateway/ws/v2/query";
    public const string ICMAPaymentNotificationMethod = "api/v1/PaymentCollections/payment-notification";
    public const string ICMAAssessmentPaymentNotificationMethod = "api/v1/Invoice/int/processAssessmentTransaction";
    public const string BarcodeServiceMethod = "/barcode/api/v1/QrCoder/encode-string";
}
