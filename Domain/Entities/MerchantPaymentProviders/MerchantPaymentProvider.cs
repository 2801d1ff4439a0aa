/*
 * Links an agency code and revenue code to a payment provider by id. CreateMerchantPaymentProvider
 * gives each link a new GUID id, while the private parameterless constructor leaves every property
 * at its default.
 */
using System;
using Domain.Entities.PaymentProviderSettings;
using Domain.Enums;
using Domain.Primitives;

namespace Domain.Entities.MerchantPaymentProviders;

public sealed class MerchantPaymentProvider : Entity<MerchantPaymentProviderId>
{
    #region fields

    private MerchantPaymentProvider(MerchantPaymentProviderId id, string SentAgencyCode, string SentRevenueCode, PaymentProviderId SentPaymentProviderId) : base(id)
    {
        AgencyCode = SentAgencyCode;
        RevenueCode = SentRevenueCode;
        PaymentProviderId = SentPaymentProviderId;
    }
    private MerchantPaymentProvider()
    {
    }

    #endregion

    #region properties

    public string AgencyCode { get; private set; }
    public string RevenueCode { get; private set; }
    public PaymentProviderId PaymentProviderId { get; private set; }
    /// <summary>
    /// New links start active with IncludeAllRevenue false, and neither can change through members
    /// shown here because both setters are private.
    /// </summary>
    public bool IsActive { get; private set; }=true;
    public bool IncludeAllRevenue { get; private set; }
    /// <summary>
    /// Navigation to the provider itself; unlike PaymentProviderId it has a public setter, and the
    /// factory does not set it.
    /// </summary>
    public PaymentProvider PaymentProvider { get; set; }

    #endregion

    #region methods
    public static MerchantPaymentProvider CreateMerchantPaymentProvider( string SentAgencyCode, string SentRevenueCode, PaymentProviderId SentPaymentProviderId)
    {
        return new MerchantPaymentProvider(MerchantPaymentProviderId.New(), SentAgencyCode, SentRevenueCode, SentPaymentProviderId);
    }
    #endregion

}
#region Strongly Typed Id
public record MerchantPaymentProviderId(Guid Value)
{
    public static MerchantPaymentProviderId New()
    {
        return new MerchantPaymentProviderId(Guid.NewGuid());
    }
}
#endregion
