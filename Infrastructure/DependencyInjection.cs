/*
 * Registers the infrastructure layer's services in the dependency injection container through one
 * entry point, AddInfrastructure, which takes its settings from configuration. The persistence
 * step wires a PostgreSQL ApplicationDbContext with retries and a soft-delete save interceptor. It
 * exposes that same scoped context as the unit of work, binds the settings sections and adds a
 * Dapper factory. Repositories, caching, SMTP mail through FluentEmail and PDF generation are each
 * added by their own helper.
 */
using Application;
using Application.Abstractions;
using Application.Abstractions.Email;
using Application.Abstractions.ExternalServiceCommunication;
using Application.Abstractions.Caching;
using Application.Models;
using Domain.Entities.PaymentProviderSettings;
using Domain.Entities.MerchantSettings;
using Domain.Entities.PaymentTransactionsLog;
using Domain.Abstractions;
using Application.Abstractions.PdfGenerator;
using Application.LogsCleanUp;
using DinkToPdf;
using DinkToPdf.Contracts;
using FluentEmail.Smtp;
using FluentEmail.Razor;
using Infrastructure.Caching;
using Infrastructure.Contexts;
using Infrastructure.Email;
using Infrastructure.ExternalServiceCommunication;
using Infrastructure.Helpers;
using Infrastructure.LogsCleanUp;
using Infrastructure.Repositories.EntityRepositories;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using WkHtmlToPdfUtility.DependencyExtentions;

namespace Infrastructure;
public static class DependencyInjection
{
    public static IServiceCollection AddInfrastructure(this IServiceCollection services, IConfiguration configuration)
    {
        services.AddTransient<IDateTimeService, DateTimeService>();
        services.AddTransient<HtmlRenderer>();
        services.AddTransient<IEmailService, EmailService>();


        AddPersistence(services, configuration);
        Infrastructure.ApiVersions.ApiVersioning.AddApiVersion(services);
        Infrastructure.ExternalServiceCommunication.ExternalCommunicationServices.AddExternalCommunicationServices(services);
        AddRepositories(services);
        AddCaching(services, configuration);
        AddMailSettings(services, configuration);
        AddWkHtmlToPdfService(services, configuration);
        return services;
    }

       /// <summary>
       /// AddInfrastructure calls this helper. Its options lambda takes the executable path from
       /// configuration, while the timeout, temp folder and page defaults are fixed in code.
       /// </summary>
       private static IServiceCollection AddWkHtmlToPdfService(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        services.AddWkHtmlToPdf(options =>
        {
             // The executable path is read from configuration.
             options.ExecutablePath = configuration["WkHtmlToPdf:ExecutablePath"]!;

            // Set timeout for PDF generation
            options.TimeoutSeconds = 60;

            // Set default temp directory
            options.TempDirectory = System.IO.Path.GetTempPath();

            // Set default PDF options
            options.DefaultPdfOptions = new WkHtmlToPdfUtility.Models.PdfOptions
            {
                PageSize = "A4",
                Orientation = "Portrait",
                EnableLocalFileAccess = true // Useful for images/styles
            };
        });
        // A single IConverter instance is shared by the whole process, while each scope gets its
        // own IPdfService.
        services.AddSingleton<IConverter, CommandLineConverter>();
        services.AddScoped<IPdfService, PdfService>();

        return services;
    }

      /// <summary>
      /// The SMTP values are read once here and captured by the sender factory, so changes made to
      /// them after startup are not picked up by the mail sender.
      /// </summary>
      private static void AddMailSettings(IServiceCollection services, IConfiguration configuration)
    {
        var emailFrom = configuration["MailSettingsCredentials:EmailFrom"];
        var host = configuration["MailSettingsCredentials:SmtpHost"];
        var user = configuration["MailSettingsCredentials:SmtpUser"];
        var pass = configuration["MailSettingsCredentials:SmtpPass"];
        var port = configuration["MailSettingsCredentials:SmtpPort"];
        var DisplayName = configuration["MailSettingsCredentials:SenderDisplayName"];

        // Missing mail keys give null strings; port must parse as an integer or Convert.ToInt32
        // throws when a mail is sent (a null port becomes 0). Each mail gets a client of its own,
        // as one SmtpClient cannot send two mails at once.
        services.AddFluentEmail(emailFrom!, DisplayName!)
            .AddRazorRenderer()
            .AddSmtpSender(() => new System.Net.Mail.SmtpClient(host)
            {
                UseDefaultCredentials = false,
                Port = Convert.ToInt32(port),
                Credentials = new System.Net.NetworkCredential(user, pass),
                EnableSsl = true
            });
    }

