/*
 * Carries payer, revenue and assessment details as an immutable positional record compared by
 * value.
 */
namespace Domain.Entities.PaymentProviderSettings.Model.PaymentProviderRequests;

/// <summary>
/// With no serializer attributes, keys follow each serializer's defaults; AmountPaid,
/// AssessedAmount, IncompleteInfoStatus and LGAId may be null.
/// </summary>
public record ElvelixPaymentRequest(
    string RevenueCode,
    string RevenueName,
    string AgencyCode,
    string AgencyName,
    string Email,
    string AssessmentNo,
    decimal? AmountPaid,
    string TransactionId,
    string PayerUtin,
    string PaymentPeriod,
    decimal? AssessedAmount,
    string Surname,
    string OtherNames,
    string Address,
    string PhoneNo,
    bool PartPayAllowStatus,
    bool? IncompleteInfoStatus,
    string CountryName,
    string StateName,
    string City,
    string Area,
    string Lga,
    string FirstName,
    string PayerType,
    long? LGAId);
