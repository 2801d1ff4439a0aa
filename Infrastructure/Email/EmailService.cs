/*
 * Sends email in several independent ways, all driven by the mail settings captured at
 * construction. SendHtmlAttachmentAsync takes a FluentEmail builder from a fresh DI scope and
 * sends one of three shapes: an HTML template with an attachment, a bare attachment, or a
 * plain-text body. SendEmailsAsync builds a MimeKit message and sends it over MailKit SMTP, trying
 * up to three times and returning whether any attempt succeeded. The methods in the region either
 * post through System.Net.Mail or compose a multipart MIME message from uploaded form files and
 * send it synchronously. No method depends on another having run first.
 */
using Application.Abstractions.Email;
using Application.Models;
using Dapper;
using FluentEmail.Core;
using MailKit;
using MailKit.Net.Smtp;
using MailKit.Security;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MimeKit;
using System.Net.Mail;
using WkHtmlToPdfUtility;
using WkHtmlToPdfUtility.Converter;


namespace Infrastructure.Email;

internal sealed class EmailService : IEmailService
{
    /// <summary>
    /// Read once through IOptions.Value at construction, so every send made by this instance uses
    /// the host, port, sender and credentials captured then.
    /// </summary>
    private readonly MailSettingsCredentials _mailSettings;
    private readonly ILogger<EmailService> _logger;
    private readonly HtmlRenderer _htmlRenderer;
    /// <summary>
    /// Used only to open a new scope on each SendHtmlAttachmentAsync call.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;

    public EmailService(
        IOptions<MailSettingsCredentials> mailSettings,
        ILogger<EmailService> logger,
        IServiceProvider serviceProvider,
        HtmlRenderer htmlRenderer)
    {
        _mailSettings = mailSettings.Value;
        _logger = logger;
        _serviceProvider = serviceProvider;
        _htmlRenderer = htmlRenderer;
    }

    public Task SendAsync(Application.Models.Email recipient, string subject, string body)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns the sender's Successful flag, or false after logging when anything inside the try
    /// throws. The branch depends on which of attachmentFullPath and mailBody are non-empty.
    /// mailBody is a template file name in the first branch and literal text in the last.
    /// </summary>
    public async Task<bool> SendHtmlAttachmentAsync(string recipientEmail, string recipientName, string subject, string attachmentFullPath = null,
         string mailBody = null,
         DynamicParameters dynamicParameters = null,
         string attachmentName = null, string contentType = "application/pdf",
         string fileExtention = "pdf", CancellationToken cancellationToken = default)
    {
        try
        {
            // Resolve a scoped IFluentEmail instance from the service
            // provider.
            using var scope = _serviceProvider.CreateScope();
            // The scope, and anything it created, is disposed when the method returns, so the
            // builder is used only within this call.
            var email = scope.ServiceProvider.GetRequiredService<IFluentEmail>();

            var sendResponse = false;

            // When both values are present, attachmentFullPath is taken as a ready path, while
            // mailBody names a file under HtmlTemplates in the working directory. For example,
            // mailBody "receipt.html" resolves to {cwd}/HtmlTemplates/receipt.html.
            if (!string.IsNullOrEmpty(attachmentFullPath) && !string.IsNullOrEmpty(mailBody))
            {
                var directory = Directory.GetCurrentDirectory();

                var path = Path.Combine(directory, "HtmlTemplates", mailBody);

                // The subject gets a greeting prefix: recipientName "Customer" and subject
                // "Invoice" give "Hello, Customer. Invoice". The template model carries four
                // strings read from dynamicParameters by name, and all four are null when no
                // parameters are passed.
                sendResponse = (await email.To(recipientEmail, recipientName)
                .Subject("Hello, " + recipientName + ". " + subject)
                .AttachFromFilename(attachmentFullPath ?? "",
                        contentType,
                        attachmentName).UsingTemplateFromFile(path ??
                            "",
                            new
                            {
                                Name = dynamicParameters?.Get<string>("Name"),
                                StateLogo = dynamicParameters?.Get<string>("StateLogo"),
                                DocumentTitle = dynamicParameters?.Get<string>("DocumentTitle"),
                                CompanyCredit = dynamicParameters?.Get<string>("CompanyCredit")
                            }).SendAsync(cancellationToken)).Successful;

            }
            else if (!string.IsNullOrEmpty(attachmentFullPath) && string.IsNullOrEmpty(mailBody))
            {
                // When only an attachment is given, attachmentFullPath is a relative stem joined
                // to the working directory with fileExtention. So "docs/INV1" with "pdf" gives
                // {cwd}/docs/INV1.pdf, and the message carries no body.
                var directory = Directory.GetCurrentDirectory();

                sendResponse = (await email.To(recipientEmail, recipientName).Subject("Hello, " + recipientName + ". " + subject)
                 .AttachFromFilename($"{directory}/{attachmentFullPath}.{fileExtention}",
                                                        contentType,
                                                        attachmentName).SendAsync()).Successful;
            }
            else
            {
                // Reached whenever attachmentFullPath is empty, whatever mailBody holds. mailBody
                // is then sent as the plain-text alternative.
                sendResponse = (await email.To(recipientEmail, recipientName).Subject("Hello, " + recipientName + ". " + subject)
                    .PlaintextAlternativeBody(mailBody).SendAsync()).Successful;
            }

            return sendResponse;
        }
        catch (Exception ex)
        {
            _logger.LogCritical(ex, "Failed to send email notification: {Method}", nameof(SendHtmlAttachmentAsync));

            return false;
        }
    }