    /// <summary>
    /// A missing "Database" connection string stops startup with ArgumentNullException. The Npgsql
    /// timestamp switch is set before any context is built.
    /// </summary>
    private static void AddPersistence(IServiceCollection services, IConfiguration configuration)
    {
        // Use the configuration parameter here
        var connectionString = configuration.GetConnectionString("Database") ??
                              throw new ArgumentNullException(nameof(configuration));
        // DateTime.Now is written to timestamp columns, as it was on SQL Server.
        AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
        // One interceptor instance is enough because it holds no state. It is taken from the
        // provider inside the options lambda, so every context created gets that same instance.
        services.AddSingleton<Repositories.SoftDeleteInterceptor.SoftDeleteInterceptor>();
        services.AddDbContext<ApplicationDbContext>((sp, options) =>
        {
            options.UseNpgsql(connectionString, builder =>
                {
                    // Under this retrying execution strategy, EF Core rejects transactions the
                    // caller starts unless they run inside the strategy's Execute call.
                    builder.EnableRetryOnFailure();

                })
                .AddInterceptors(sp.GetRequiredService<Repositories.SoftDeleteInterceptor.SoftDeleteInterceptor>());
        });

        services.Configure<AppSettings>(configuration.GetSection("AppSettings"));
        services.Configure<MailSettingsCredentials>(configuration.GetSection("MailSettingsCredentials"));
        services.Configure<MerchantTenantConnectionStrings>(options =>
        {
            configuration
                .GetSection("MerchantTenantConnectionStrings")
                .Bind(options);
        });

        services.AddScoped<ICleanEventLogs, CleanEventLogs>();

        // The unit of work is the scoped ApplicationDbContext itself, so saving through
        // IUnitOfWork commits whatever the repositories in the same scope have tracked.
        services.AddScoped<IUnitOfWork>(sp =>
            sp.GetRequiredService<ApplicationDbContext>());

        // Register Exception Handler
        services.AddSingleton<IHandleException, Application.Exceptions.HandleException>();

        // One DapperFactory is shared by all scopes, and it receives the raw configuration rather
        // than bound options.
        services.AddSingleton<Application.Dapper.IDapperFactory>(sp =>
            new Infrastructure.Dapper.DapperFactory(configuration));

        // The DateOnly handler is added to Dapper's static SqlMapper, so it applies to every
        // Dapper query in the process, outside the container.
        global::Dapper.SqlMapper.AddTypeHandler(new DateOnlyTypeHandler());

    }

     private static void AddRepositories(IServiceCollection services)
    {

        // The repositories are scoped so that they share the scope's single ApplicationDbContext
        // and its change tracker.
        services.AddScoped<IPaymentProviderRepository, PaymentProviderRepository>();
        services.AddScoped<IMerchantRepository, MerchantRepository>();
        services.AddScoped<ITransactionLogRepository, TransactionLogRepository>();
        services.AddScoped<IMerchantTenantProvider, Infrastructure.Contexts.MerchantTenantProvider>();
        services.AddScoped<IPaymentProviderRouteService, PaymentProviderRouteService>();

     
    }
    private static void AddBackgroundJobs(IServiceCollection services, IConfiguration configuration)
    {
    }

    private static void AddCaching(IServiceCollection services, IConfiguration configuration)
    {
        services.AddSingleton<ICacheService, CacheService>();
        // This distributed cache lives in process memory, so its entries are lost on restart and
        // are not shared between running instances.
        services.AddDistributedMemoryCache();
    }
}
