/*
 * Plain settable members for one payment: the payer's names, contacts and place, the revenue item
 * and agency, the amounts and the assessment being paid.
 */
namespace PaymentsOnline.Api.Controllers.PaymentRequest;

/// <summary>
/// Body of postTransaction: the payer and the revenue item to pay. PostTransactionCommandValidator
/// decides which members are required.
/// </summary>
public class PostTransactionRequest
{
    /// <summary>
    /// A string left out of the body stays null instead of failing binding, because Program turns
    /// off implicit required attributes.
    /// </summary>
    public string RevenueCode { get; set; }
    public string RevenueName { get; set; }
    public string AgencyCode { get; set; }
    public string AgencyName { get; set; }
    public string Email { get; set; }
    /// <summary>
    /// When absent, AssessedAmount stays null, while AmountPaid, a plain decimal, becomes 0.
    /// </summary>
    public decimal? AssessedAmount { get; set; }
    public decimal AmountPaid { get; set; }
    public string Surname { get; set; }
    public string OtherNames { get; set; }
    public string FirstName { get; set; }
    public string Address { get; set; }
    public string PhoneNo { get; set; }
    public bool PartPayAllowStatus { get; set; }
    public bool? IncompleteInfoStatus { get; set; }
    public string CountryName { get; set; }
    public string StateName { get; set; }
    public string City { get; set; }
    public string Area { get; set; }
    public string Lga { get; set; }
    public string AssessmentNo { get; set; }
    public string PayerUtin { get; set; }
    public string PaymentPeriod { get; set; }
    public string PayerType { get; set; }
}
