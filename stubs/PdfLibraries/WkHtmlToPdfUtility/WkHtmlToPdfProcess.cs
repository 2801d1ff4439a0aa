// Stand-in support: runs the wkhtmltopdf program for the PDF library stand-ins in this project.
using System.Diagnostics;

namespace WkHtmlToPdfUtility;

internal static class WkHtmlToPdfProcess
{
    /// <summary>
    /// Runs the executable with the arguments, writing html (when given) to its standard input, and
    /// returns its exit code and standard error. Throws TimeoutException when it runs too long.
    /// </summary>
    public static async Task<(int ExitCode, string StandardError)> RunAsync(string executable,
        IEnumerable<string> arguments, string? html, TimeSpan timeout)
    {
        var startInfo = new ProcessStartInfo(executable)
        {
            RedirectStandardInput = true,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            UseShellExecute = false
        };
        foreach (var argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        using var process = Process.Start(startInfo)
            ?? throw new InvalidOperationException($"Unable to start {executable}.");
        var standardError = process.StandardError.ReadToEndAsync();
        var standardOutput = process.StandardOutput.ReadToEndAsync();
        if (html is not null)
        {
            await process.StandardInput.WriteAsync(html);
        }
        process.StandardInput.Close();

        using var cancellation = new CancellationTokenSource(timeout);
        try
        {
            await process.WaitForExitAsync(cancellation.Token);
        }
        catch (OperationCanceledException)
        {
            process.Kill(entireProcessTree: true);
            throw new TimeoutException($"{executable} did not finish within {timeout.TotalSeconds:F0} s.");
        }
        await standardOutput;
        return (process.ExitCode, await standardError);
    }

    public static (int ExitCode, string StandardError) Run(string executable, IEnumerable<string> arguments,
        string? html, TimeSpan timeout) => RunAsync(executable, arguments, html, timeout).GetAwaiter().GetResult();
}
