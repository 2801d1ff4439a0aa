/*
 * A positional record, so its values cannot change after it is built. AssessedAmount is the only
 * nullable amount, while AmountPaid is always required.
 */
namespace Domain.Entities.PaymentProviderSettings.Model.PaymentProviderRequests.ElvelixPayment;

public record ElvelixPaymentRequest(
    string RevenueCode,
    string RevenueName,
    string AgencyCode,
    string AgencyName,
    string Email,
    string AssessmentNo,
    decimal AmountPaid,
    string TransactionId,
    string PayerUtin,
    string PaymentPeriod,
    decimal? AssessedAmount,
    string Surname,
    string OtherNames
    );
