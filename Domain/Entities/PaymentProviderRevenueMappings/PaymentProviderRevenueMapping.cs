/*
 * Links a payment provider to a merchant under a revenue code. Callers create mappings through the
 * factory, since both constructors are private. IsActive starts true and no shown method changes
 * it, so each mapping built here is active.
 */
using Domain.Entities.MerchantSettings;
using Domain.Entities.PaymentProviderSettings;
using Domain.Primitives;

namespace Domain.Entities.PaymentProviderRevenueMappings;

public record PaymentProviderRevenueMappingId(Guid Value)
{
    public static PaymentProviderRevenueMappingId New() => new(Guid.NewGuid());
}

public sealed class PaymentProviderRevenueMapping : Entity<PaymentProviderRevenueMappingId>
{
    /// <summary>
    /// The setter is private, so no outside code can switch the mapping off.
    /// </summary>
    public bool IsActive { get; private set; } = true;

    /// <summary>
    /// Local time of creation, not UTC; the setter is public, so callers can overwrite it.
    /// </summary>
    public DateTime CreatedOn { get; set; } = DateTime.Now;

    private PaymentProviderRevenueMapping(
        PaymentProviderRevenueMappingId id,
        PaymentProviderId paymentProviderId,
        MerchantId merchantId,
        string revenueCode)
        :base(id)
    {
        PaymentProviderId = paymentProviderId;
        MerchantId = merchantId;
        RevenueCode = revenueCode;
    }

    private PaymentProviderRevenueMapping() { }

    public PaymentProviderId PaymentProviderId { get; private set; }

    public MerchantId MerchantId { get; private set; }

    public string RevenueCode { get; private set; }

    public PaymentProvider PaymentProvider { get; set; }

    /// <summary>
    /// This has a private setter and no shown code assigns it, so it stays null unless set from
    /// inside the class.
    /// </summary>
    public Merchant Merchant { get; private set; }

    /// <summary>
    /// Builds a revenue mapping with a fresh Guid identifier.
    /// </summary>
    public static PaymentProviderRevenueMapping CreatePaymentProviderRevenueMapping(PaymentProviderId paymentProviderId,MerchantId merchantId,
        string revenueCode) 
    {
        // The revenue code is not checked, so null, empty or duplicate codes are stored as given.
        return new(
            PaymentProviderRevenueMappingId.New(),
            paymentProviderId,
            merchantId,
            revenueCode);
    }
}
