/*
 * Static helpers for web text and files: URL-safe Base64 round trips of UTF-8 text, checks for
 * http(s) URLs and bare email addresses, stripping text to ASCII letters and digits, random digit
 * strings from the cryptographic generator, and file paths under a folder of the working
 * directory.
 */
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.WebUtilities;

namespace Application.Helpers
{
    public static class AppWebExtension
    {
        private const string ReceiptDirectoryName = "PdfReceiptGeneratedFiles";

        public static string Base64UrlEncode(string text)
        {
            return WebEncoders.Base64UrlEncode(Encoding.UTF8.GetBytes(text));
        }

        public static string? Base64UrlDecode(string text)
        {
            try
            {
                // Malformed Base64 makes the decoder throw FormatException, which becomes null
                // below; bytes that are not valid UTF-8 do not throw and come back with
                // replacement characters.
                return Encoding.UTF8.GetString(WebEncoders.Base64UrlDecode(text));
            }
            catch (FormatException)
            {
                return null;
            }
        }

        public static bool IsValidUrl(string url)
        {
            return Uri.TryCreate(url, UriKind.Absolute, out Uri? uriResult)
                   && (uriResult.Scheme == Uri.UriSchemeHttp || uriResult.Scheme == Uri.UriSchemeHttps);
        }

        public static bool IsValidEmail(this string email)
        {
            return MailAddress.TryCreate(email, out var address) && address.Address == email.Trim();
        }

        /// <summary>
        /// Keeps letters and digits only, e.g. "a.b@c.com" gives "abccom".
        /// </summary>
        public static string RemoveSpecialCharacters(this string text)
        {
            return Regex.Replace(text, "[^a-zA-Z0-9]", string.Empty);
        }

        /// <summary>
        /// Ten random digits, e.g. "0481305927".
        /// </summary>
        public static string GetDigitRandomNumbers()
        {
            // Each of the ten digits is drawn separately from 0 to 9, so leading zeros are kept.
            return string.Concat(Enumerable.Range(0, 10).Select(_ => RandomNumberGenerator.GetInt32(10)));
        }

        /// <summary>
        /// Creates the folder (PdfReceiptGeneratedFiles unless another is named) under the working
        /// directory and returns the path of the file in it.
        /// </summary>
        public static string CreateCustomDirectory(this string fileName, string? directoryName = null)
        {
            var directory = Path.Combine(Directory.GetCurrentDirectory(), directoryName ?? ReceiptDirectoryName);
            Directory.CreateDirectory(directory);
            return Path.Combine(directory, fileName);
        }

        public static bool DoesFileExist(this string directory, string fileName)
        {
            return File.Exists(Path.Combine(directory, fileName));
        }
    }
}
