/*
 * Turns HTML or a page address into PDF bytes. ToPdf tries three converters in order and keeps the
 * first non-empty result: the MiLib PdfUtility wrapper, which writes a file under the working
 * directory and reads it back; DinkToPdf, optionally printing the content twice with Original and
 * Duplicate footers; then iTextSharp's XMLWorker. A converter that throws ends the chain, and
 * ToPdf then logs the exception, mails it and returns an empty array. A separate path through the
 * injected WkHtmlToPdf converter handles URLs, raw HTML or template files, and DisplayEmptyPdf
 * supplies placeholder HTML.
 */
using DinkToPdf;
using DinkToPdf.Contracts;
using Microsoft.Extensions.Logging;
using MiLib.PdfUtility;
using Domain.Abstractions;
using System.Text;
using System;
using iTextSharp.text;
using iTextSharp.text.pdf;
using iTextSharp.tool;
using iTextSharp.tool.xml;
using WkHtmlToPdfUtility.Abstractions;
using WkHtmlToPdfUtility.Models;
using static Application.Abstractions.PdfGenerator.PdfService;
using Application.Helpers;
using WkHtmlToPdfUtility;

namespace Application.Abstractions.PdfGenerator
{
    public partial class PdfService: IPdfService
    {
        /// <summary>
        /// DinkToPdf converter used by ConvertWithDinkToPdf. The WkHtmlToPdf converter below serves
        /// the template path and the console-logging HTML conversion.
        /// </summary>
        private readonly IConverter _converter;
        private readonly ILogger<PdfService> _logger;
        private readonly IHandleException _iHandleException;
        private readonly IWkHtmlToPdfConverter _pdfConverter;
        public PdfService(IConverter converter, ILogger<PdfService> logger, IHandleException iHandleException, IWkHtmlToPdfConverter pdfConverter)
        {
            _converter = converter;
            _logger = logger;
            _iHandleException = iHandleException;
            _pdfConverter = pdfConverter;
        }

