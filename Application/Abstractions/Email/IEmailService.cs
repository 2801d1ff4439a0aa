namespace Application.Abstractions.Email
{
    public interface IEmailService
    {
        /// <summary>
        /// Sends an HTML message with the files at the given paths attached; false when it could not.
        /// </summary>
        Task<bool> SendEmailsAsync(string receiverAddress, string subject, string message, List<string> attachments = null!);
    }
}
