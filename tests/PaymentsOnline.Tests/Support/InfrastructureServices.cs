using Application;
using Infrastructure;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace PaymentsOnline.Tests.Support;

/// <summary>
/// The services AddApplication and AddInfrastructure register, over a test database.
/// </summary>
public static class InfrastructureServices
{
    public static ServiceProvider Build(PaymentsDatabase database)
    {
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["ConnectionStrings:Database"] = database.ConnectionString,
                ["AppSettings:MerchantCode"] = "DEMO",
                ["AppSettings:PaymentProviderCode"] = "ELVX1",
                ["AppSettings:ReceiptPrefixValue"] = "RCP",
                ["AppSettings:ElvelixBaseUrl"] = "http://localhost:1/",
                ["AppSettings:PaymentCollectionServiceBaseUrl"] = "http://localhost:1/",
                ["AppSettings:AssesmentRepositoryServiceBaseUrl"] = "http://localhost:1/",
                ["AppSettings:BarcodeServiceBaseUrl"] = "http://localhost:1/",
                ["MailSettingsCredentials:SmtpHost"] = "localhost",
                ["MailSettingsCredentials:SmtpPort"] = "25",
                ["WkHtmlToPdf:ExecutablePath"] = "wkhtmltopdf"
            })
            .Build();

        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton<IConfiguration>(configuration);
        services.AddApplication();
        services.AddInfrastructure(configuration);
        return services.BuildServiceProvider();
    }
}
