/*
 * Starts a minimal ASP.NET Core app on a free loopback port to play the assessment repository. It
 * then builds the infrastructure services against the shared database, pointed at that app and
 * given a platform name. Each test stores logs that are already paid and uploaded by direct SQL,
 * runs a notice, then reads HasAssessRepoUpdated back and inspects the JSON bodies the endpoint
 * collected. InitializeAsync runs before each test and DisposeAsync after it, so every test gets
 * its own server, its own services and an empty list of received bodies.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Application.Abstractions.ExternalServiceCommunication;
using Domain.Dtos.AssessmentRepositoryService;
using Infrastructure.ExternalServiceCommunication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using PaymentsOnline.Tests.Support;

namespace PaymentsOnline.Tests;

/// <summary>
/// The notices to the assessment repository, against a repository on loopback that answers an HTML
/// error page for assessment ASM-DOWN and StatusId 1 for any other, keeping what it was sent.
/// </summary>
public class AssessmentRepositoryNoticeTests(PaymentsDatabase database) : IClassFixture<PaymentsDatabase>, IAsyncLifetime
{
    /// <summary>
    /// Requests can be handled on several threads at once, so every add is made under a lock on the
    /// list.
    /// </summary>
    private readonly List<JsonObject> _received = [];
    private WebApplication _repository = null!;
    private ServiceProvider _services = null!;

    public async Task InitializeAsync()
    {
        var url = $"http://localhost:{PaymentsApi.FreePort()}/";

        _repository = WebApplication.Create(["--urls", url]);
        _repository.MapPost("/api/v1/Invoice/int/processAssessmentTransaction", async (HttpRequest request) =>
        {
            var transaction = (await request.ReadFromJsonAsync<JsonObject>())!;
            lock (_received) _received.Add(transaction);
            return transaction["AssessmentNo"]!.ToString() == "ASM-DOWN"
                ? Results.Content("<html><body>502 Bad Gateway</body></html>", "text/html", statusCode: 502)
                : Results.Json(new { StatusId = 1, StatusMessage = "Assessment updated." });
        });
        await _repository.StartAsync();

        // PlatformName is configured here because the batch test expects it as the PaymentChannel
        // of a log whose gateway name is not the seeded one.
        _services = InfrastructureServices.Build(database, new()
        {
            ["AppSettings:AssesmentRepositoryServiceBaseUrl"] = url,
            ["AppSettings:PlatformName"] = "PAYONLINE"
        });
    }

    public async Task DisposeAsync() => await _repository.DisposeAsync();

    /// <summary>
    /// A paid log already reported to the collection service, through the given gateway.
    /// </summary>
    private async Task<string> UploadedLogAsync(string assessmentNo, string gateway)
    {
        // SaveLogAsync inserts a log and returns its reference. The UPDATE then marks the log
        // successful and uploaded, sets its assessment number and gateway, and reuses the
        // reference as the payment reference. That is the state the tests below expect a notice to
        // pick up.
        var reference = await _services.SaveLogAsync();
        await database.ScalarAsync<object>("UPDATE \"Payments\".\"TransactionLogs\" SET \"TransactionSuccessful\" = true, \"ReemsUploadStatus\" = true, " +
            "\"AssessmentNumber\" = @assessmentNo, \"PaymentReferenceNumber\" = @reference, \"PaymentGateWay\" = @gateway WHERE \"TransactionReferenceNumber\" = @reference",
            ("assessmentNo", assessmentNo), ("reference", reference), ("gateway", gateway));
        return reference;
    }

    private Task<bool> UpdatedAsync(string reference) => database.ScalarAsync<bool>(
        "SELECT \"HasAssessRepoUpdated\" FROM \"Payments\".\"TransactionLogs\" WHERE \"TransactionReferenceNumber\" = @reference", ("reference", reference));

    /// <summary>
    /// The log for ASM-DOWN comes first and gets an HTML 502, yet the two later logs must still be
    /// marked updated. This shows one failed notice does not stop the batch. The channel checks
    /// expect WEB for the seeded gateway and the configured platform name for the other gateway
    /// name.
    /// </summary>
    [Fact]
    public async Task Batch_reports_each_log_with_its_own_gateway_and_goes_on_past_an_error_page()
    {
        var down = await UploadedLogAsync("ASM-DOWN", "ElvelixPaymentSwitch");
        var throughGateway = await UploadedLogAsync("ASM-1", "ElvelixPaymentSwitch");
        var throughRetiredGateway = await UploadedLogAsync("ASM-2", "RetiredGateway");
        var notices = _services.CreateScope().ServiceProvider.GetRequiredService<INotifyAssessmentRepository>();

        await notices.NotifiyAssessmentRepositoryServiceAsync();

        Assert.False(await UpdatedAsync(down));
        Assert.True(await UpdatedAsync(throughGateway));
        Assert.True(await UpdatedAsync(throughRetiredGateway));
        Assert.Equal("WEB", _received.Single(sent => sent["AssessmentNo"]!.ToString() == "ASM-1")["PaymentChannel"]!.ToString());
        Assert.Equal("PAYONLINE", _received.Single(sent => sent["AssessmentNo"]!.ToString() == "ASM-2")["PaymentChannel"]!.ToString());
    }

    /// <summary>
    /// The single-DTO overload is called through the concrete class. The expected error name, Bad
    /// Gateway, is the standard reason phrase of the 502 status that the endpoint answers for
    /// ASM-DOWN.
    /// </summary>
    [Fact]
    public async Task Single_notice_answered_by_an_error_page_is_a_failure()
    {
        var reference = await UploadedLogAsync("ASM-DOWN", "ElvelixPaymentSwitch");
        var notices = (NotifyAssessmentRepository)_services.CreateScope().ServiceProvider.GetRequiredService<INotifyAssessmentRepository>();

        var result = await notices.NotifiyAssessmentRepositoryServiceAsync(new PaymentOnAssessmentDto
        {
            TransactionReferenceNumber = reference, AssessmentRefNo = "ASM-DOWN", AmountPaid = 1500m, PaymentRefNumber = reference, PlatFormName = "PAYONLINE"
        });

        Assert.True(result.IsFailure);
        Assert.Equal("Bad Gateway", result.Error.Name);
    }
}
