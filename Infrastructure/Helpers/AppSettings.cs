/*
 * Bound from the AppSettings configuration section, it supplies service base URLs, merchant and
 * provider codes, the receipt prefix, the logo URL and semaphore counts.
 */
namespace Infrastructure.Helpers;

public sealed class AppSettings
{
    public string ServiceBaseName { get; set; }
    public string MerchantCode { get; set; } = string.Empty;
    public string StateLogo { get; set; } = string.Empty;
    public int SqlTimeoutSeconds { get; init; }
    public string PaymentCollectionServiceBaseUrl { get; init; } = string.Empty;
    public string AssesmentRepositoryServiceBaseUrl { get; init; } = string.Empty;
    public string StateLogoUrl { get; init; } = string.Empty;

    public string BarcodeServiceBaseUrl { get; init; } = string.Empty;
    public string ElvelixPublicKey { get; set; } = string.Empty;
    public string ElvelixBaseUrl { get; set; } = string.Empty;
    public string ElvelixCallBackUrl { get; set; } = string.Empty;
    public string ServiceBaseUrl { get; init; } = string.Empty;
    public int BatchSize { get; init; }
    public string NigeriaCurrency { get; set; } = string.Empty!;
    /// <summary>
    /// Receipt numbers are this prefix followed by random digits.
    /// </summary>
    public string ReceiptPrefixValue { get; set; } = string.Empty!;
    public string PlatformName { get; set; } = string.Empty!;
    /// <summary>
    /// The repository uses this code without its last character as the default provider code.
    /// </summary>
    public string PaymentProviderCode { get; set; } = string.Empty!;
    /// <summary>
    /// Both counts default to 1 when configuration leaves them out.
    /// </summary>
    public int InitialSemaphoreCount { get; init; } = 1;
    public int MaxSemaphoreCount { get; init; } = 1;
}
