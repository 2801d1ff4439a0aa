/*
 * Builds and starts the API host. Services are registered first: Serilog, controllers, application
 * and infrastructure, API documents, and Hangfire on PostgreSQL with an in-process server. Then
 * the pipeline is set up in order, and three recurring jobs are registered before the host runs.
 */
using Application;
using Application.Abstractions.ExternalServiceCommunication;
using Application.Exceptions;
using Hangfire;
using Hangfire.PostgreSql;
using Infrastructure;
using Microsoft.Extensions.FileProviders;
using PaymentsOnline.Api.Extensions;
using Serilog;

var builder = WebApplication.CreateBuilder(args);

builder.Host.UseSerilog((context, logger) => logger.ReadFrom.Configuration(context.Configuration));

// String members of requests stay optional; the validators say what is required.
builder.Services.AddControllers(options => options.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true);
builder.Services.AddApplication();
builder.Services.AddInfrastructure(builder.Configuration);
builder.Services.AddSwaggerExtension();

// Background jobs keep their state in the payments database.
builder.Services.AddHangfire(hangfire => hangfire.UsePostgreSqlStorage(
    options => options.UseNpgsqlConnection(builder.Configuration.GetConnectionString("Database")),
    new PostgreSqlStorageOptions { QueuePollInterval = TimeSpan.FromSeconds(1) }));
// Runs queued and recurring jobs inside this process, and the one-second poll interval means the
// queue is checked every second.
builder.Services.AddHangfireServer();

var app = builder.Build();

app.UseSerilogRequestLogging();

// A request that breaks its validator's rules is answered 400 with the rules it broke.
app.Use(async (context, next) =>
{
    // Placed before the endpoints, this wraps controller execution; only ValidationException
    // becomes a 400 response, and other exceptions pass on.
    try
    {
        await next(context);
    }
    catch (ValidationException exception)
    {
        context.Response.StatusCode = StatusCodes.Status400BadRequest;
        await context.Response.WriteAsJsonAsync(new { exception.Message, exception.Errors });
    }
});

// Receipts saved under PdfReceiptGeneratedFiles are served at /receipts.
var receiptFolder = Directory.CreateDirectory(Path.Combine(Directory.GetCurrentDirectory(), "PdfReceiptGeneratedFiles"));
// Creating the folder first keeps PhysicalFileProvider from throwing on a missing root; for
// example, a.pdf in it is served at /receipts/a.pdf.
app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(receiptFolder.FullName), RequestPath = "/receipts" });

app.MapControllers();
app.UseSwaggerExtension(app.Configuration);

var recurringJobs = app.Services.GetRequiredService<IRecurringJobManager>();
// AddOrUpdate keys each job by its id, so a restart updates the stored job and its cron expression
// instead of adding a duplicate.
recurringJobs.AddOrUpdate<INotifyPaymentCollectionService>("notify-collection-service",
    service => service.NotifiyAllPaymentToCollectionServiceAsync(CancellationToken.None), app.Configuration["Hangfire:CollectionServiceNotice"]);
recurringJobs.AddOrUpdate<INotifyAssessmentRepository>("notify-assessment-repository",
    service => service.NotifiyAssessmentRepositoryServiceAsync(CancellationToken.None), app.Configuration["Hangfire:AssessmentRepositoryNotice"]);
recurringJobs.AddOrUpdate<INotifyPaymentCollectionService>("clean-up-pdf-receipts",
    service => service.CleanUpPdfReceiptGeneratedFiles(), app.Configuration["Hangfire:ReceiptFolderCleanUp"]);

app.Run();
