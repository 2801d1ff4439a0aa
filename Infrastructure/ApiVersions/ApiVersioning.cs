using Asp.Versioning;
using Microsoft.Extensions.DependencyInjection;

namespace Infrastructure.ApiVersions;


/// <summary>
/// API versioning: version 1.0 unless a request names another.
/// </summary>
public static class ApiVersioning
{
    public static void AddApiVersion(IServiceCollection services)
    {
        services.AddApiVersioning(options =>
        {
            options.DefaultApiVersion = new ApiVersion(1, 0);
            options.AssumeDefaultVersionWhenUnspecified = true;
        });
    }
}
