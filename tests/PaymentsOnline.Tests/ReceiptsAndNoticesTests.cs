/*
 * Exercises payment verification, the payer's return from the gateway, receipt printing and the
 * Hangfire recurring jobs through the API, in the same "Api" collection. A payment is posted and
 * then paid through the fixture before it is verified or printed. Results are checked in the JSON
 * answers, the TransactionLogs table, the .eml files in the fixture's mail folder and the receipt
 * PDFs on disk. Work done by background jobs is awaited by polling a column rather than by waiting
 * a fixed time.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json.Nodes;
using Hangfire;
using Microsoft.Extensions.DependencyInjection;
using MimeKit;
using PaymentsOnline.Tests.Support;

namespace PaymentsOnline.Tests;

/// <summary>
/// Verification, receipts, mail and the background notices, through the API with its stand-ins.
/// </summary>
[Collection("Api")]
public class ReceiptsAndNoticesTests(PaymentsApi api)
{
    private readonly HttpClient _client = api.Client;

    private async Task<string> PaidPaymentAsync(string? assessmentNo = null)
    {
        var reference = await api.PostPaymentAsync(assessmentNo: assessmentNo);
        await api.PayAsync(reference);
        return reference;
    }

    /// <summary>
    /// A null email still sends an empty thirdPartyEmail parameter. The 200 check comes before the
    /// "value" object is unwrapped.
    /// </summary>
    private async Task<JsonObject> VerifyAsync(string reference, string? email = null)
    {
        var response = await _client.GetAsync($"/api/v1/payment/verifyPaymentTransaction?transactionId={reference}&thirdPartyEmail={email}");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return (await response.Content.ReadFromJsonAsync<JsonObject>())!["value"]!.AsObject();
    }

    private Task<string> ReceiptNumberAsync(string reference) => api.Database.ScalarAsync<string>(
        "SELECT \"ReceiptNumber\" FROM \"Payments\".\"TransactionLogs\" WHERE \"TransactionReferenceNumber\" = @reference", ("reference", reference));

    /// <summary>
    /// A column name cannot be a SQL parameter, so it is put into the text. It is only called with
    /// fixed column names here.
    /// </summary>
    private Task<bool> FlagAsync(string reference, string column) => api.Database.ScalarAsync<bool>(
        $"SELECT \"{column}\" FROM \"Payments\".\"TransactionLogs\" WHERE \"TransactionReferenceNumber\" = @reference", ("reference", reference));

    /// <summary>
    /// Waits up to 30 s for a background job to make the condition true.
    /// </summary>
    private static async Task<bool> EventuallyAsync(Func<Task<bool>> condition)
    {
        // The loop makes up to 60 checks 500 ms apart, about 30 s, and stops as soon as the
        // condition holds. The last check after the loop decides the result, so a condition that
        // turns true during the final delay still passes.
        for (var attempt = 0; attempt < 60 && !await condition(); attempt++)
        {
            await Task.Delay(500);
        }
        return await condition();
    }

    private Task<bool> EventuallyAsync(string reference, string column) => EventuallyAsync(() => FlagAsync(reference, column));

    /// <summary>
    /// Every PDF starts with the four ASCII bytes %PDF.
    /// </summary>
    private static void AssertPdf(byte[] content) => Assert.Equal("%PDF", Encoding.ASCII.GetString(content, 0, 4));

    /// <summary>
    /// The mail folder collects mail from every test, so the message is found by its unique
    /// recipient. The attachment is decoded from its transfer encoding before its header is
    /// checked. Last, the test waits for the notice queued by verification to set
    /// ReemsUploadStatus.
    /// </summary>
    [Fact]
    public async Task Verify_records_the_payment_mails_the_receipt_and_the_queued_notice_marks_it_uploaded()
    {
        var reference = await PaidPaymentAsync();
        var email = $"{Guid.NewGuid():N}@example.com";

        var value = await VerifyAsync(reference, email);

        Assert.True(value["status"]!.GetValue<bool>());
        Assert.Equal($"Transaction Successful. Receipt sent to your email address {email}.", value["statusMessage"]!.ToString());
        Assert.Equal(value["receiptNo"]!.ToString(), await ReceiptNumberAsync(reference));
        var mail = Directory.GetFiles(api.MailFolder, "*.eml").Select(file => MimeMessage.Load(file))
            .Single(message => message.To.Mailboxes.Any(mailbox => mailbox.Address == email));
        Assert.Contains("Okafor Ada", mail.HtmlBody);
        var attachment = (MimePart)mail.Attachments.Single();
        using var pdf = new MemoryStream();
        attachment.Content.DecodeTo(pdf);
        AssertPdf(pdf.ToArray());
        Assert.True(await EventuallyAsync(reference, "ReemsUploadStatus"));
    }

    [Fact]
    public async Task Payers_return_from_the_gateway_verifies_by_encoded_id_and_answers_the_receipt_pdf()
    {
        var reference = await api.PostPaymentAsync();

        // PayAsync returns the address the payer is sent back to. Following it verifies the
        // payment and must answer the receipt as a PDF and store a receipt number.
        var response = await _client.GetAsync(await api.PayAsync(reference));

        Assert.Equal("application/pdf", response.Content.Headers.ContentType!.MediaType);
        AssertPdf(await response.Content.ReadAsByteArrayAsync());
        Assert.False(string.IsNullOrEmpty(await ReceiptNumberAsync(reference)));
    }

    /// <summary>
    /// The first verify succeeds but mails nothing, because the email is invalid. The second must
    /// return the same receipt number from the already verified log, and an unknown reference must
    /// give 404.
    /// </summary>
    [Fact]
    public async Task Verify_answers_a_verified_log_from_the_log_a_bad_email_without_mail_and_an_unknown_id_404()
    {
        var reference = await PaidPaymentAsync();
        var first = await VerifyAsync(reference, "not-an-email");

        var again = await VerifyAsync(reference, "not-an-email");
        var unknown = await _client.GetAsync("/api/v1/payment/verifyPaymentTransaction?transactionId=UNKNOWN-REF");

        Assert.True(first["status"]!.GetValue<bool>());
        Assert.Equal("Transaction successful, Unable to send receipt. Reason: Invalid or no email address not-an-email detected.",
            first["statusMessage"]!.ToString());
        Assert.Equal(first["receiptNo"]!.ToString(), again["receiptNo"]!.ToString());
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
    }

    [Fact]
    public async Task Verify_of_a_payment_the_gateway_answer_does_not_show_paid_keeps_that_answer_and_mails_nothing()
    {
        var pending = await api.PostPaymentAsync();
        var mismatched = await PaidPaymentAsync();
        // Lowering the stored amount to 1400 after paying 1500 makes the gateway's answer disagree
        // with the log. Verification must report the mismatch and send no mail to the fresh
        // address.
        await api.Database.ScalarAsync<object>("UPDATE \"Payments\".\"TransactionLogs\" SET \"AmountPaid\" = 1400 WHERE \"TransactionReferenceNumber\" = @reference",
            ("reference", mismatched));
        var email = $"{Guid.NewGuid():N}@example.com";

        var pendingValue = await VerifyAsync(pending, "not-an-email");
        var mismatchedValue = await VerifyAsync(mismatched, email);

        Assert.False(pendingValue["status"]!.GetValue<bool>());
        Assert.Equal("Transaction pending", pendingValue["statusMessage"]!.ToString());
        Assert.False(mismatchedValue["status"]!.GetValue<bool>());
        Assert.StartsWith("Amount 1,400.00 Paid Mismatched", mismatchedValue["statusMessage"]!.ToString());
        Assert.DoesNotContain(Directory.GetFiles(api.MailFolder, "*.eml"),
            file => MimeMessage.Load(file).To.Mailboxes.Any(mailbox => mailbox.Address == email));
    }

    /// <summary>
    /// Verifying first with an invalid email gives a receipt without mail. Printing by reference
    /// and by assessment number must both name and save the same file, the lower-cased reference
    /// with .pdf, and that file must be served as a PDF.
    /// </summary>
    [Fact]
    public async Task Print_by_reference_or_assessment_number_saves_the_receipt_and_serves_it()
    {
        var assessmentNo = $"ASM-{Guid.NewGuid():N}";
        var reference = await PaidPaymentAsync(assessmentNo);
        await VerifyAsync(reference, "not-an-email");

        foreach (var transactionId in new[] { reference, assessmentNo })
        {
            var value = (await _client.GetFromJsonAsync<JsonObject>($"/api/v1/payment/printPaymentTransaction?transactionId={transactionId}"))!["value"]!;
            var receiptUrl = new Uri(value["receiptUrl"]!.ToString());

            Assert.Equal($"/receipts/{reference.ToLower()}.pdf", receiptUrl.AbsolutePath);
            Assert.True(File.Exists(Path.Combine(Directory.GetCurrentDirectory(), "PdfReceiptGeneratedFiles", $"{reference.ToLower()}.pdf")));
            AssertPdf(await _client.GetByteArrayAsync(receiptUrl.AbsolutePath));
        }
    }

    /// <summary>
    /// An unpaid payment that was never verified is refused with 404 and Transaction pending. A
    /// paid one gets an RCP receipt number, which is stored on its log.
    /// </summary>
    [Fact]
    public async Task Print_of_a_never_verified_payment_asks_the_gateway_and_refuses_an_unpaid_one()
    {
        var unpaid = await api.PostPaymentAsync();
        var paid = await PaidPaymentAsync();

        var refused = await _client.GetAsync($"/api/v1/payment/printPaymentTransaction?transactionId={unpaid}");
        var printed = (await _client.GetFromJsonAsync<JsonObject>($"/api/v1/payment/printPaymentTransaction?transactionId={paid}"))!["value"]!;

        Assert.Equal(HttpStatusCode.NotFound, refused.StatusCode);
        Assert.Contains("Transaction pending", await refused.Content.ReadAsStringAsync());
        Assert.StartsWith("RCP", printed["receiptNo"]!.ToString());
        Assert.Equal(printed["receiptNo"]!.ToString(), await ReceiptNumberAsync(paid));
    }

    /// <summary>
    /// Printing by this assessment number after a retry is expected to fail with 404, and the body
    /// must give the reason without any exception text.
    /// </summary>
    [Fact]
    public async Task Print_that_fails_answers_its_reason_without_the_exception()
    {
        var assessmentNo = $"ASM-{Guid.NewGuid():N}";
        var reference = await api.PostPaymentAsync(assessmentNo: assessmentNo);
        (await _client.GetAsync($"/api/v1/payment/retryPaymentTransaction?transactionId={reference}")).EnsureSuccessStatusCode();

        var response = await _client.GetAsync($"/api/v1/payment/printPaymentTransaction?transactionId={assessmentNo}");

        Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
        Assert.DoesNotContain("Exception:", await response.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// The test waits for the notice queued by verification before clearing ReemsUploadStatus.
    /// Without that wait, the queued notice could set the flag again and the check after the
    /// trigger would pass without the recurring job. The jobs run in order, so the assessment
    /// notice sees an uploaded log, the state the repository tests set up. The written file gives
    /// the clean-up job a receipt to remove.
    /// </summary>
    [Fact]
    public async Task Recurring_jobs_send_the_batch_notices_and_clear_the_receipt_folder()
    {
        var jobs = api.Factory.Services.GetRequiredService<IRecurringJobManager>();
        var assessmentNo = $"ASM-{Guid.NewGuid():N}";
        var reference = await PaidPaymentAsync(assessmentNo);
        await VerifyAsync(reference, "not-an-email");
        Assert.True(await EventuallyAsync(reference, "ReemsUploadStatus"));
        await api.Database.ScalarAsync<object>("UPDATE \"Payments\".\"TransactionLogs\" SET \"ReemsUploadStatus\" = false WHERE \"TransactionReferenceNumber\" = @reference",
            ("reference", reference));
        var receipt = Path.Combine(Directory.GetCurrentDirectory(), "PdfReceiptGeneratedFiles", $"{Guid.NewGuid():N}.pdf");
        await File.WriteAllTextAsync(receipt, "%PDF");

        jobs.Trigger("notify-collection-service");
        Assert.True(await EventuallyAsync(reference, "ReemsUploadStatus"));
        jobs.Trigger("notify-assessment-repository");
        Assert.True(await EventuallyAsync(reference, "HasAssessRepoUpdated"));
        jobs.Trigger("clean-up-pdf-receipts");
        Assert.True(await EventuallyAsync(() => Task.FromResult(!File.Exists(receipt))));
    }
}
