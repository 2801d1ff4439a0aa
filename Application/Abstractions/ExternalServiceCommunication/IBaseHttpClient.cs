namespace Application.Abstractions.ExternalServiceCommunication
{
    /// <summary>
    /// A JSON HTTP client; nothing calls it through this interface yet.
    /// </summary>
    public interface IBaseHttpClient
    {
    }
}
