/*
 * Checks the request rules that AddApplication registers, without running any handler. Each test
 * builds the request pipeline's ValidationBehavior by hand, using the validators from the
 * container and a next step that only returns a successful Result. A request therefore either
 * throws ValidationException from a validator or comes back as a success. The last two tests
 * check, without the pipeline, how TransactionLogDto turns the gateway outcome into a status and
 * what the payment factory hands out.
 */
using Application;
using Application.Abstractions.ExternalServiceCommunication;
using Application.Behaviours;
using Application.UseCases.Payments.GetTransaction;
using Application.UseCases.Payments.PostTransaction;
using Domain.Primitives;
using FluentValidation;
using Microsoft.Extensions.DependencyInjection;
using ValidationException = Application.Exceptions.ValidationException;

namespace PaymentsOnline.Tests;

/// <summary>
/// The rules the request pipeline applies before any handler runs, as AddApplication registers them.
/// </summary>
public class ApplicationRulesTests
{
    private readonly ServiceProvider _services;

    /// <summary>
    /// xUnit makes a new instance of the class for each test, so every test resolves its validators
    /// from a fresh provider.
    /// </summary>
    public ApplicationRulesTests()
    {
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddApplication();
        _services = services.BuildServiceProvider();
    }

    /// <summary>
    /// The defaults make a command meant to keep every rule, and the theory varies only surname,
    /// amount and email. The other positional arguments, including the null! ones, just fill the
    /// record's constructor.
    /// </summary>
    private static PostTransactionCommand Command(string surname = "Okafor", decimal amount = 1500m, string email = "payer@example.com") =>
        new("REV-001", "Land Use Charge", "AG-01", "Lands Agency", email, null, amount, surname, "Ada", "1 Marina",
            "08030000000", false, null, "Nigeria", "Lagos", "Ikeja", null!, null!, null!, null!, null!, "Ada", "Individual", "DEMO");

    /// <summary>
    /// The behaviour gets every IValidator&lt;TRequest&gt; that AddApplication registered. The next
    /// delegate takes the handler's place and returns Result.Success with a default value, so
    /// IsSuccess only shows that validation let the request through.
    /// </summary>
    private async Task<Result<T>> Send<TRequest, T>(TRequest request) where TRequest : Application.Abstractions.IRequestWrapper<T>
    {
        var behavior = new ValidationBehavior<TRequest, Result<T>>(_services.GetServices<IValidator<TRequest>>());
        return await behavior.Handle(request, _ => Task.FromResult(Result.Success<T>(default!)), CancellationToken.None);
    }

    /// <summary>
    /// Each row breaks one rule. Assert.Contains looks for its message among all the errors, so the
    /// row still passes if the command breaks further rules.
    /// </summary>
    [Theory]
    [InlineData("", 1500, "payer@example.com", "Surname must be supplied.")]
    [InlineData("Okafor", 0, "payer@example.com", "Amount Paid must be greater than 0.")]
    [InlineData("Okafor", 1500, "not-an-email", "Email must be supplied.")]
    public async Task PostTransaction_breaking_a_rule_throws_ValidationException_with_its_message(string surname, decimal amount, string email, string message)
    {
        var exception = await Assert.ThrowsAsync<ValidationException>(() =>
            Send<PostTransactionCommand, PostTransactionResponse>(Command(surname, amount, email)));

        Assert.Contains(exception.Errors, error => error.ErrorMessage == message);
    }

    [Fact]
    public async Task PostTransaction_that_keeps_the_rules_reaches_the_handler()
    {
        var result = await Send<PostTransactionCommand, PostTransactionResponse>(Command());

        Assert.True(result.IsSuccess);
    }

    /// <summary>
    /// Both fields are empty or whitespace. The expected message shows that a blank email counts as
    /// not given.
    /// </summary>
    [Fact]
    public async Task Transactions_query_with_neither_email_nor_reference_is_rejected()
    {
        var exception = await Assert.ThrowsAsync<ValidationException>(() =>
            Send<GetTransactionsByEmailOrRefQuery, IReadOnlyList<TransactionLogDto>>(new GetTransactionsByEmailOrRefQuery(" ", "")));

        Assert.Contains(exception.Errors, error => error.ErrorMessage == "At least one of Email or TransactionReference must be provided.");
    }

    /// <summary>
    /// A null TransactionSuccessful, meaning the gateway has not answered, reads as Pending rather
    /// than Failed.
    /// </summary>
    [Theory]
    [InlineData(true, "Successful")]
    [InlineData(false, "Failed")]
    [InlineData(null, "Pending")]
    public void TransactionStatus_reads_the_gateway_outcome(bool? successful, string status)
    {
        Assert.Equal(status, new TransactionLogDto { TransactionSuccessful = successful }.TransactionStatus);
    }

    /// <summary>
    /// The service is called with the factory's base request model, and the test expects the
    /// concrete response type back in Value.
    /// </summary>
    [Fact]
    public async Task Payment_factory_hands_out_the_gateway_service_under_the_base_models()
    {
        var service = new PaymentFactory().GetPaymentServiceProvider("DALVEVO");

        var result = await service.PostTransactionToPaymentProviderAsync(new ElvelixPaymentRequestModel { PaymentRef = "DEMO202600000001" });

        Assert.IsType<ElvelixPaymentResponseModel>(result.Value);
    }
}
