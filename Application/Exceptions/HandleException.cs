/*
 * Mails the full text of a caught exception to the development address in the mail settings, with
 * the exception type name in the subject. The text is HTML-encoded inside a pre block. A failure
 * to send is logged and not rethrown, so reporting an error never raises a second exception to the
 * caller.
 */
using Application.Abstractions.Email;
using Application.Models;
using Domain.Abstractions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Application.Exceptions
{
    /// <summary>
    /// Mails an exception to the development address of the mail settings.
    /// </summary>
    public class HandleException : IHandleException
    {
        private readonly IEmailService _emailService;
        private readonly MailSettingsCredentials _mailSettings;
        private readonly ILogger<HandleException> _logger;

        public HandleException(IEmailService emailService, IOptions<MailSettingsCredentials> mailSettings, ILogger<HandleException> logger)
        {
            _emailService = emailService;
            _mailSettings = mailSettings.Value;
            _logger = logger;
        }

        public async Task SendExceptionAsEmailAsync(Exception exception)
        {
            try
            {
                await _emailService.SendEmailsAsync(_mailSettings.DevelopmentEmail,
                    $"Payments Online exception: {exception.GetType().Name}",
                    $"<pre>{System.Net.WebUtility.HtmlEncode(exception.ToString())}</pre>");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unable to mail the exception {Exception}", exception.Message);
            }
        }
    }
}