        /// <summary>
        /// Returns HTML, not PDF, for a caller to convert. A null or empty message falls back to
        /// the default text, and ". Thanks." is always appended, so "Payment not found" shows as
        /// "Payment not found. Thanks.". The line breaks push the notice down the page.
        /// </summary>
        public string DisplayEmptyPdf(string? message = null)
        {
            StringBuilder sb = new StringBuilder();
            if (string.IsNullOrEmpty(message))
                message = "No Valid Record to Display for your request. If otherwise kindly contact the administrator";
            sb.Append($@"
                        <html>
                            <head>
                            </head>
                            <body>
                                <br><br><br><br><br><br>
                                <div class='header'><h1>Attention!!!</h1></div>
                                    <div class='firstheader'>
                                   {message}. Thanks.
                                    </div>
                                ");
            sb.Append(@"</body>
                        </html>");
            return sb.ToString();
        }
        /// <summary>
        /// Converts through the injected WkHtmlToPdf converter, writes the PDF to
        /// request.OutputPath and returns the bytes read back from it. Every failure (empty
        /// content, an unsuccessful result or an exception) ends in an empty array rather than a
        /// throw.
        /// </summary>
        private async Task<byte[]> ConvertWithDRATETRAWkHtmlToPdfConverter(PdfConverterRequest request, string marginTop = "10mm")
        {
            string contentType = "";
            string outPutPath = request.OutputPath;

            string logMessagePrefix = "DRATETRA Conversion:";

            try
            {
                if (string.IsNullOrWhiteSpace(request.HtmlContent))
                {
                    _logger.LogError("Content is null or empty");
                    return Array.Empty<byte>();
                }

                if (string.IsNullOrWhiteSpace(request.OutputFileName))
                {
                    // A blank name gets a fresh 32-character hex GUID, stored back on the request
                    // so the caller sees it.
                    request.OutputFileName = Guid.NewGuid().ToString("N");
                }
                if (!string.IsNullOrWhiteSpace(request.TransactionId))
                {
                    // Runs only when a TransactionId is present, with a file name built from it.
                    AppWebExtension.CreateCustomDirectory(fileName: request.TransactionId + ".pdf");
                }
                // Options
                PdfOptions options = new PdfOptions
                {
                    PageSize = "A4",
                    EnableLocalFileAccess = true,

                    PrintMediaType = true,
                    CustomOptions = new Dictionary<string, string>
                    {
                        { "enable-javascript", "" },
                        { "javascript-delay", "1000" }
                    }
                };
                // Three sources are told apart in order: an absolute http or https address is
                // fetched, IsRawHtml takes the text itself as markup, and anything else is read as
                // a path to an HTML template file.
                PdfConversionResult result = new PdfConversionResult();
                if (AppWebExtension.IsValidUrl(request.HtmlContent))
                {
                    contentType = "URL";
                    // The options enable JavaScript with a 1000 ms delay and allow local file
                    // access, so scripts and local resources can finish before the capture.
                    result = await _pdfConverter.ConvertUrlToPdfAsync(request.HtmlContent, options);
                }
                else
                {
                    if(request.IsRawHtml)
                    {
                        result = await _pdfConverter.ConvertHtmlToPdfAsync(request.HtmlContent, options);
                    } 
                    else
                    {
                        contentType = "HTML";

                        // Here HtmlContent is a file path: the template is read, copied to a
                        // uniquely named temp file, converted from that file, and then the copy is
                        // deleted.
                        var htmlContent =
                    await File.ReadAllTextAsync(request.HtmlContent);
                        _logger.LogDebug(
                        "HTML Template Content Length: {Length} characters",
                        htmlContent.Length);
                        // Save HTML to temporary file
                        var tempHtmlFile = Path.Combine(Path.GetTempPath(), $"OnlinePaymentReceipt_{Guid.NewGuid():N}.html");
                        await File.WriteAllTextAsync(tempHtmlFile, htmlContent);
                        _logger.LogInformation("Created temporary HTML file: " + tempHtmlFile);

                        // Convert HTML to PDF using WkHtmlToPdfConverter
                        _logger.LogInformation(
                            "Converting HTML file to PDF: {FilePath}", tempHtmlFile);

                            result = await _pdfConverter.ConvertHtmlFileToPdfAsync(tempHtmlFile, options);
                        _logger.LogInformation("Conversion result: {Success}, Error: {ErrorMessage}", result.Success, result.ErrorMessage);
                        // Clean up temporary HTML file
                        if (File.Exists(tempHtmlFile))
                        {
                            File.Delete(tempHtmlFile);
                            _logger.LogInformation("Deleted temporary HTML file: {FilePath}", tempHtmlFile);
                        }
                    }
                }

                // Check results
                if (result.Success)
                {
                    _logger.LogInformation($"{logMessagePrefix} Conversion successful");

                    // The PDF is written to OutputPath first, and the returned bytes come from
                    // reading that file back, so a write failure lands in the catch and yields an
                    // empty array.
                    await File.WriteAllBytesAsync(outPutPath, result.PdfData);
                    _logger.LogInformation($"{logMessagePrefix} File size: {result.PdfData.Length:N0} bytes after conversion");
                    _logger.LogInformation($"{logMessagePrefix} File saved to {outPutPath}");
                    _logger.LogInformation($"{logMessagePrefix} Execution time: {result.ExecutionTime.TotalMilliseconds:F0}ms");
                    byte[] fileBytesArray = await File.ReadAllBytesAsync(outPutPath);
                    _logger.LogInformation($"{logMessagePrefix} FileBytes: {fileBytesArray.Length} after conversion");
                    return fileBytesArray;
                }
                else
                {
                    _logger.LogError($"{logMessagePrefix} Conversion failed for {contentType}: {result.ErrorMessage}");
                }
            }
            catch (Exception ex)
            {
                _logger.LogCritical($"✗ Exception during {logMessagePrefix} {contentType} Conversion: {ex.Message}");
                _logger.LogCritical(ex, "URL conversion test failed");
            }
            _logger.LogError(logMessagePrefix + " Conversion failed for " + contentType);
            return Array.Empty<byte>();
        }

        /// <summary>
        /// Test HTML content to PDF conversion
        /// </summary>
        private async Task<byte[]> ConvertHtmlToPdf(string html)
        {
            try
            {
                _logger.LogInformation("Converting HTML content to PDF");

                // No options are passed, so the converter's defaults apply. The bytes come
                // straight from the result and no file is written. Progress goes to the console;
                // only exceptions reach the logger.
                var result = await _pdfConverter.ConvertHtmlToPdfAsync(html);

                if (result.Success)
                {
                    var fileBytesArray = result.PdfData;
                    Console.WriteLine("✓ HTML conversion successful!");
                    Console.WriteLine($"  - File size: {result.PdfData.Length:N0} bytes");
                    Console.WriteLine($"  - Execution time: {result.ExecutionTime.TotalMilliseconds:F0}ms");
                    return fileBytesArray;
                }
                else
                {
                    Console.WriteLine("✗ HTML conversion failed: " + result.ErrorMessage);
                    if (!string.IsNullOrEmpty(result.StandardError))
                        Console.WriteLine("  Error details: " + result.StandardError);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("✗ Exception during HTML test: " + ex.Message);
                _logger.LogError(ex, "HTML conversion test failed");
            }
            return Array.Empty<byte>();
        }
        public async Task<byte[]> ToPdf(PdfConverterRequest request)
        {
            string logMessagePrefix = "Conversion:";
            try
            {
                // Unparseable paper size or orientation falls back to A4 and Portrait.
                var paperSize = ParseEnumOrDefault<PaperKind>(request.PaperSize, PaperKind.A4);
                var orientation = ParseEnumOrDefault<Orientation>(request.Orientation, Orientation.Portrait);

                // MiLib gets the enum names, such as "A4" and "Portrait". OutputFileName serves as
                // both the document title and the file name.
                byte[]? fileBytesArray = await ConvertWithMiLibPdfUtility(url: request.HtmlContent, documentTitle: request.OutputFileName, outPutPath: request.OutputDirectoryName,
                    orientation: orientation.ToString(), pageSize: paperSize.ToString());

                if (fileBytesArray == null || fileBytesArray.Length == 0)
                {
                    // Runs only when MiLib gave null or no bytes. DinkToPdf throws
                    // PdfConversionException on failure, which skips the iTextSharp step and goes
                    // straight to the catch.
                    fileBytesArray = ConvertWithDinkToPdf(request, paperSize, orientation);
                }
                if (fileBytesArray == null || fileBytesArray.Length == 0)
                {
                    // iTextSharp is the last resort. It throws ArgumentException when the content,
                    // file name or directory is blank.
                    fileBytesArray = await ConvertHtmlToPdfAsync(request.HtmlContent, request.OutputFileName, request.OutputDirectoryName);
                }
                _logger.LogInformation($"{logMessagePrefix} FileBytes: {fileBytesArray.Length} after conversion");
                return fileBytesArray;

            }
            catch (Exception ex)
            {
                // Any exception from the chain ends here: it is logged and mailed through
                // IHandleException, and the caller gets an empty array, the interface's signal for
                // no PDF.
                _logger.LogCritical($"Error when trying to convert URL request {request} to PDF in the {nameof(ConvertUrlToPdfWithMiLibPdfUtility)} Class - {ex.Message}");
                await _iHandleException.SendExceptionAsEmailAsync(ex);
                return Array.Empty<byte>();
            }
        }
        private byte[] ConvertWithDinkToPdf(PdfConverterRequest request, PaperKind paperSize, Orientation orientation)
        {
            // Sets a variable for the whole process, not for this call alone, before each
            // conversion. The arguments allow local files, ignore load errors, let slow scripts
            // finish and use print CSS.
            Environment.SetEnvironmentVariable(
                "DINKTOPDF_COMMAND_ARGS",
                "--enable-local-file-access " +
                "--load-error-handling ignore " +
                "--load-media-error-handling ignore " +
                "--no-stop-slow-scripts " +
                "--print-media-type");

            // With DuplicatedCopy the same HTML is added twice as separate objects, so the PDF
            // holds an Original copy followed by a Duplicate copy.
            var doc = request.DuplicatedCopy
                ? CreateDuplicatedDocument(request, paperSize, orientation)
                : CreateSingleDocument(request, paperSize, orientation);

            var hasOutputFile = !string.IsNullOrWhiteSpace(request.OutputFileName);
            string? outputFilePath = null;

            if (hasOutputFile)
            {
                if (!Directory.Exists(request.OutputDirectoryName))
                {
                    Directory.CreateDirectory(request.OutputDirectoryName);
                }

                // The extension is swapped for .pdf, so "receipt.html" and "receipt" both become
                // "receipt.pdf" inside OutputDirectoryName, which is created when missing.
                var pdfFileName = Path.GetFileNameWithoutExtension(request.OutputFileName) + ".pdf";
                outputFilePath = Path.Combine(request.OutputDirectoryName, pdfFileName);
                doc.GlobalSettings.Out = outputFilePath;
            }

            try
            {
                var pdfBytes = _converter.Convert(doc);

                // When Out is set, the bytes returned are read back from that file; otherwise the
                // converter's returned array is used.
                return hasOutputFile
                    ? File.ReadAllBytes(outputFilePath!)
                    : pdfBytes;
            }
            catch (Exception ex)
            {
                throw new PdfConversionException("Failed to convert HTML to PDF using DinkToPdf.", ex);
            }
        }

        /// <summary>
        /// Renders the markup onto A4 with 25-point margins on every side, writes the bytes to
        /// outputDirectory/outputFileName without adding an extension, and returns the same bytes.
        /// The work runs on a thread-pool thread via Task.Run.
        /// </summary>
        private async Task<byte[]> ConvertHtmlToPdfAsync(string htmlContent, string outputFileName, string outputDirectory)
        {
            if (string.IsNullOrWhiteSpace(htmlContent))
            {
                throw new ArgumentException("HTML content cannot be null or empty.", nameof(htmlContent));
            }
            if (string.IsNullOrWhiteSpace(outputFileName))
            {
                throw new ArgumentException("Output file name cannot be null or empty.", nameof(outputFileName));
            }
            if (string.IsNullOrWhiteSpace(outputDirectory))
            {
                throw new ArgumentException("Output directory cannot be null or empty.", nameof(outputDirectory));
            }

            // CreateDirectory does nothing when the directory already exists, so no check is
            // needed first.
            Directory.CreateDirectory(outputDirectory);

            var outputPath = Path.Combine(outputDirectory, outputFileName);
            return await Task.Run(() =>
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    using (Document document = new Document(PageSize.A4, 25, 25, 25, 25))
                    {
                        using (PdfWriter writer = PdfWriter.GetInstance(document, ms))
                        {
                            document.Open();
                            using (StringReader sr = new StringReader(htmlContent))
                            {
                                XMLWorkerHelper.GetInstance().ParseXHtml(writer, document, sr);
                            }
                            document.Close();
                        }
                    }
                    // document.Close has already finished the PDF, and ToArray works even on a
                    // closed MemoryStream.
                    File.WriteAllBytes(outputPath, ms.ToArray());
                    return ms.ToArray();
                }
            }); 
        }

        /// <summary>
        /// Builds the output path, runs the MiLib conversion and reads the file back. With
        /// outPutPath, the file is documentTitle inside that folder under the working directory (an
        /// absolute outPutPath is used as is). Without it, the file gets a random GUID name with
        /// .pdf in the working directory itself.
        /// </summary>
        private async Task<byte[]> ConvertWithMiLibPdfUtility(string url, string documentTitle, string outPutPath = "", string orientation = "Landscape", string pageSize = "A4") {

            string logMessagePrefix = "Conversion:";

            string outputFilePath; 
            var currentDirectory =
                Directory.GetCurrentDirectory();            

            if (!string.IsNullOrWhiteSpace(outPutPath))
            {
                currentDirectory = Path.Combine(currentDirectory, outPutPath);
                if (!Directory.Exists(currentDirectory))
                {
                    Directory.CreateDirectory(currentDirectory);
                }
                outputFilePath = Path.Combine(
                currentDirectory, documentTitle);
            }
            else
            {
                outputFilePath = Path.Combine(
                currentDirectory, $"{Guid.NewGuid():N}.pdf");
            }

            // The margin-top stays at its default of "10". A true result means only that
            // PdfConvert did not throw.
            if (ConvertUrlToPdfWithMiLibPdfUtility(
                url, outputFilePath, documentTitle, orientation, pageSize: pageSize))
            {
                _logger.LogInformation($"{logMessagePrefix} Conversion successful");
                byte[] fileBytesArray = await File.ReadAllBytesAsync(outputFilePath);
                _logger.LogInformation($"{logMessagePrefix} FileBytes: {fileBytesArray.Length} after conversion");
                return fileBytesArray;
            }
            return Array.Empty<byte>();
        }
      
        /// <summary>
        /// Matches enum names ignoring case, so "landscape" gives Orientation.Landscape, while
        /// null, empty or an unknown name gives the default. A numeric string also parses, as
        /// Enum.TryParse allows.
        /// </summary>
        private static TEnum ParseEnumOrDefault<TEnum>(string? value, TEnum defaultValue) where TEnum : struct
        {
            return Enum.TryParse<TEnum>(value, ignoreCase: true, out var result)
                ? result
                : defaultValue;
        }

        /// <summary>
        /// A single object holding the HTML at 300 DPI, in colour, with JavaScript, images and
        /// local file access enabled.
        /// </summary>
        private static HtmlToPdfDocument CreateSingleDocument(PdfConverterRequest request, PaperKind paperSize, Orientation orientation)
        {
           
            return new HtmlToPdfDocument
            {
                GlobalSettings = new GlobalSettings
                {
                    PaperSize = (PechkinPaperSize)paperSize,
                    ColorMode = ColorMode.Color,
                    Orientation = orientation, 
                    DPI = 300  
                },
                Objects =
                {
                    new ObjectSettings
                    {
                        HtmlContent = request.HtmlContent,
                        WebSettings = new WebSettings
                        {
                            DefaultEncoding = "utf-8",
                            EnableJavascript = true,
                            LoadImages = true
                        },
                        LoadSettings = new LoadSettings
                        {
                            BlockLocalFileAccess = false
                        }
                    }
                }
                
            };
        }

        /// <summary>
        /// Same settings as CreateSingleDocument, but with two objects of the same HTML whose
        /// centred 9-point footers read Original and Duplicate.
        /// </summary>
        private static HtmlToPdfDocument CreateDuplicatedDocument(PdfConverterRequest request, PaperKind paperSize, Orientation orientation)
        {
            return new HtmlToPdfDocument
            {
                GlobalSettings = new GlobalSettings
                {
                    PaperSize = (PechkinPaperSize)paperSize,
                    ColorMode = ColorMode.Color,
                    Orientation = orientation, // Portrait or Landscape   
                    DPI = 300,
                },
                Objects =
                {
                    new ObjectSettings
                    {
                        HtmlContent = request.HtmlContent,
                        WebSettings = new WebSettings
                        {
                            DefaultEncoding = "utf-8",
                            EnableJavascript = true,
                            LoadImages = true
                        },
                        LoadSettings = new LoadSettings
                        {
                            BlockLocalFileAccess =false 
                        },
                        FooterSettings = new FooterSettings
                        {
                            FontSize = 9,
                            Line = false,
                            Center = "Original"
                        }
                    },
                    new ObjectSettings
                    {
                        HtmlContent = request.HtmlContent,
                        WebSettings = new WebSettings
                        {
                            DefaultEncoding = "utf-8",
                            EnableJavascript = true,
                            LoadImages = true
                        },
                        LoadSettings = new LoadSettings
                        {
                            BlockLocalFileAccess = false
                        },
                        FooterSettings = new FooterSettings
                        {
                            FontSize = 9,
                            Line = false,
                            Center = "Duplicate"
                        }
                    }
                }
            };
        }

        /// <summary>
        /// Places the PDF in a folder under the working directory. Every ".pdf" in the name is
        /// removed before one is appended, so "a.pdf" stays "a.pdf" but "x.pdf.bak" becomes
        /// "x.bak.pdf".
        /// </summary>
        private static void SetOutputFilePath(HtmlToPdfDocument doc, string outputFolderName, string outputFileName)
        {
            string outputDirectory = Path.Combine(Directory.GetCurrentDirectory(), outputFolderName);
            if (!Directory.Exists(outputDirectory))
            {
                Directory.CreateDirectory(outputDirectory);
            }
            string outputPath = Path.Combine(outputDirectory, $"{outputFileName.Replace(".pdf", "")}.pdf");
            doc.GlobalSettings.Out = outputPath;
        }
        /// <summary>
        /// Only absolute http and https addresses pass. A path such as C:\page.html parses as a
        /// file URI and is rejected, and a host name without a scheme fails to parse.
        /// </summary>
        public bool IsValidUrl(string url)
        {
            return Uri.TryCreate(url, UriKind.Absolute, out Uri? uriResult)
                   && (uriResult.Scheme == Uri.UriSchemeHttp || uriResult.Scheme == Uri.UriSchemeHttps);
        }
        /// <summary>
        /// Accepts any absolute scheme but rejects strings Uri treats as badly escaped, such as one
        /// containing an unescaped space.
        /// </summary>
        public bool IsWellFormedUrl(string url)
        {
            return Uri.IsWellFormedUriString(url, UriKind.Absolute);
        }

        /// <summary>
        /// Hands content to PdfConvert as an address when IsValidUrl accepts it and as markup
        /// otherwise, writing to the path in filename. Blank options are left out of ExtraParams so
        /// the tool's defaults apply.
        /// </summary>
        public bool ConvertUrlToPdfWithMiLibPdfUtility(string content, string filename, string documentTitle, string orientation = "Landscape", string marginTop = "10", string pageSize = "A4")
        {
            try
            {

                var extraParams = new Dictionary<string, string>();

                if (!string.IsNullOrWhiteSpace(orientation))
                {
                    extraParams.Add("orientation", orientation);
                }

                if (!string.IsNullOrWhiteSpace(marginTop))
                {
                    extraParams.Add("margin-top", marginTop);
                }

                if (!string.IsNullOrWhiteSpace(pageSize))
                {
                    extraParams.Add("page-size", pageSize);
                }

                if (!string.IsNullOrWhiteSpace(documentTitle))
                {
                    // The title is percent-escaped, so "Receipt 1" is sent as "Receipt%201".
                    extraParams.Add("title", Uri.EscapeDataString(documentTitle));
                }
                _logger.LogDebug("Pdf Generation URL: " + content);

                // PdfConvert.Environment is static, so this setting is shared by every conversion
                // in the process.
                PdfConvert.Environment.Debug = false;
                var doc = new MiLib.PdfUtility.PdfDocument();

                if (IsValidUrl(content))
                {
                    doc.Url = content;
                    doc.ExtraParams = extraParams;
                }
                else
                {
                    doc.Html = content;
                    doc.ExtraParams = extraParams;
                }

                PdfConvert.ConvertHtmlToPdf(doc, new PdfOutput()
                {
                    OutputFilePath = filename
                });
                return true;
            }
            catch (Exception ex)
            {
                // Failures come back as false, which makes ConvertWithMiLibPdfUtility return an
                // empty array and ToPdf move on to DinkToPdf.
                _logger.LogCritical($"Error when trying to convert URL {content} to PDF in the {nameof(ConvertUrlToPdfWithMiLibPdfUtility)} Class - {ex.Message}");
                return false;
            }
        }

    }
}
