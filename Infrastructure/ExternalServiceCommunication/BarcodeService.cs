using Application.Abstractions.ExternalServiceCommunication;

namespace Infrastructure.ExternalServiceCommunication;

/// <summary>
/// Typed client of the barcode service at AppSettings:BarcodeServiceBaseUrl.
/// </summary>
public class BarcodeService : IBarcodeService
{
    private readonly HttpClient _httpClient;

    public BarcodeService(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    /// <summary>
    /// The service's address that answers the QR code PNG of the text.
    /// </summary>
    public Task<string> GetBarcode(string text)
    {
        var address = new Uri(_httpClient.BaseAddress!, $"{ServiceMethods.BarcodeServiceMethod}?text={Uri.EscapeDataString(text)}");
        return Task.FromResult(address.ToString());
    }
}