    public async Task<bool> SendEmailsAsync(string receiverAddress, string subject, string message, List<string> attachments = null)
    {
        // Whitespace-only addresses are rejected as well. The throw happens before the retry loop,
        // so it reaches the caller instead of becoming a false result.
        if (string.IsNullOrWhiteSpace(receiverAddress))
        {
            throw new ArgumentNullException(nameof(receiverAddress));
        }

        bool mailSent = false;
        // Three attempts with a fixed 2000 ms pause between them. A failure on attempt one or two
        // waits two seconds; a failure on the third returns false at once, so a fully failed call
        // waits four seconds on top of the attempts themselves.
        int retryCount = 3;
        int delay = 2000;
        int attempt = 0;

        while (attempt < retryCount)
        {
            try
            {
                // The protocol log is appended to smtp-log.txt in the working directory on every
                // attempt, and it includes the full SMTP dialogue. Opening it is part of the
                // attempt, so a log another send holds open fails this attempt, not the call.
                using (var protocolLogger = new ProtocolLogger("smtp-log.txt", true))
                using (var client = new MailKit.Net.Smtp.SmtpClient(protocolLogger))
                {
                    // The message, including the attachment file reads, is rebuilt on every
                    // attempt. A receiver address that MailboxAddress.Parse rejects therefore
                    // throws inside the try and uses up all three attempts.
                    var emailMessage = new MimeMessage();
                    emailMessage.From.Add(new MailboxAddress(_mailSettings.SenderDisplayName, _mailSettings.EmailFrom));
                    emailMessage.To.Add(MailboxAddress.Parse(receiverAddress));
                    emailMessage.Subject = subject;

                    var bodyBuilder = new BodyBuilder
                    {
                        HtmlBody = message
                    };

                    if (attachments != null)
                    {
                        foreach (var attachmentPath in attachments)
                        {
                            // Empty paths and files that don't exist are skipped without a log
                            // entry, so the mail still goes out without them. The attachment is
                            // named after the file alone, without its directory.
                            if (!string.IsNullOrEmpty(attachmentPath) && System.IO.File.Exists(attachmentPath))
                            {
                                using (var stream = new MemoryStream(await System.IO.File.ReadAllBytesAsync(attachmentPath)))
                                {
                                    bodyBuilder.Attachments.Add(Path.GetFileName(attachmentPath), stream);
                                }
                            }
                        }
                    }

                    emailMessage.Body = bodyBuilder.ToMessageBody();

                    // Port 465 uses TLS from the first byte, 587 upgrades the connection with
                    // STARTTLS, and any other port is left to MailKit's Auto choice.
                    SecureSocketOptions options = _mailSettings.SmtpPort switch
                    {
                        465 => SecureSocketOptions.SslOnConnect,
                        587 => SecureSocketOptions.StartTls,
                        _ => SecureSocketOptions.Auto
                    };

                    // Connect to SMTP server
                    await client.ConnectAsync(_mailSettings.SmtpHost, _mailSettings.SmtpPort, options);

                    // Authentication
                    client.AuthenticationMechanisms.Remove("XOAUTH2");
                    // Removing XOAUTH2 above keeps MailKit from choosing it for this user-name and
                    // password login.
                    await client.AuthenticateAsync(_mailSettings.SmtpUser, _mailSettings.SmtpPass);

                    // Send email
                    await client.SendAsync(emailMessage);

                    // Disconnect
                    await client.DisconnectAsync(true);
                    // Success sets the flag and breaks before attempt++ runs, so the loop ends and
                    // the method returns true.
                    mailSent = true;
                    break;
                }
            }
            catch (Exception ex)
            {
                _logger.LogCritical(ex, $"Failed to send email. Attempt {attempt + 1} of {retryCount}.");
                mailSent = false;
                // The pause is skipped after the last attempt, so the method returns false without
                // waiting.
                if (attempt < retryCount - 1)
                {
                    await Task.Delay(delay);
                }
            }

            attempt++;
        }

        // False means every attempt threw. Each exception was only logged, never rethrown.
        return mailSent;
    }

