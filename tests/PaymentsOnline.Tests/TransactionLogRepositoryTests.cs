/*
 * Tests the transaction log repository as AddInfrastructure registers it, against one fresh
 * database per test class. The services use merchant code DEMO and receipt prefix RCP from
 * InfrastructureServices. Each test seeds its logs with SaveLogAsync and resolves the repository
 * from a new scope.
 */
using Domain.Entities.PaymentTransactionsLog;
using Microsoft.Extensions.DependencyInjection;
using PaymentsOnline.Tests.Support;

namespace PaymentsOnline.Tests;

/// <summary>
/// The transaction log repository on PostgreSQL, as AddInfrastructure registers it.
/// </summary>
public class TransactionLogRepositoryTests : IClassFixture<PaymentsDatabase>
{
    private readonly PaymentsDatabase _database;
    private readonly ServiceProvider _services;

    public TransactionLogRepositoryTests(PaymentsDatabase database)
    {
        _database = database;
        // xUnit creates a new class instance for each test, so each test gets its own service
        // provider over the database shared by the class.
        _services = InfrastructureServices.Build(database);
    }

    [Fact]
    public async Task Each_reference_number_is_new_and_starts_with_merchant_code_and_year()
    {
        var repository = _services.CreateScope().ServiceProvider.GetRequiredService<ITransactionLogRepository>();

        var (first, _, _) = await repository.GeUniqueTransactionRefNumberAsync();
        var (second, _, _) = await repository.GeUniqueTransactionRefNumberAsync();

        // DEMO is the MerchantCode setting from InfrastructureServices.Build.
        Assert.StartsWith($"DEMO{DateTime.Now.Year}", first);
        Assert.NotEqual(first, second);
    }

    /// <summary>
    /// Each seeded log is for 1500.00. Code 00 with a matching amount is approved. Code 02 is
    /// declined. Code 00 with 1,400.00 reported fails with the mismatch message, so it gets no
    /// receipt.
    /// </summary>
    [Theory]
    [InlineData("00", "1500.00", true, "Approved")]
    [InlineData("02", "1500.00", false, "Declined")]
    [InlineData("00", "1,400.00", false, "Amount 1,500.00 Paid Mismatched From Payment Switch Payment")]
    public async Task Gateway_answer_is_recorded_by_code_and_amount(string code, string amount, bool successful, string message)
    {
        var reference = await _services.SaveLogAsync();
        var repository = _services.CreateScope().ServiceProvider.GetRequiredService<ITransactionLogRepository>();

        var result = await repository.ValidatePaymentProviderResponse(reference, code, code == "00" ? "Approved" : "Declined",
            "{}", amount, "058", "PAY-REF-1");

        Assert.Equal(successful, result.Value.IsSuccessful);
        Assert.StartsWith(message, result.Value.ResponseMessage);
        var log = await repository.GetTransactionLogByTransRefNoAsync(reference);
        Assert.Equal(successful, log.TransactionSuccessful);
        Assert.StartsWith(message, log.TransactionStatusMessage);
        // A receipt starting with the RCP prefix is expected only on success; a null receipt
        // counts as false.
        Assert.Equal(successful, log.ReceiptNumber?.StartsWith("RCP") ?? false);
    }

    [Fact]
    public async Task A_reply_that_comes_again_for_a_paid_log_keeps_its_receipt_and_upload_flag()
    {
        var reference = await _services.SaveLogAsync();
        // Each call resolves the repository from a new scope.
        ITransactionLogRepository Repository() => _services.CreateScope().ServiceProvider.GetRequiredService<ITransactionLogRepository>();
        var first = await Repository().ValidatePaymentProviderResponse(reference, "00", "Approved", "{}", "1500.00", "058", "PAY-REF-1");
        // The upload flag is set directly in the database between the two replies, so the test can
        // check that the repeated approval leaves it true.
        await _database.ScalarAsync<object>("UPDATE \"Payments\".\"TransactionLogs\" SET \"ReemsUploadStatus\" = true WHERE \"TransactionReferenceNumber\" = @reference",
            ("reference", reference));

        var again = await Repository().ValidatePaymentProviderResponse(reference, "00", "Approved", "{}", "1500.00", "058", "PAY-REF-1");

        var log = await Repository().GetTransactionLogByTransRefNoAsync(reference);
        Assert.True(again.Value.IsSuccessful);
        Assert.Equal(first.Value.ReceiptNo, again.Value.ReceiptNo);
        Assert.Equal(first.Value.ReceiptNo, log!.ReceiptNumber);
        Assert.True(log.ReemsUploadStatus);
    }

    [Fact]
    public async Task Transactions_by_email_are_newest_first_up_to_the_limit()
    {
        var email = $"{Guid.NewGuid():N}@example.com";
        // The logs are saved out of date order, so ordering by insertion would fail the test. With
        // limit 2, only newest and middle should come back. The random email keeps other tests'
        // logs in the shared database out of the results.
        var oldest = await _services.SaveLogAsync(email, DateTime.Now.AddDays(-2));
        var newest = await _services.SaveLogAsync(email, DateTime.Now);
        var middle = await _services.SaveLogAsync(email, DateTime.Now.AddDays(-1));
        var repository = _services.CreateScope().ServiceProvider.GetRequiredService<ITransactionLogRepository>();

        var logs = await repository.GetTransactionsByEmailOrRefAsync(email, null!, limit: 2);

        Assert.Equal([newest, middle], logs.Select(log => log.TransactionReferenceNumber));
    }
}
