using Application.Abstractions;
using Domain.Entities.MerchantSettings;
using Infrastructure.Helpers;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;

namespace Infrastructure.Contexts;

/// <summary>
/// This deployment serves one merchant: the one whose code AppSettings:MerchantCode names.
/// </summary>
public sealed class MerchantTenantProvider : IMerchantTenantProvider
{
    private readonly AppSettings _appSettings;
    private readonly IConfiguration _configuration;

    public MerchantTenantProvider(IOptions<AppSettings> appSettings, IConfiguration configuration)
    {
        _appSettings = appSettings.Value;
        _configuration = configuration;
    }

    /// <summary>
    /// Null when no merchant has the configured code.
    /// </summary>
    public Merchant GetMerchant(IMerchantRepository merchantRepository)
    {
        return merchantRepository.GetMerchantByCode(GetMerchantCode());
    }

    public string GetMerchantCode()
    {
        return _appSettings.MerchantCode;
    }

    public string GetConnectionString()
    {
        return _configuration.GetConnectionString("Database") ?? string.Empty;
    }
}
