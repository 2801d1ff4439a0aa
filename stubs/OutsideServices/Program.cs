// Stand-in program for the servers the Payments Online API talks to, on this machine's loopback:
// the ElvelixPaymentSwitch payment gateway, the revenue collection service, the assessment
// repository, the barcode service (HTTP, one port) and an SMTP server (a port of its own). Each
// answers from what it is sent; see README.md.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using QRCoder;

namespace OutsideServices;

public static class Program
{
    public static Task Main(string[] args) => OutsideServicesHost.Build(args).RunAsync();
}

public static class OutsideServicesHost
{
    private sealed record GatewayPayment(string TransactionId, decimal Amount, string Currency, string? CallBackUrl)
    {
        public string? PaymentReference { get; set; }
        public DateTime? PaidOn { get; set; }
    }

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.AddHostedService<SmtpStandIn>();
        var app = builder.Build();
        // Payments exist only in this process's memory, so after a restart VerifyPayment answers
        // "02" for every earlier transaction; a real gateway keeps its records.
        var payments = new ConcurrentDictionary<string, GatewayPayment>();

        // Payment gateway: a payment is recorded, paid by visiting its URL (which returns the payer to
        // the payment's callback URL where one was sent), then verified.
        app.MapPost("/api/Payments/Initialize", async (HttpRequest request) =>
        {
            var body = await request.ReadFromJsonAsync<JsonObject>();
            var transactionId = Text(body, "TransactionId");
            if (string.IsNullOrWhiteSpace(transactionId) || !decimal.TryParse(Text(body, "Amount"), out var amount) || amount <= 0)
            {
                return Results.Json(GatewayAnswer("02", "A transaction id and a positive amount are required.", new JsonObject()));
            }

            payments[transactionId] = new GatewayPayment(transactionId, amount, Text(body, "Currency") ?? "NGN", Text(body, "CallBackUrl"));
            var paymentUrl = $"{request.Scheme}://{request.Host}/pay/{Uri.EscapeDataString(transactionId)}";
            return Results.Json(GatewayAnswer("00", "Payment initialized.",
                new JsonObject { ["PaymentUrl"] = paymentUrl, ["AccessCode"] = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)) }));
        });

        app.MapGet("/pay/{transactionId}", (string transactionId) =>
        {
            if (!payments.TryGetValue(transactionId, out var payment))
            {
                return Results.NotFound($"No payment {transactionId} was started.");
            }

            // Opening the URL counts as paying here: no payer or card details are asked for before
            // the payment is marked paid, whereas a real gateway collects them before it approves.
            payment.PaymentReference ??= $"ELX{RandomNumberGenerator.GetInt32(100_000_000, 999_999_999)}";
            payment.PaidOn ??= DateTime.Now;
            if (!string.IsNullOrWhiteSpace(payment.CallBackUrl))
            {
                return Results.Redirect(payment.CallBackUrl);
            }

            return Results.Text($"Paid {payment.Currency} {payment.Amount:N2} for {transactionId}. Payment reference: {payment.PaymentReference}");
        });

        app.MapPost("/api/Payments/VerifyPayment", async (HttpRequest request) =>
        {
            var transactionId = Text(await request.ReadFromJsonAsync<JsonObject>(), "TransactionId") ?? string.Empty;
            if (!payments.TryGetValue(transactionId, out var payment))
            {
                return Results.Json(GatewayAnswer("02", "Transaction not found.", new JsonObject { ["TransactionId"] = transactionId }));
            }

            var paid = payment.PaymentReference is not null;
            return Results.Json(GatewayAnswer(paid ? "00" : "05", paid ? "Approved" : "Transaction pending", new JsonObject
            {
                ["TransactionId"] = transactionId,
                ["Amount"] = payment.Amount.ToString("F2"),
                ["Currency"] = payment.Currency,
                ["PaymentType"] = "Card",
                ["Status"] = paid ? "Successful" : "Pending",
                ["IsSuccessful"] = paid,
                ["GatewayResponse"] = paid ? "Approved" : "Pending",
                ["PaymentReference"] = payment.PaymentReference,
                ["PaymentDate"] = payment.PaidOn?.ToString("s")
            }));
        });

        // Revenue collection service: one status per report, "00" where the report is complete.
        app.MapPost("/api/v1/PaymentCollections/payment-notification", async (HttpRequest request) =>
        {
            var input = (await request.ReadFromJsonAsync<JsonObject>())?["Input"]?.AsObject();
            if (input?["CollectionReports"] is not JsonArray reports)
            {
                return Results.BadRequest(new { Succeeded = false, Message = "Input.CollectionReports is required." });
            }

            var statuses = new JsonArray();
            foreach (var report in reports.OfType<JsonObject>())
            {
                var missing = CollectionReportFields.Where(field => string.IsNullOrWhiteSpace(Text(report, field))).ToList();
                if (!decimal.TryParse(Text(report, "AmountPaid"), out var amountPaid) || amountPaid <= 0)
                {
                    missing.Add("AmountPaid");
                }
                statuses.Add(new JsonObject
                {
                    ["PaymentRefNumber"] = Text(report, "PaymentRefNumber"),
                    ["StatusCode"] = missing.Count == 0 ? "00" : "01",
                    ["StatusMessage"] = missing.Count == 0 ? "Collection report received." : $"Missing: {string.Join(", ", missing)}"
                });
            }

            return Results.Json(new JsonObject
            {
                ["Succeeded"] = true,
                ["StatusCode"] = "00",
                ["Message"] = $"{statuses.Count} collection report(s) processed.",
                ["Data"] = new JsonObject { ["MerchantCode"] = Text(input, "MerchantCode"), ["CollectionReports"] = statuses }
            });
        });

        // Assessment repository: StatusId 1 when the assessment number and amount are given.
        app.MapPost("/api/v1/Invoice/int/processAssessmentTransaction", async (HttpRequest request) =>
        {
            var transaction = await request.ReadFromJsonAsync<JsonObject>();
            var complete = !string.IsNullOrWhiteSpace(Text(transaction, "AssessmentNo"))
                && decimal.TryParse(Text(transaction, "Amount"), out var amount) && amount > 0;
            return Results.Json(new
            {
                StatusId = complete ? 1 : 0,
                StatusMessage = complete ? $"Assessment {Text(transaction, "AssessmentNo")} updated." : "AssessmentNo and Amount are required.",
                RecordResponseObject = Text(transaction, "PaymentRefNumber")
            });
        });

        // Barcode service: a QR code PNG of the text.
        app.MapGet("/barcode/api/v1/QrCoder/encode-string", (string text) =>
        {
            using var data = new QRCodeGenerator().CreateQrCode(text, QRCodeGenerator.ECCLevel.Q);
            return Results.File(new PngByteQRCode(data).GetGraphic(10), "image/png");
        });

        return app;
    }

    private static readonly string[] CollectionReportFields =
    [
        "ProviderCode", "ChannelCode", "PaymentRefNumber", "PayerName", "PaymentMethodCode", "PaymentValueStatusCode",
        "ValueStatus", "ReceiptNo", "RevenueCode", "RevenueName", "AgencyCode", "AgencyName", "BankCode", "BankName", "PostedBy"
    ];

    private static JsonObject GatewayAnswer(string code, string message, JsonObject data) =>
        new() { ["ResponseCode"] = code, ["ResponseMessage"] = message, ["Data"] = data };

    /// <summary>
    /// A member's value as text, found whatever the case of its name.
    /// </summary>
    private static string? Text(JsonObject? json, string name) =>
        json?.FirstOrDefault(member => string.Equals(member.Key, name, StringComparison.OrdinalIgnoreCase)).Value?.ToString();
}
