using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc.Testing;
using OutsideServices;

namespace PaymentsOnline.Tests.Support;

/// <summary>
/// The API as Program.cs joins it, over a test database, talking to the stand-in servers of
/// stubs/OutsideServices on free loopback ports. Shared by the tests of the "Api" collection.
/// </summary>
public sealed class PaymentsApi : IAsyncLifetime
{
    private WebApplication _standIns = null!;

    public PaymentsDatabase Database { get; } = new();
    public string MailFolder { get; } = Path.Combine(Path.GetTempPath(), $"payments-mail-{Guid.NewGuid():N}");
    public WebApplicationFactory<Program> Factory { get; private set; } = null!;
    public HttpClient Client { get; private set; } = null!;
    /// <summary>
    /// Redirects are off so PayAsync receives the gateway's 302 itself and can read its Location
    /// header instead of following it.
    /// </summary>
    public HttpClient StandIns { get; } = new(new HttpClientHandler { AllowAutoRedirect = false });

    public async Task InitializeAsync()
    {
        await Database.InitializeAsync();

        var standInUrl = $"http://localhost:{FreePort()}/";
        _standIns = OutsideServicesHost.Build(["--urls", standInUrl, $"--Smtp:Port={FreePort()}", $"--Smtp:MailFolder={MailFolder}"]);
        await _standIns.StartAsync();
        StandIns.BaseAddress = new Uri(standInUrl);
        var smtpPort = _standIns.Configuration["Smtp:Port"];

        Factory = new WebApplicationFactory<Program>().WithWebHostBuilder(host =>
        {
            host.UseSetting("ConnectionStrings:Database", Database.ConnectionString);
            host.UseSetting("AppSettings:ServiceBaseUrl", "http://localhost");
            host.UseSetting("AppSettings:ElvelixCallBackUrl", "http://localhost/api/v1/payment/verifyPaymentTransaction");
            foreach (var service in new[] { "ElvelixBaseUrl", "PaymentCollectionServiceBaseUrl", "AssesmentRepositoryServiceBaseUrl", "BarcodeServiceBaseUrl" })
            {
                host.UseSetting($"AppSettings:{service}", standInUrl);
            }
            host.UseSetting("MailSettingsCredentials:SmtpPort", smtpPort);
        });
        Client = Factory.CreateClient();
    }

    public async Task DisposeAsync()
    {
        await Factory.DisposeAsync();
        await _standIns.DisposeAsync();
        await Database.DisposeAsync();
    }

    /// <summary>
    /// Starts a payment of 1,500.00 through postTransaction and answers its transaction reference.
    /// </summary>
    public async Task<string> PostPaymentAsync(string email = "ada.okafor@example.com", string? assessmentNo = null)
    {
        var response = await Client.PostAsJsonAsync("/api/v1/payment/postTransaction", PaymentRequest(email: email, assessmentNo: assessmentNo));
        response.EnsureSuccessStatusCode();
        // Reads value.transactionRefNo from the JSON reply; if either property is absent, the
        // null-forgiving access throws instead of returning null.
        return (await response.Content.ReadFromJsonAsync<JsonObject>())!["value"]!["transactionRefNo"]!.ToString();
    }

    /// <summary>
    /// The anonymous object is serialized with the property names as written, and a null
    /// assessmentNo is sent as null.
    /// </summary>
    public static object PaymentRequest(string surname = "Okafor", string email = "ada.okafor@example.com", string? assessmentNo = null) => new
    {
        revenueCode = "REV-001", revenueName = "Land Use Charge", agencyCode = "AG-01", agencyName = "Lands Agency",
        email, amountPaid = 1500m, surname, otherNames = "Ada", address = "1 Marina", phoneNo = "08030000000",
        countryName = "Nigeria", stateName = "Lagos", city = "Ikeja", assessmentNo, payerUtin = "UTIN-1", paymentPeriod = "2026"
    };

    /// <summary>
    /// Pays a started payment the way a payer does: by visiting the gateway's payment URL. Answers
    /// the callback URL the gateway redirects the payer to.
    /// </summary>
    public async Task<Uri> PayAsync(string transactionReference)
    {
        var response = await StandIns.GetAsync($"pay/{transactionReference}");
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        return response.Headers.Location!;
    }

    /// <summary>
    /// Binding to port 0 lets the OS choose an unused loopback port; the listener is stopped at
    /// once, so the port is free only at that moment and could be taken again before it is used.
    /// </summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}

/// <summary>
/// Tests marked [Collection("Api")] share one PaymentsApi instance, and xUnit runs the tests in one
/// collection one after another.
/// </summary>
[CollectionDefinition("Api")]
public class ApiCollection : ICollectionFixture<PaymentsApi>
{
}
