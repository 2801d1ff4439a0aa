/*
 * One outgoing mail: sender, recipient, subject, body and optional uploaded attachments; the
 * strings default to empty, not null.
 */
using Microsoft.AspNetCore.Http;

namespace Application.Models
{
    public class EmailRequest
    {
        public string From { get; set; } = string.Empty;
        public string To { get; set; } = string.Empty;
        public string Subject { get; set; } = string.Empty;
        public string Body { get; set; } = string.Empty;
        public List<IFormFile>? Files { get; set; }
    }
}
