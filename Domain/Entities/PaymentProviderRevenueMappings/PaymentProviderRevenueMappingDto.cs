/*
 * A flat, mutable shape that joins a mapping's active flag and revenue code with the provider's
 * address and bank details. Every string starts empty rather than null. PaymentProviderId and
 * RevenueCode can only be set when the object is initialized.
 */
namespace Domain.Entities.PaymentProviderRevenueMappings;

public class  PaymentProviderRevenueMappingDto
{
    public bool IsActive { get; set; }
    public Guid PaymentProviderId { get; init; }
    public string Name { get; set; } = string.Empty;
    public string BaseAddress { get; set; } = string.Empty;
    public string BaseAddressMethod { get; set; } = string.Empty;
    public string BankCode { get; set; } = string.Empty; 
    public string BankName { get; set; } = string.Empty;
    public string BranchCode { get; set; } = string.Empty;
    public string BranchName { get; set; } = string.Empty;
    public string RevenueCode { get; init; } = string.Empty;
}
