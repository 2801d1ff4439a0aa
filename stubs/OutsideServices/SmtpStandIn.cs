// Stand-in SMTP server (SmtpServer package) for the API's receipt mail: accepts AUTH from any user
// and saves each message, attachments included, as an .eml file in Smtp:MailFolder.
using System.Buffers;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.Protocol;
using SmtpServer.Storage;

namespace OutsideServices;

public sealed class SmtpStandIn(IConfiguration configuration, ILogger<SmtpStandIn> logger) : BackgroundService
{
    protected override Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var port = configuration.GetValue("Smtp:Port", 2525);
        var folder = Directory.CreateDirectory(configuration["Smtp:MailFolder"] ?? "mail").FullName;
        var options = new SmtpServerOptionsBuilder()
            .ServerName("localhost")
            .Endpoint(endpoint => endpoint.Port(port).AllowUnsecureAuthentication(true).AuthenticationRequired(false))
            .Build();
        var services = new SmtpServer.ComponentModel.ServiceProvider();
        services.Add(new FolderMessageStore(folder));
        services.Add(new AnyUserAuthenticator());

        logger.LogInformation("SMTP on port {Port}, saving mail to {Folder}", port, folder);
        return new SmtpServer.SmtpServer(options, services).StartAsync(stoppingToken);
    }

    private sealed class FolderMessageStore(string folder) : MessageStore
    {
        public override async Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction,
            ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
        {
            var file = Path.Combine(folder, $"{DateTime.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}.eml");
            await File.WriteAllBytesAsync(file, buffer.ToArray(), cancellationToken);
            return SmtpResponse.Ok;
        }
    }

    private sealed class AnyUserAuthenticator : IUserAuthenticator
    {
        public Task<bool> AuthenticateAsync(ISessionContext context, string user, string password, CancellationToken cancellationToken) =>
            Task.FromResult(true);
    }
}
