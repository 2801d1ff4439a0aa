/*
 * Drives the running API as a client, through the HttpClient of the PaymentsApi fixture. It checks
 * the answers in the JSON envelope and, where the answer is not enough, reads the database
 * directly. The class is in the "Api" collection, and xUnit runs the tests of one collection one
 * at a time. Tests that switch merchant routing or deactivate gateways therefore change shared
 * state that no other test in the collection can see mid-change, and they restore it in finally
 * blocks.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json.Nodes;
using Application.Helpers;
using PaymentsOnline.Tests.Support;

namespace PaymentsOnline.Tests;

/// <summary>
/// Posting, retrying, looking up and pushing payments through the API, as a client does.
/// </summary>
[Collection("Api")]
public class PaymentsApiTests(PaymentsApi api)
{
    private readonly HttpClient _client = api.Client;

    /// <summary>
    /// One gateway log row per reference means round robin picked and logged a gateway. Zero rows
    /// means the payment bypassed the router.
    /// </summary>
    private Task<long> GatewayLogCountAsync(string reference) => api.Database.ScalarAsync<long>(
        "SELECT count(*) FROM \"Gateway\".\"PaymentTransactionLogs\" WHERE \"TransactionReferenceNumber\" = @reference", ("reference", reference));

    /// <summary>
    /// The status is asserted first, so a failed call reports its status code rather than a null
    /// reference. The "value" object is then unwrapped from the response envelope.
    /// </summary>
    private static async Task<JsonObject> ValueAsync(HttpResponseMessage response)
    {
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return (await response.Content.ReadFromJsonAsync<JsonObject>())!["value"]!.AsObject();
    }

    [Fact]
    public async Task Post_routed_round_robin_answers_the_payment_url_and_logs_the_gateway()
    {
        var value = await ValueAsync(await _client.PostAsJsonAsync("/api/v1/payment/postTransaction", PaymentsApi.PaymentRequest()));

        var reference = value["transactionRefNo"]!.ToString();
        // The expected payment URL is the fixture's StandIns base address, then "pay/", then the
        // new reference.
        Assert.Equal($"{api.StandIns.BaseAddress}pay/{reference}", value["postParamsToExpress"]!.ToString());
        Assert.Equal(1, await GatewayLogCountAsync(reference));
    }

    [Fact]
    public async Task Post_routed_by_revenue_item_goes_straight_to_the_gateway()
    {
        // One parameter sets the two routing flags to opposite values. False switches the merchant
        // to routing by revenue item, and true restores round robin, which the other tests expect.
        const string routing = "UPDATE \"Settings\".\"Merchant\" SET \"PaymentProviderBase\" = @roundRobin, \"RevenueItemPaymentProviderBase\" = NOT @roundRobin";
        await api.Database.ScalarAsync<object>(routing, ("roundRobin", false));
        try
        {
            var value = await ValueAsync(await _client.PostAsJsonAsync("/api/v1/payment/postTransaction", PaymentsApi.PaymentRequest()));

            Assert.Equal("00", value["responseCode"]!.ToString());
            // With routing by revenue item, the router is never used, so no gateway log row is
            // written for the reference.
            Assert.Equal(0, await GatewayLogCountAsync(value["transactionRefNo"]!.ToString()));
        }
        finally
        {
            await api.Database.ScalarAsync<object>(routing, ("roundRobin", true));
        }
    }

    [Fact]
    public async Task Post_without_surname_is_answered_400_with_the_rule()
    {
        // The rule message reaches the client in the 400 body, the same text the validator test
        // asserts.
        var response = await _client.PostAsJsonAsync("/api/v1/payment/postTransaction", PaymentsApi.PaymentRequest(surname: ""));

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Contains("Surname must be supplied.", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Post_and_retry_with_no_active_gateway_are_refused_with_the_reason()
    {
        // The earlier payment is posted while gateways are still active, so the retry below has a
        // real reference to start from.
        var earlier = await api.PostPaymentAsync();
        await api.Database.SetGatewaysActiveAsync(false);
        try
        {
            var posted = await _client.PostAsJsonAsync("/api/v1/payment/postTransaction", PaymentsApi.PaymentRequest());
            var retried = await _client.GetAsync($"/api/v1/payment/retryPaymentTransaction?transactionId={earlier}");

            foreach (var response in new[] { posted, retried })
            {
                Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
                Assert.Contains("Payment provider(s) are yet to be configure", await response.Content.ReadAsStringAsync());
            }
        }
        finally
        {
            await api.Database.SetGatewaysActiveAsync(true);
        }
    }

    /// <summary>
    /// The retry accepts either the raw reference as transactionId or the value from
    /// EncoderAndDecoderKey under the other query name. Either way it must create a new reference,
    /// different from the earlier one.
    /// </summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Retry_starts_a_new_payment_from_an_earlier_one(bool encoded)
    {
        var earlier = await api.PostPaymentAsync();
        var query = encoded
            ? $"T0dTUY4zM={EncoderAndDecoderKey.EncoderAndDecoder(earlier, "Encode")}"
            : $"transactionId={earlier}";

        var value = await ValueAsync(await _client.GetAsync($"/api/v1/payment/retryPaymentTransaction?{query}"));

        var retried = value["transactionRefNo"]!.ToString();
        Assert.NotEqual(earlier, retried);
        Assert.EndsWith($"pay/{retried}", value["postParamsToExpress"]!.ToString());
    }

    [Fact]
    public async Task Transactions_are_found_by_reference_and_by_email()
    {
        // A fresh email for each run makes the email query return exactly this payment, even on a
        // database reused by other tests.
        var email = $"{Guid.NewGuid():N}@example.com";
        var reference = await api.PostPaymentAsync(email);

        var byReference = await _client.GetFromJsonAsync<JsonObject>($"/api/v1/payment/transaction/{reference}");
        var byEmail = await _client.GetFromJsonAsync<JsonArray>($"/api/v1/payment/transactions?email={email}");
        var byBoth = await _client.GetFromJsonAsync<JsonArray>($"/api/v1/payment/transactions?transactionReference={reference}");
        // With no email and no reference, the query breaks its rule, and the API answers 400.
        var neither = await _client.GetAsync("/api/v1/payment/transactions");

        Assert.Equal("Pending", byReference!["transactionStatus"]!.ToString());
        Assert.Equal(reference, byEmail!.Single()!["transactionReferenceNumber"]!.ToString());
        Assert.Equal(reference, byBoth!.Single()!["transactionReferenceNumber"]!.ToString());
        Assert.Equal(HttpStatusCode.BadRequest, neither.StatusCode);
    }

    /// <summary>
    /// The webhook's transactionId carries the payment's own reference. After the push, the log
    /// reads Successful and stores the gateway's transactionReference as its payment reference. A
    /// push with an empty id is refused with the rule's message.
    /// </summary>
    [Fact]
    public async Task Webhook_marks_a_pending_payment_successful_and_refuses_an_empty_transaction_id()
    {
        var reference = await api.PostPaymentAsync();

        var pushed = await _client.PostAsJsonAsync("/api/v1/webhook/xpresspay", new
        {
            transactionId = reference, transactionReference = "ELX-WEBHOOK", amount = "1500.00", status = "00", isSuccessful = true
        });
        var empty = await _client.PostAsJsonAsync("/api/v1/webhook/xpresspay", new
        {
            transactionId = "", transactionReference = "ELX-WEBHOOK", amount = "1500.00", status = "00", isSuccessful = true
        });

        Assert.Equal(HttpStatusCode.OK, pushed.StatusCode);
        var log = await _client.GetFromJsonAsync<JsonObject>($"/api/v1/payment/transaction/{reference}");
        Assert.Equal("Successful", log!["transactionStatus"]!.ToString());
        Assert.Equal("ELX-WEBHOOK", log["paymentReferenceNumber"]!.ToString());
        Assert.Equal(HttpStatusCode.BadRequest, empty.StatusCode);
        Assert.Contains("TransactionId is required.", await empty.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Weather_forecast_has_no_version_in_its_route()
    {
        var forecast = await _client.GetFromJsonAsync<JsonArray>("/WeatherForecast");

        // The route has no /api/v1 prefix, and the answer holds 5 forecasts.
        Assert.Equal(5, forecast!.Count);
    }

    /// <summary>
    /// Each documentation path must answer 401 without credentials. With basic credentials, it must
    /// answer 200, and the body must hold the expected fragment.
    /// </summary>
    [Theory]
    [InlineData("/openapi/v1.json", "/api/v1/payment/postTransaction")]
    [InlineData("/swagger/index.js", "\"url\":\"/openapi/v1.json\"")]
    [InlineData("/scalar/v1", "\"url\":\"openapi/v1.json\"")]
    public async Task Api_documents_ask_for_basic_auth(string path, string content)
    {
        var anonymous = await _client.GetAsync(path);
        var request = new HttpRequestMessage(HttpMethod.Get, path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("docs:docs")));
        var authorized = await _client.SendAsync(request);

        Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);
        Assert.Equal(HttpStatusCode.OK, authorized.StatusCode);
        Assert.Contains(content, await authorized.Content.ReadAsStringAsync());
    }
}
