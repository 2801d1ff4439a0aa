// Stand-in for MiLib.PdfUtility, which no registry serves: only the members Application's PdfService
// calls. It runs Debian's wkhtmltopdf on the document's URL or HTML with the document's extra params.
using WkHtmlToPdfUtility;

namespace MiLib.PdfUtility;

public class PdfConvertEnvironment
{
    /// <summary>
    /// When true, wkhtmltopdf's messages are written to the console.
    /// </summary>
    public bool Debug { get; set; }
}

public class PdfDocument
{
    public string? Url { get; set; }
    public string? Html { get; set; }
    /// <summary>
    /// Each entry becomes "--key value" on the wkhtmltopdf command line.
    /// </summary>
    public Dictionary<string, string> ExtraParams { get; set; } = new();
}

public class PdfOutput
{
    public string OutputFilePath { get; set; } = string.Empty;
}

public static class PdfConvert
{
    public static PdfConvertEnvironment Environment { get; } = new();

    /// <summary>
    /// Writes the PDF to the output path; throws when wkhtmltopdf fails.
    /// </summary>
    public static void ConvertHtmlToPdf(PdfDocument document, PdfOutput output)
    {
        var arguments = new List<string> { "--quiet" };
        foreach (var (key, value) in document.ExtraParams)
        {
            arguments.Add("--" + key);
            if (!string.IsNullOrEmpty(value))
            {
                arguments.Add(value);
            }
        }
        arguments.Add(string.IsNullOrWhiteSpace(document.Url) ? "-" : document.Url);
        arguments.Add(output.OutputFilePath);

        var (exitCode, standardError) = WkHtmlToPdfProcess.Run("wkhtmltopdf", arguments,
            string.IsNullOrWhiteSpace(document.Url) ? document.Html ?? string.Empty : null, TimeSpan.FromSeconds(60));
        if (Environment.Debug)
        {
            Console.WriteLine(standardError);
        }
        if (exitCode != 0 || !File.Exists(output.OutputFilePath))
        {
            throw new InvalidOperationException($"wkhtmltopdf exited with {exitCode}: {standardError}");
        }
    }
}
