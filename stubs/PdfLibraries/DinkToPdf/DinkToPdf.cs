// Stand-in for DinkToPdf, which no registry serves: the settings types and IConverter that
// Application's PdfService uses. Convert runs Debian's wkhtmltopdf, one page object per
// ObjectSettings.
using DinkToPdf.Contracts;
using WkHtmlToPdfUtility;

namespace DinkToPdf
{
    /// <summary>
    /// Only A4 exists here, whereas DinkToPdf's PaperKind lists many paper sizes.
    /// </summary>
    public enum PaperKind
    {
        A4
    }

    public enum Orientation
    {
        Portrait,
        Landscape
    }

    /// <summary>
    /// Only Color exists, and Convert never reads ColorMode, so it has no effect here; DinkToPdf
    /// also offers Grayscale and passes the mode to wkhtmltopdf.
    /// </summary>
    public enum ColorMode
    {
        Color
    }

    /// <summary>
    /// A paper size by its wkhtmltopdf name.
    /// </summary>
    public class PechkinPaperSize
    {
        public PechkinPaperSize(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public static explicit operator PechkinPaperSize(PaperKind paperKind) => new(paperKind.ToString());
    }

    public class GlobalSettings
    {
        public PechkinPaperSize? PaperSize { get; set; }
        public ColorMode ColorMode { get; set; }
        public Orientation Orientation { get; set; }
        public int? DPI { get; set; }
        /// <summary>
        /// Where the PDF is written; a temporary file when not set.
        /// </summary>
        public string? Out { get; set; }
    }

    public class WebSettings
    {
        public string? DefaultEncoding { get; set; }
        public bool EnableJavascript { get; set; }
        public bool LoadImages { get; set; }
    }

    public class LoadSettings
    {
        public bool BlockLocalFileAccess { get; set; }
    }

    public class FooterSettings
    {
        public int? FontSize { get; set; }
        public bool Line { get; set; }
        public string? Center { get; set; }
    }

    public class ObjectSettings
    {
        public string? HtmlContent { get; set; }
        public WebSettings WebSettings { get; set; } = new();
        public LoadSettings LoadSettings { get; set; } = new();
        public FooterSettings? FooterSettings { get; set; }
    }

    public class HtmlToPdfDocument
    {
        public GlobalSettings GlobalSettings { get; set; } = new();
        public List<ObjectSettings> Objects { get; } = new();
    }

    /// <summary>
    /// Converts with the wkhtmltopdf program on the PATH.
    /// </summary>
    public class CommandLineConverter : IConverter
    {
        public byte[] Convert(HtmlToPdfDocument document)
        {
            var global = document.GlobalSettings;
            var arguments = new List<string> { "--quiet", "--orientation", global.Orientation.ToString() };
            if (global.PaperSize is not null)
            {
                arguments.AddRange(["--page-size", global.PaperSize.Name]);
            }
            if (global.DPI is not null)
            {
                arguments.AddRange(["--dpi", global.DPI.Value.ToString()]);
            }

            var pageFiles = new List<string>();
            try
            {
                foreach (var settings in document.Objects)
                {
                    var pageFile = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid():N}.html");
                    File.WriteAllText(pageFile, settings.HtmlContent ?? string.Empty);
                    pageFiles.Add(pageFile);
                    arguments.AddRange(["page", pageFile]);
                    if (!string.IsNullOrEmpty(settings.WebSettings.DefaultEncoding))
                    {
                        arguments.AddRange(["--encoding", settings.WebSettings.DefaultEncoding]);
                    }
                    arguments.Add(settings.WebSettings.EnableJavascript ? "--enable-javascript" : "--disable-javascript");
                    arguments.Add(settings.WebSettings.LoadImages ? "--images" : "--no-images");
                    arguments.Add(settings.LoadSettings.BlockLocalFileAccess ? "--disable-local-file-access" : "--enable-local-file-access");
                    if (settings.FooterSettings is { } footer)
                    {
                        arguments.Add(footer.Line ? "--footer-line" : "--no-footer-line");
                        if (footer.FontSize is not null)
                        {
                            arguments.AddRange(["--footer-font-size", footer.FontSize.Value.ToString()]);
                        }
                        if (!string.IsNullOrEmpty(footer.Center))
                        {
                            arguments.AddRange(["--footer-center", footer.Center]);
                        }
                    }
                }

                var output = global.Out ?? Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid():N}.pdf");
                arguments.Add(output);
                var (exitCode, standardError) = WkHtmlToPdfProcess.Run("wkhtmltopdf", arguments, null, TimeSpan.FromSeconds(60));
                if (exitCode != 0 || !File.Exists(output))
                {
                    throw new InvalidOperationException($"wkhtmltopdf exited with {exitCode}: {standardError}");
                }
                var pdf = File.ReadAllBytes(output);
                if (global.Out is null)
                {
                    File.Delete(output);
                }
                return pdf;
            }
            finally
            {
                pageFiles.ForEach(File.Delete);
            }
        }
    }
}

namespace DinkToPdf.Contracts
{
    public interface IConverter
    {
        byte[] Convert(HtmlToPdfDocument document);
    }
}
