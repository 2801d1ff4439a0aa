namespace Application.Abstractions.PdfGenerator
{
    public interface IPdfService
    {
        /// <summary>
        /// The PDF of the request's HTML, or an empty array when no converter could make it.
        /// </summary>
        Task<byte[]> ToPdf(PdfConverterRequest request);
    }
}
