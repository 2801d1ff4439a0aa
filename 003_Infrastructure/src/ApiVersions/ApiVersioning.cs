using Asp.Versioning;

namespace Infrastructure.ApiVersions;


/// <summary>
/// Holds no members yet.
/// </summary>
public static class ApiVersioning
{
}
