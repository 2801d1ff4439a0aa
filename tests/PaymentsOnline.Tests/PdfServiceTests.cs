/*
 * Renders a small raw-HTML receipt through the real PdfService with two converters: DinkToPdf's
 * CommandLineConverter and the wkhtmltopdf converter with default options. The test then checks
 * that the bytes start with the PDF header and that the first page is taller than it is wide, as
 * the Portrait orientation asks.
 */
using Application.Abstractions.PdfGenerator;
using DinkToPdf;
using Domain.Abstractions;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using WkHtmlToPdfUtility;
using WkHtmlToPdfUtility.Converter;

namespace PaymentsOnline.Tests;

public class PdfServiceTests
{
    /// <summary>
    /// Rethrows whatever PdfService reports, so an error the service would only mail fails the test
    /// instead.
    /// </summary>
    private sealed class ThrowingExceptionHandler : IHandleException
    {
        public Task SendExceptionAsEmailAsync(Exception exception) => throw exception;
    }

    [Fact]
    public async Task ToPdf_makes_a_pdf_of_an_html_receipt_in_the_orientation_asked()
    {
        var service = new PdfService(new CommandLineConverter(), NullLogger<PdfService>.Instance, new ThrowingExceptionHandler(),
            new WkHtmlToPdfConverter(Options.Create(new WkHtmlToPdfOptions())));

        var pdf = await service.ToPdf(new PdfConverterRequest
        {
            HtmlContent = "<html><body><h1>Payment Receipt</h1><p>Amount paid: 1,500.00</p></body></html>",
            OutputDirectoryName = "PdfReceiptGeneratedFiles",
            OutputFileName = $"{Guid.NewGuid():N}.pdf",
            IsRawHtml = true,
            Orientation = "Portrait"
        });

        Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(pdf, 0, 4));
        var page = new iTextSharp.text.pdf.PdfReader(pdf).GetPageSizeWithRotation(1);
        Assert.True(page.Height > page.Width, "the page is not portrait");
    }
}
