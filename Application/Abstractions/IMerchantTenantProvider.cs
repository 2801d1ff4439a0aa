using Domain.Entities.MerchantSettings;

namespace Application.Abstractions
{

    public interface IMerchantTenantProvider
    {
        Merchant GetMerchant(IMerchantRepository _imerchantRepository);
        string GetMerchantCodeAsync();
        string GetConnectionString();
    }
}
