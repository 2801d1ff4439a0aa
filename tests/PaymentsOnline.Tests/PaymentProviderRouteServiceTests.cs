/*
 * Tests the gateway routing service against PostgreSQL through a database fixture shared by every
 * test in the class. The constructor builds the infrastructure services, and InitializeAsync makes
 * sure a second gateway exists, so round robin has two to alternate between. Each test resolves
 * the route service in its own scope and casts it to the concrete class. The database, the gateway
 * rows and the failure counters persist between tests. For that reason the tests reactivate
 * gateways in finally blocks and reset the counters they raise.
 */
using Application.Abstractions.ExternalServiceCommunication;
using Domain.Abstractions;
using Domain.Entities.MerchantSettings;
using Domain.Entities.PaymentProviderSettings;
using Domain.Entities.PaymentProviderTransactionLogs;
using Domain.Entities.PaymentTransactionsLog;
using Infrastructure.ExternalServiceCommunication;
using Microsoft.Extensions.DependencyInjection;
using PaymentsOnline.Tests.Support;

namespace PaymentsOnline.Tests;

/// <summary>
/// Round-robin routing over the merchant's gateways and their failure counters, on PostgreSQL.
/// </summary>
public class PaymentProviderRouteServiceTests : IClassFixture<PaymentsDatabase>, IAsyncLifetime
{
    private readonly PaymentsDatabase _database;
    private readonly ServiceProvider _services;

    public PaymentProviderRouteServiceTests(PaymentsDatabase database)
    {
        _database = database;
        _services = InfrastructureServices.Build(database);
    }

    /// <summary>
    /// The cast reaches the concrete PaymentProviderRouteService, whose members the tests call
    /// directly.
    /// </summary>
    private PaymentProviderRouteService RouteService(IServiceScope scope) =>
        (PaymentProviderRouteService)scope.ServiceProvider.GetRequiredService<IPaymentProviderRouteService>();

    /// <summary>
    /// A second gateway beside the seeded ElvelixPaymentSwitch, added once per database.
    /// </summary>
    public async Task InitializeAsync()
    {
        // InitializeAsync runs before every test on the same database, so the lookup by name keeps
        // the second gateway from being inserted again. The new row is saved through the unit of
        // work so that later scopes can see it.
        using var scope = _services.CreateScope();
        var providers = scope.ServiceProvider.GetRequiredService<IPaymentProviderRepository>();
        if (await providers.GetProviderByNameAsync("InterSwitch") is null)
        {
            var merchant = await scope.ServiceProvider.GetRequiredService<IMerchantRepository>().GetMerchantByCodeAsync();
            await providers.AddAsync(PaymentProvider.CreatePaymentProvider("InterSwitch", "http://localhost/", "pay", "044",
                "Second Bank", "0441", "Main", merchant.Id, "ISW1", "WEB"));
            await scope.ServiceProvider.GetRequiredService<IUnitOfWork>().SaveChangesAsync();
        }
    }

    public Task DisposeAsync() => Task.CompletedTask;

    /// <summary>
    /// Each pick is followed by a logged success, so the next pick reads that newest log. With two
    /// gateways A and B, a log for A gives B and then A again, which is why pick 0 equals pick 2
    /// but not pick 1. The first two picks are sorted before comparing, so the test does not depend
    /// on which gateway comes first.
    /// </summary>
    [Fact]
    public async Task Next_gateway_follows_the_newest_logged_index_and_wraps()
    {
        using var scope = _services.CreateScope();
        var reference = await _services.SaveLogAsync();
        var routeService = RouteService(scope);
        var gateways = new List<string?>();

        for (var payment = 0; payment < 3; payment++)
        {
            var gateway = await routeService.GetNextGatewayAsync();
            gateways.Add(gateway);
            await routeService.LogPaymentAsync(new PaymentProviderTransactionLogRequest
            {
                TransactionRefNumber = reference, PaymentGatewayName = gateway, AmountPaid = 1500m
            }, success: true);
        }

        Assert.Equal(gateways[2], gateways[0]);
        Assert.NotEqual(gateways[0], gateways[1]);
        Assert.Equal(["ElvelixPaymentSwitch", "InterSwitch"], gateways.Take(2).Order());
    }

