// Stand-in for WkHtmlToPdfUtility, which no registry serves: the options, converter and
// registration that Infrastructure and Application's PdfService use. The converter runs the
// configured wkhtmltopdf executable.
using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using WkHtmlToPdfUtility.Abstractions;
using WkHtmlToPdfUtility.Converter;
using WkHtmlToPdfUtility.Models;

namespace WkHtmlToPdfUtility
{
    public class WkHtmlToPdfOptions
    {
        public string ExecutablePath { get; set; } = "wkhtmltopdf";
        public int TimeoutSeconds { get; set; } = 60;
        public string TempDirectory { get; set; } = Path.GetTempPath();
        /// <summary>
        /// Used when a conversion is given no options of its own.
        /// </summary>
        public PdfOptions DefaultPdfOptions { get; set; } = new();
    }
}

namespace WkHtmlToPdfUtility.Models
{
    public class PdfOptions
    {
        public string? PageSize { get; set; }
        public string? Orientation { get; set; }
        public bool EnableLocalFileAccess { get; set; }
        public bool PrintMediaType { get; set; }
        /// <summary>
        /// Further wkhtmltopdf options by name; an empty value gives the bare option.
        /// </summary>
        public Dictionary<string, string> CustomOptions { get; set; } = new();
    }

    public class PdfConversionResult
    {
        public bool Success { get; set; }
        public byte[] PdfData { get; set; } = [];
        public string? ErrorMessage { get; set; }
        public string? StandardError { get; set; }
        public TimeSpan ExecutionTime { get; set; }
    }
}

namespace WkHtmlToPdfUtility.Abstractions
{
    public interface IWkHtmlToPdfConverter
    {
        Task<PdfConversionResult> ConvertUrlToPdfAsync(string url, PdfOptions? options = null);
        Task<PdfConversionResult> ConvertHtmlToPdfAsync(string html, PdfOptions? options = null);
        Task<PdfConversionResult> ConvertHtmlFileToPdfAsync(string htmlFilePath, PdfOptions? options = null);
    }
}

namespace WkHtmlToPdfUtility.Converter
{
    public class WkHtmlToPdfConverter : IWkHtmlToPdfConverter
    {
        private readonly WkHtmlToPdfOptions _options;

        public WkHtmlToPdfConverter(IOptions<WkHtmlToPdfOptions> options)
        {
            _options = options.Value;
        }

        public Task<PdfConversionResult> ConvertUrlToPdfAsync(string url, PdfOptions? options = null) =>
            ConvertAsync(url, null, options);

        public Task<PdfConversionResult> ConvertHtmlToPdfAsync(string html, PdfOptions? options = null) =>
            ConvertAsync("-", html, options);

        public Task<PdfConversionResult> ConvertHtmlFileToPdfAsync(string htmlFilePath, PdfOptions? options = null) =>
            ConvertAsync(htmlFilePath, null, options);

        private async Task<PdfConversionResult> ConvertAsync(string input, string? html, PdfOptions? options)
        {
            options ??= _options.DefaultPdfOptions;
            var arguments = new List<string> { "--quiet" };
            if (!string.IsNullOrEmpty(options.PageSize))
            {
                arguments.AddRange(["--page-size", options.PageSize]);
            }
            if (!string.IsNullOrEmpty(options.Orientation))
            {
                arguments.AddRange(["--orientation", options.Orientation]);
            }
            if (options.EnableLocalFileAccess)
            {
                arguments.Add("--enable-local-file-access");
            }
            if (options.PrintMediaType)
            {
                arguments.Add("--print-media-type");
            }
            foreach (var (name, value) in options.CustomOptions)
            {
                arguments.Add("--" + name);
                if (!string.IsNullOrEmpty(value))
                {
                    arguments.Add(value);
                }
            }

            var output = Path.Combine(_options.TempDirectory, $"{Guid.NewGuid():N}.pdf");
            arguments.AddRange([input, output]);
            var stopwatch = Stopwatch.StartNew();
            try
            {
                var (exitCode, standardError) = await WkHtmlToPdfProcess.RunAsync(_options.ExecutablePath, arguments, html,
                    TimeSpan.FromSeconds(_options.TimeoutSeconds));
                var success = exitCode == 0 && File.Exists(output);
                return new PdfConversionResult
                {
                    Success = success,
                    PdfData = success ? await File.ReadAllBytesAsync(output) : [],
                    ErrorMessage = success ? null : $"wkhtmltopdf exited with {exitCode}",
                    StandardError = standardError,
                    ExecutionTime = stopwatch.Elapsed
                };
            }
            catch (Exception ex)
            {
                return new PdfConversionResult { ErrorMessage = ex.Message, ExecutionTime = stopwatch.Elapsed };
            }
            finally
            {
                File.Delete(output);
            }
        }
    }
}

namespace WkHtmlToPdfUtility.DependencyExtentions
{
    public static class ServiceCollectionExtensions
    {
        public static IServiceCollection AddWkHtmlToPdf(this IServiceCollection services, Action<WkHtmlToPdfOptions> configure)
        {
            services.Configure(configure);
            services.AddSingleton<IWkHtmlToPdfConverter, WkHtmlToPdfConverter>();
            return services;
        }
    }
}
