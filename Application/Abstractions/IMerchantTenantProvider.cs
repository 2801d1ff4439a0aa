/*
 * Exposes the current tenant's merchant, merchant code and connection string; resolving the
 * merchant takes a caller-supplied repository.
 */
using Domain.Entities.MerchantSettings;

namespace Application.Abstractions
{

    public interface IMerchantTenantProvider
    {
        Merchant GetMerchant(IMerchantRepository merchantRepository);
        string GetMerchantCode();
        string GetConnectionString();
    }
}