    /// <summary>
    /// Three failures on one gateway and one on the other show that the counters are kept per name.
    /// The reset clears only the gateway it names.
    /// </summary>
    [Fact]
    public async Task Failures_are_counted_per_gateway_and_reset()
    {
        using var scope = _services.CreateScope();
        var routeService = RouteService(scope);
        var providers = scope.ServiceProvider.GetRequiredService<IPaymentProviderRepository>();
        var interSwitch = (await providers.GetProviderByNameAsync("InterSwitch"))!.Id.Value;
        var elvelix = (await providers.GetProviderByNameAsync("ElvelixPaymentSwitch"))!.Id.Value;

        await routeService.IncrementGatewayFailureCountAsync("InterSwitch", interSwitch);
        await routeService.IncrementGatewayFailureCountAsync("InterSwitch", interSwitch);
        await routeService.IncrementGatewayFailureCountAsync("InterSwitch", interSwitch);
        await routeService.IncrementGatewayFailureCountAsync("ElvelixPaymentSwitch", elvelix);

        Assert.Equal(3, await routeService.GetGatewayFailureCountAsync("InterSwitch"));
        Assert.Equal(1, await routeService.GetGatewayFailureCountAsync("ElvelixPaymentSwitch"));

        await routeService.ResetGatewayFailureCountAsync("InterSwitch");

        Assert.Equal(0, await routeService.GetGatewayFailureCountAsync("InterSwitch"));
        Assert.Equal(1, await routeService.GetGatewayFailureCountAsync("ElvelixPaymentSwitch"));
    }

    /// <summary>
    /// Two logged payments give the route service a history first. Naming a gateway to switch away
    /// from must then give the other one. With every gateway inactive, the answer is null.
    /// </summary>
    [Fact]
    public async Task Switching_away_from_a_gateway_passes_it_over_and_with_no_active_gateway_there_is_none()
    {
        using var scope = _services.CreateScope();
        var reference = await _services.SaveLogAsync();
        var routeService = RouteService(scope);
        for (var payment = 0; payment < 2; payment++)
        {
            await routeService.LogPaymentAsync(new PaymentProviderTransactionLogRequest
            {
                TransactionRefNumber = reference, PaymentGatewayName = await routeService.GetNextGatewayAsync(), AmountPaid = 1500m
            }, success: true);
        }

        Assert.Equal("InterSwitch", await routeService.GetNextGatewayAsync("ElvelixPaymentSwitch"));
        Assert.Equal("ElvelixPaymentSwitch", await routeService.GetNextGatewayAsync("InterSwitch"));

        await _database.SetGatewaysActiveAsync(false);
        try
        {
            Assert.Null(await routeService.GetNextGatewayAsync());
        }
        finally
        {
            // The fixture is shared, so gateways are reactivated even if the null assertion fails.
            await _database.SetGatewaysActiveAsync(true);
        }
    }

    /// <summary>
    /// This uses two providers, each allowed two failed windows. WaitAsync bounds the loop at 30 s,
    /// so a loop that never gives up fails the test with a timeout instead of hanging it. Each
    /// counter is expected to reach at least the window count. The counters are reset afterwards so
    /// later tests start from zero.
    /// </summary>
    [Fact]
    public async Task Round_robin_over_failing_gateways_gives_up_once_each_had_its_window()
    {
        var reference = await _services.SaveLogAsync();
        using var scope = _services.CreateScope();
        var routeService = RouteService(scope);
        var payment = new CreateTransactionLogDto { TransactionReferenceNumber = reference, AmountPaid = 1500m, Surname = "Okafor", Email = "payer@example.com" };

        var result = await routeService.ProcessPaymentWithRoundRobinAsync(payment, "InterSwitch", paymentProviderCount: 2, allowFailedWindowCount: 2)
            .WaitAsync(TimeSpan.FromSeconds(30));

        Assert.False(result!.IsSuccess);
        Assert.True(await routeService.GetGatewayFailureCountAsync("InterSwitch") >= 2);
        Assert.True(await routeService.GetGatewayFailureCountAsync("ElvelixPaymentSwitch") >= 2);
        await routeService.ResetGatewayFailureCountAsync("InterSwitch");
        await routeService.ResetGatewayFailureCountAsync("ElvelixPaymentSwitch");
    }
}
