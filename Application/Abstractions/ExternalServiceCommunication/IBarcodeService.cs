namespace Application.Abstractions.ExternalServiceCommunication
{
    public interface IBarcodeService
    {
        /// <summary>
        /// The address of a QR code image of the text, for a receipt to download.
        /// </summary>
        Task<string> GetBarcode(string text);
    }
}
