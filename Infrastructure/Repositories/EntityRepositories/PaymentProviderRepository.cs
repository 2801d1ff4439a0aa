/*
 * Runs read-only lookups of payment providers and their revenue-code mappings against the EF Core
 * context inherited from the generic repository. Most queries keep only rows whose IsActive flag
 * is true. Blank or whitespace input returns null or an empty list without touching the database.
 * One lookup uses raw SQL to fill a flat DTO from the mapping and provider tables.
 */
using Domain.Entities.PaymentProviderRevenueMappings;
using Domain.Entities.PaymentProviderSettings;
using Infrastructure.Contexts;
using Infrastructure.Repositories.GenericRepository;
using Npgsql;
using Microsoft.EntityFrameworkCore;

namespace Infrastructure.Repositories.EntityRepositories
{
    public class PaymentProviderRepository : RepositoryAsync<PaymentProvider, PaymentProviderId>, IPaymentProviderRepository
    {
        public PaymentProviderRepository(ApplicationDbContext context) : base(context)
        {
        }

        public async Task<PaymentProvider?> GetProviderByNameAsync(string providerName, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(providerName))
            {
                return null;
            }

            // Both sides are lowercased, so "Paystack" and "PAYSTACK" match the same row;
            // SingleOrDefaultAsync throws if more than one active provider matches.
            return await DbContext.Set<PaymentProvider>().Where(c => c.IsActive && 
            c.Name.ToLower() == providerName.ToLower()).SingleOrDefaultAsync(cancellationToken).ConfigureAwait(false);
        }

        public async Task<List<PaymentProvider>?> GetProvidersByRevenueCodeAsync(string revenueCode, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(revenueCode))
            {
                // Blank input gives an empty list, not null, despite the nullable return type.
                return [];
            }

            // do not remove IsActive conditional checker
            return await DbContext.Set<PaymentProvider>()
                .Include(pp => pp.PaymentProviderRevenueMappings)
                .Where(pp => pp.IsActive
                             && pp.PaymentProviderRevenueMappings.Any(mapping => mapping.IsActive
                             && mapping.RevenueCode == revenueCode)
                ).ToListAsync(cancellationToken);
        }

        public async Task<List<PaymentProvider>> GetActiveProvidersAsync(CancellationToken cancellationToken = default)
        {
            // Returns all active providers without their mappings loaded.
            return await DbContext.Set<PaymentProvider>().Where(c => c.IsActive).ToListAsync(cancellationToken);
        }

        public async Task<List<PaymentProvider>> GetPaymentProvidersAsync(CancellationToken cancellationToken = default)
        {
            // Uses the same active-only filter as GetActiveProvidersAsync, so both return the same
            // set.
            return await DbContext.Set<PaymentProvider>().Where(c => c.IsActive == true).ToListAsync(cancellationToken);
        }


        public async Task<PaymentProviderRevenueMappingDto?> GetRevenueMappingDtoByRevenueCodeAsync(string revenueCode,
            CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(revenueCode))
            {
                return null;
            }

            // The revenue code is bound as a parameter, not spliced into the query text.
            var p = new NpgsqlParameter("@revenueCode", revenueCode);
     
            // Identifiers are double-quoted because PostgreSQL folds unquoted names to lowercase;
            // selected column names must match the DTO's property names. Both mapping and provider
            // must be active.
            var query = @"
            SELECT 
                b.""Name"", 
                b.""BankCode"", 
                b.""BankName"", 
                b.""BaseAddress"", 
                b.""BaseAddressMethod"", 
                b.""BranchCode"", 
                b.""BranchName"", 
                a.""MerchantId"", 
                a.""PaymentProviderId"", 
                a.""RevenueCode"", 
                b.""IsActive"" 
            FROM ""Gateway"".""PaymentProviderRevenueMapping"" a 
            INNER JOIN ""Settings"".""PaymentProvider"" b ON a.""PaymentProviderId"" = b.""Id"" 
            WHERE a.""IsActive"" = true AND a.""RevenueCode"" = @revenueCode AND b.""IsActive"" = true";
            
            // There is no ORDER BY, so if several active mappings share the code, which row comes
            // back is not fixed.
            return await DbContext.Database.SqlQueryRaw<PaymentProviderRevenueMappingDto>(query, p).FirstOrDefaultAsync(cancellationToken);
        }


        public async Task<PaymentProviderRevenueMapping?> GetPaymentProvidersByRevenueCodeAsync(string revenueCode,
            CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(revenueCode))
            {
                return null;
            }

            // Loads the provider with the mapping, but unlike the raw query it does not check that
            // the provider is active.
            return await DbContext.PaymentProviderRevenueMappings
                .Include(mapping => mapping.PaymentProvider)
                .Where(c => c.IsActive && c.RevenueCode == revenueCode)
                .FirstOrDefaultAsync(cancellationToken);
        }
        
        public async Task<PaymentProviderRevenueMapping?> GetRevenueMappingByRevenueCodeAsync(string revenueCode,
            CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(revenueCode))
            {
                return null;
            }

            // do not remove IsActive conditional checker
            return await DbContext.PaymentProviderRevenueMappings.Where(c => c.IsActive == true && c.RevenueCode == revenueCode)
                .FirstOrDefaultAsync(cancellationToken);
        }

    }
}
