/*
 * Contract for adding payment providers, finding one by name, listing all of them, and resolving a
 * revenue code to its provider mapping. The lookups by name and by code are typed to allow null
 * results.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Domain.Entities.PaymentProviderRevenueMappings;

namespace Domain.Entities.PaymentProviderSettings;

public interface IPaymentProviderRepository
{
    Task AddAsync(PaymentProvider request, CancellationToken cancellationToken = default);
    Task<PaymentProvider?> GetProviderByNameAsync(string providerName, CancellationToken cancellationToken = default);
    Task<List<PaymentProvider>> GetPaymentProvidersAsync(CancellationToken cancellationToken = default);
    Task<PaymentProviderRevenueMapping?> GetPaymentProvidersByRevenueCodeAsync(string revenueCode, CancellationToken cancellationToken = default);
}
