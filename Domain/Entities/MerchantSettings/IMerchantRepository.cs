/*
 * Contract for storing merchants and looking one up by code, asynchronously or synchronously; the
 * code argument defaults to null.
 */
using System.Threading;
using System.Threading.Tasks;
namespace Domain.Entities.MerchantSettings;

public interface IMerchantRepository
{
    Task AddAsync(Merchant merchant, CancellationToken cancellationToken = default);
    Task<Merchant> GetMerchantByCodeAsync(string merchantCode = null, CancellationToken cancellationToken = default);
   Merchant GetMerchantByCode(string merchantCode= null);
}
