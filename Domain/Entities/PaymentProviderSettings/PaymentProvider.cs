/*
 * Models a payment gateway tied to one merchant, with its endpoint address and method, bank and
 * branch details, provider code and channel code. New providers come only from
 * CreatePaymentProvider, which generates the id and marks the provider active. The private
 * parameterless constructor serves materialization by Entity Framework Core and starts the four
 * related collections (failure logs, revenue mappings, transaction logs and merchant links) as
 * empty lists. State changes only through private setters, so no shown code alters a provider
 * after it is created.
 */
using Domain.Entities.MerchantPaymentProviders;
using Domain.Entities.MerchantSettings;
using Domain.Entities.PaymentProviderFailureLogs;
using Domain.Entities.PaymentProviderRevenueMappings;
using Domain.Entities.PaymentProviderTransactionLogs;
using Domain.Primitives;

namespace Domain.Entities.PaymentProviderSettings;
public sealed class PaymentProvider : Entity<PaymentProviderId>
{
    /// <summary>
    /// The PascalCase parameters are copied one for one into the matching properties; IsActiveFlag
    /// becomes IsActive.
    /// </summary>
    private PaymentProvider(PaymentProviderId id,
         string paymentProviderName,
        string BaseUrlAddress,
        string BaseUrlMethod,
        string SentBankCode,
        string SentBankName,
        string SentBranchCode,
        string SentBranchName,
        MerchantId SentMerchantId,
        bool IsActiveFlag,
        string paymentProviderCode,
        string channelCode
        ) : base(id)
    {
        Name = paymentProviderName;
        BaseAddress = BaseUrlAddress;
        BaseAddressMethod = BaseUrlMethod;
        BankCode = SentBankCode;
        BankName = SentBankName;
        BranchCode = SentBranchCode;
        BranchName = SentBranchName;
        MerchantId = SentMerchantId;
        IsActive = IsActiveFlag;
        PaymentProviderCode = paymentProviderCode;
        ChannelCode = channelCode;
    }

    /// <summary>
    /// Only this constructor fills the four collections; the constructor used by the factory leaves
    /// them unassigned.
    /// </summary>
    private PaymentProvider()
    {
        PaymentGatewayFailureLogs = new List<PaymentGatewayFailureLogs>();
        PaymentProviderRevenueMappings = new List<PaymentProviderRevenueMapping>();
        PaymentTransactionLogs = new List<PaymentTransactionLogs>();
        MerchantPaymentProviders = new List<MerchantPaymentProvider>();
    }
    /// <summary>
    /// The default! initializers only silence nullable warnings; the strings stay null until a
    /// constructor assigns them.
    /// </summary>
    public string Name { get; private set; } = default!;
    public string BaseAddress { get; private set; } = default!;
    public string BaseAddressMethod { get; private set; } = default!;
    public MerchantId MerchantId { get; private set; } = default!;
    public string BankCode { get; private set; } = default!;
    public string BankName { get; private set; } = default!;
    public string BranchCode { get; private set; } = default!;
    public string BranchName { get; private set; } = default!;
    public string PaymentProviderCode { get; private set; } = default!;
    public string ChannelCode { get; private set; } = default!;
    /// <summary>
    /// default! on a bool yields false, so a provider is inactive unless a constructor sets the
    /// flag.
    /// </summary>
    public bool IsActive { get; private set; } = default!;

    //navigate properties
    public Merchant Merchant { get; private set; } = default!;
    public ICollection<PaymentGatewayFailureLogs> PaymentGatewayFailureLogs { get; set; }
    public ICollection<PaymentProviderRevenueMapping> PaymentProviderRevenueMappings { get; set; }
    public ICollection<PaymentTransactionLogs> PaymentTransactionLogs { get; set; }
    public ICollection<MerchantPaymentProvider> MerchantPaymentProviders { get; set; }



    /// <summary>
    /// IsActive is always passed as true here, so every newly created provider starts active.
    /// </summary>
    public static PaymentProvider CreatePaymentProvider(string paymentProviderName,
                                                             string BaseUrlAddress,
                                                            string BaseUrlMethod,
                                                            string SentBankCode,
                                                            string SentBankName,
                                                            string SentBranchCode,
                                                            string SentBranchName,
                                                             MerchantId SentMerchantId,
                                                             string paymentProviderCode,
                                                             string channelCode

            ) => new(
                    PaymentProviderId.New(),
                    paymentProviderName,
                    BaseUrlAddress,
                    BaseUrlMethod,
                    SentBankCode,
                    SentBankName,
                    SentBranchCode,
                    SentBranchName,
                    SentMerchantId,
                    true,
                    paymentProviderCode,
                    channelCode
                  );
}
/// <summary>
/// Equality is by value, so ids that wrap the same Guid match in comparisons and lookups.
/// </summary>
public record PaymentProviderId(Guid Value)
{
    public static PaymentProviderId New()
    {
        return new(Guid.NewGuid());
    }
}