    #region Not using for now

    /// <summary>
    /// Errors are logged as critical and swallowed, so the returned task completes normally even
    /// when nothing was sent.
    /// </summary>
    public async Task SendExceptionAsEmailAsync(Application.Models.Email recipient, string subject, string body)
    {
        try
        {
            using var smtpClient = new System.Net.Mail.SmtpClient(_mailSettings.SmtpHost, _mailSettings.SmtpPort);

            // A null recipient, or one whose Value is blank, falls back to DevelopmentEmail from
            // the settings.
            var recipientAddress = string.IsNullOrWhiteSpace(recipient?.Value)
                ? _mailSettings.DevelopmentEmail
                : recipient.Value;

            // A null subject gets the default text. A non-null body, even an empty one, is marked
            // as HTML; a null body is sent as plain text.
            var mailMessage = new MailMessage
            {
                From = new MailAddress(_mailSettings.EmailFrom),
                Subject = subject ?? "A concurrency or unhandled error occurred",
                Body = body,
                IsBodyHtml = body != null
            };

            mailMessage.To.Add(recipientAddress);

            await smtpClient.SendMailAsync(mailMessage);
        }
        catch (Exception ex)
        {
            _logger.LogCritical(ex, "Failed to send email notification: {Method}", nameof(SendExceptionAsEmailAsync));
        }
    }

    /// <summary>
    /// The method is not async, so a null request or any SMTP failure inside Send throws straight
    /// out of the call instead of arriving as a faulted task. A normal return means the message has
    /// already been sent.
    /// </summary>
    public Task SendAsync(EmailRequest emailRequest)
    {
        if (emailRequest is null)
        {
            throw new ArgumentNullException(nameof(emailRequest));
        }

        var email = CreateEmailMessage(emailRequest);

        Send(email);

        return Task.CompletedTask;
    }

    private void Send(MimeMessage emailMessage)
    {
        using var client = new MailKit.Net.Smtp.SmtpClient();
        try
        {
            // Passing true asks MailKit for SSL from the start of the connection whatever SmtpPort
            // is, unlike the port-based choice in SendEmailsAsync.
            client.Connect(_mailSettings.SmtpHost, _mailSettings.SmtpPort, true);
            client.AuthenticationMechanisms.Remove("XOAUTH2");
            client.Authenticate(_mailSettings.SmtpUser, _mailSettings.SmtpPass);
            client.Send(emailMessage);
        }
        catch
        {
            throw;
        }
        finally
        {
            client.Disconnect(true);
            client.Dispose();
        }
    }

    private MimeMessage CreateEmailMessage(EmailRequest emailRequest)
    {
        if (emailRequest is null)
        {
            throw new ArgumentNullException(nameof(emailRequest));
        }

        var emailMessage = new MimeMessage();

        // The sender address comes from the request, while the display name comes from the
        // settings.
        emailMessage.From.Add(new MailboxAddress(_mailSettings.SenderDisplayName, emailRequest.From));

        emailMessage.To.Add(MailboxAddress.Parse(emailRequest.To));

        emailMessage.Subject = emailRequest.Subject;

        // Create the body part of the email
        var body = new TextPart(MimeKit.Text.TextFormat.Html)
        {
            Text = emailRequest.Body
        };

        // Create a multipart message to include the body and any attachments
        var multipart = new Multipart("mixed");

        // The HTML body is the first part of the multipart/mixed container, and attachments follow
        // in the order of Files. A null or empty Files leaves the body as the only part.
        multipart.Add(body);

        // Add attachments if any
        if (emailRequest.Files is not null && emailRequest.Files.Any())
        {
            foreach (var formFile in emailRequest.Files)
            {
                // Zero-length uploads are left out of the message.
                if (formFile.Length > 0)
                {
                    var stream = new MemoryStream();

                    formFile.CopyTo(stream);
                    // CopyTo leaves the position at the end, so rewinding makes the content read
                    // from the first byte.
                    stream.Position = 0;

                    // Create the attachment part
                    var attachment = new MimePart(formFile.ContentType)
                    {
                        Content = new MimeContent(stream),
                        ContentDisposition = new ContentDisposition(ContentDisposition.Attachment),
                        ContentTransferEncoding = ContentEncoding.Base64,
                        FileName = formFile.FileName
                    };

                    multipart.Add(attachment);
                }
            }
        }

        // Set the multipart message as the body of the email
        emailMessage.Body = multipart;

        return emailMessage;
    }
    #endregion
}
