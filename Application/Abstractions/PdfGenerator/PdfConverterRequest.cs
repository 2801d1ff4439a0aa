/*
 * Carries the inputs for one HTML-to-PDF conversion: content, paper layout, output location,
 * transaction id and flags. Every string starts empty rather than null.
 */
namespace Application.Abstractions.PdfGenerator
{
    public class PdfConverterRequest
    {
        public string HtmlContent { get; set; } = string.Empty;
        public string PaperSize { get; set; } = string.Empty;
        public string Orientation { get; set; } = string.Empty;
        public string OutputFileName { get; set; } = string.Empty;
        public string OutputDirectoryName { get; set; } = string.Empty;
        public string OutputPath { get; set; } = string.Empty;
        public string TransactionId { get; set; } = string.Empty;
        public bool DuplicatedCopy { get; set; } = false;
        /// <summary>
        /// This has no setter and always equals DuplicatedCopy, so setting DuplicatedCopy to true
        /// makes it true.
        /// </summary>
        public bool PagesCount => DuplicatedCopy;
        public bool IsRawHtml { get; set; } = false;
    }
}
