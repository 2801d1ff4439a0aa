/*
 * Builds a service provider from the application and infrastructure registrations over a test
 * database, and seeds transaction logs through those services. Build layers caller settings over
 * fixed defaults before registering anything. SaveLogAsync takes a reference number from the
 * repository, adds a log under it, and commits it through the unit of work resolved from the same
 * scope.
 */
using Application;
using Domain.Abstractions;
using Domain.Entities.PaymentTransactionsLog;
using Infrastructure;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace PaymentsOnline.Tests.Support;

/// <summary>
/// The services AddApplication and AddInfrastructure register, over a test database.
/// </summary>
public static class InfrastructureServices
{
    /// <summary>
    /// The settings given replace the test's own.
    /// </summary>
    public static ServiceProvider Build(PaymentsDatabase database, Dictionary<string, string?>? settings = null)
    {
        // The second in-memory source is added after these defaults, so any key in settings
        // replaces the same key here; a null settings adds an empty collection and leaves the
        // defaults as they are.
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
                ["AppSettings:InitialSemaphoreCount"] = "1",
                ["AppSettings:MaxSemaphoreCount"] = "1",
                ["MailSettingsCredentials:SmtpHost"] = "localhost",
                ["MailSettingsCredentials:SmtpPort"] = "25",
                ["WkHtmlToPdf:ExecutablePath"] = "wkhtmltopdf"
            })
            .AddInMemoryCollection(settings ?? [])
            .Build();

        var services = new ServiceCollection();
        services.AddLogging();
        // The built configuration is registered as the IConfiguration instance, so services that
        // ask for IConfiguration get these same values; AddLogging supplies the logger types they
        // may need.
        services.AddSingleton<IConfiguration>(configuration);
        services.AddApplication();
        services.AddInfrastructure(configuration);
        return services.BuildServiceProvider();
    }

    /// <summary>
    /// Saves a pending 1,500.00 log under a new reference from the procedure, and answers the reference.
    /// </summary>
    public static async Task<string> SaveLogAsync(this IServiceProvider services, string email = "payer@example.com", DateTime? created = null)
    {
        using var scope = services.CreateScope();
        var repository = scope.ServiceProvider.GetRequiredService<ITransactionLogRepository>();
        // Only the reference is kept; the other two tuple items the repository returns are
        // discarded.
        var (reference, _, _) = await repository.GeUniqueTransactionRefNumberAsync();
        await repository.AddAsync(TransactionLog.CreatePaymentTransactionLog(new CreateTransactionLogDto
        {
            TransactionLogId = Guid.NewGuid(),
            TransactionReferenceNumber = reference,
            Surname = "Okafor",
            Address = "1 Marina",
            PhoneNumber = "08030000000",
            AgencyCode = "AG-01",
            AgencyName = "Lands Agency",
            CountryName = "Nigeria",
            StateName = "Lagos",
            Email = email,
            RevenueCode = "REV-001",
            RevenueName = "Land Use Charge",
            AmountPaid = 1500m,
            PaymentGateWay = "ElvelixPaymentSwitch",
            DateCreated = created ?? DateTime.Now
        }));
        // Committing through the unit of work from the same scope as the repository is what writes
        // the added log, so the returned reference can be looked up afterwards.
        await scope.ServiceProvider.GetRequiredService<IUnitOfWork>().SaveChangesAsync();
        return reference;
    }
}
