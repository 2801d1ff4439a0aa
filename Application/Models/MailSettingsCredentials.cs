/*
 * SMTP sender, server and login settings, plus DevelopmentEmail, the address that HandleException
 * mails exceptions to; unset strings stay empty and an unset port stays 0.
 */
namespace Application.Models
{
    /// <summary>
    /// Bound from the MailSettingsCredentials configuration section.
    /// </summary>
    public class MailSettingsCredentials
    {
        public string EmailFrom { get; set; } = string.Empty;
        public string SenderDisplayName { get; set; } = string.Empty;
        public string SmtpHost { get; set; } = string.Empty;
        public int SmtpPort { get; set; }
        public string SmtpUser { get; set; } = string.Empty;
        public string SmtpPass { get; set; } = string.Empty;
        public string DevelopmentEmail { get; set; } = string.Empty;
    }
}
