/*
 * Holds a merchant's identity, contact and receipt settings, provider-selection flags and a
 * failure window, along with collections of its provider revenue mappings and payment providers.
 * The factory copies every field from a MerchantDto and assigns a new GUID id.
 */
using System;
using System.Collections.Generic;
using Domain.Entities.MerchantPaymentProviders;
using Domain.Entities.PaymentProviderRevenueMappings;
using Domain.Entities.PaymentProviderSettings;
using Domain.Enums;
using Domain.Primitives;

namespace Domain.Entities.MerchantSettings;

/// <summary>
/// Aggregate for a merchant's settings. Instances come only from CreateMerchant or from the
/// parameterless constructor used when materialising.
/// </summary>
public sealed class Merchant : Entity<MerchantId>
{
    #region fields

    /// <summary>
    /// Copies all fourteen DTO fields one to one but leaves both collections untouched, so a
    /// merchant from CreateMerchant has null PaymentProviderRevenueMappings and PaymentProviders
    /// until they are assigned.
    /// </summary>
    private Merchant(MerchantId id, MerchantDto dto) : base(id)
    {
        Name = dto.Name;
        Code = dto.Code;
        FullName = dto.FullName;
        Url = dto.Url;
        AuthorizedSignature = dto.AuthorizedSignature;
        Phone = dto.Phone;
        Email = dto.Email;
        Address = dto.Address;
        ReceiptImagePath = dto.ReceiptImagePath;
        ReceiptTemplateRequired = dto.ReceiptTemplateRequired;
        IsDeleted = dto.IsDeleted;
        PaymentProviderBase = dto.PaymentProviderBase;
        RevenueItemPaymentProviderBase = dto.RevenueItemPaymentProviderBase;
        PaymentProviderFailureWindow = dto.PaymentProviderFailureWindow;
    }
    /// <summary>
    /// Starting both collections empty lets callers add to them without a null check.
    /// </summary>
    private Merchant()
    {
        PaymentProviderRevenueMappings = new List<PaymentProviderRevenueMapping>();
        PaymentProviders = new List<PaymentProvider>();
    }

    #endregion

    #region properties

    public string Name { get; private set; }
    public string Code { get; private set; }
    public string FullName { get; private set; }
    public string Url { get; private set; }
    public string AuthorizedSignature { get; private set; }
    public string Phone { get; private set; }
    public string Email { get; private set; }
    public string Address { get; private set; }
    public string ReceiptImagePath { get; private set; }
    public bool ReceiptTemplateRequired { get; private set; }
    /// <summary>
    /// This flag has a private setter and no deletion timestamp, so it is fixed by the DTO at
    /// creation.
    /// </summary>
    public bool IsDeleted { get; private set; }
    /// <summary>
    /// Taken unchanged from the DTO, so it is zero unless the caller sets it, and no range is
    /// checked.
    /// </summary>
    public int PaymentProviderFailureWindow {get; private set;}
    public bool PaymentProviderBase {get; private set;}
    public bool RevenueItemPaymentProviderBase {get; private set;}
    /// <summary>
    /// The collections have public setters and can be replaced wholesale, unlike the scalar fields.
    /// </summary>
    public ICollection<PaymentProviderRevenueMapping> PaymentProviderRevenueMappings { get; set; }
    public ICollection<PaymentProvider> PaymentProviders { get; set; }

    #endregion

    #region methods
    /// <summary>
    /// A null merchantDto throws NullReferenceException in the constructor, since no null check
    /// comes before the field copies.
    /// </summary>
    public static Merchant CreateMerchant(MerchantDto merchantDto)
    {
        return new Merchant(MerchantId.New(), merchantDto);
    }
    
    #endregion

}

#region Strongly Typed Id

/// <summary>
/// Record equality compares the wrapped Guid.
/// </summary>
public record MerchantId(Guid Value)
{
    public static MerchantId New()
    {
        return new MerchantId(Guid.NewGuid());
    }
}

#endregion

#region dto
/// <summary>
/// Input shape for CreateMerchant. String fields default to empty rather than null, while the bools
/// and the failure window default to false and zero.
/// </summary>
public class MerchantDto {
    public string Name { get; init; } = string.Empty;
    public string Code { get; init; } = string.Empty;
    public string FullName { get; init; } = string.Empty;
    public string Url { get; init; } = string.Empty;
    public string AuthorizedSignature { get; init; } = string.Empty;
    public string Phone { get; init; }  = string.Empty;
    public string Email { get; init; } = string.Empty;
    public string Address { get; init; } = string.Empty ;
    public string ReceiptImagePath { get; init; } = string.Empty;
    public bool ReceiptTemplateRequired { get; init; }
    public bool IsDeleted { get; init; }
    public bool PaymentProviderBase {get; init;}
    public bool RevenueItemPaymentProviderBase {get; init;}
    public int PaymentProviderFailureWindow {get; init;}
}
#endregion
