namespace Application.Models
{
    /// <summary>
    /// Bound from the MerchantTenantConnectionStrings configuration section; nothing reads it yet.
    /// </summary>
    public class MerchantTenantConnectionStrings
    {
    }
}
