/*
 * Looks up merchants by code on the shared ApplicationDbContext, in both async and sync forms.
 * When no code is passed, it falls back to the MerchantCode from AppSettings.
 */
using System.Linq.Expressions;
using Domain.Entities.MerchantSettings;
using Infrastructure.Contexts;
using Infrastructure.Helpers;
using Infrastructure.Repositories.GenericRepository;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace Infrastructure.Repositories.EntityRepositories;

public class MerchantRepository(ApplicationDbContext context, IOptions<AppSettings> appSettings) : RepositoryAsync<Merchant, MerchantId>(context), IMerchantRepository
{
    private readonly AppSettings _appSettings = appSettings.Value;

    public async Task<Merchant?> GetMerchantByCodeAsync(string? merchantCode = null, CancellationToken cancellationToken = default)
    {
        // Only null triggers the fallback; an empty string is searched for as given.
        var useMerchantCode = merchantCode is null ? _appSettings.MerchantCode : merchantCode;

        // SingleOrDefaultAsync returns null when no merchant has the code and throws
        // InvalidOperationException when more than one does. The merchant it returns is tracked.
        return await DbContext.Set<Merchant>().SingleOrDefaultAsync(c => c.Code == useMerchantCode, cancellationToken);
    }

    /// <summary>
    /// Synchronously gets a merchant by code. Use only when async is not possible (e.g. in seeders or non-async pipelines).
    /// </summary>
    public Merchant? GetMerchantByCode(string? merchantCode = null)
    {
        var useMerchantCode = merchantCode ?? _appSettings.MerchantCode;

        return DbContext.Set<Merchant>().SingleOrDefault(c => c.Code == useMerchantCode);
    }
}
