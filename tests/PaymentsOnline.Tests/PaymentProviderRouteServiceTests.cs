using Application.Abstractions.ExternalServiceCommunication;
using Domain.Abstractions;
using Domain.Entities.MerchantSettings;
using Domain.Entities.PaymentProviderSettings;
using Domain.Entities.PaymentProviderTransactionLogs;
using Infrastructure.ExternalServiceCommunication;
using Microsoft.Extensions.DependencyInjection;
using PaymentsOnline.Tests.Support;

namespace PaymentsOnline.Tests;

/// <summary>
/// Round-robin routing over the merchant's gateways and their failure counters, on PostgreSQL.
/// </summary>
public class PaymentProviderRouteServiceTests : IClassFixture<PaymentsDatabase>, IAsyncLifetime
{
    private readonly ServiceProvider _services;

    public PaymentProviderRouteServiceTests(PaymentsDatabase database)
    {
        _services = InfrastructureServices.Build(database);
    }

    private PaymentProviderRouteService RouteService(IServiceScope scope) =>
        (PaymentProviderRouteService)scope.ServiceProvider.GetRequiredService<IPaymentProviderRouteService>();

    /// <summary>
    /// A second gateway beside the seeded ElvelixPaymentSwitch, added once per database.
    /// </summary>
    public async Task InitializeAsync()
    {
        using var scope = _services.CreateScope();
        var providers = scope.ServiceProvider.GetRequiredService<IPaymentProviderRepository>();
        if (await providers.GetProviderByNameAsync("InterSwitch") is null)
        {
            var merchant = await scope.ServiceProvider.GetRequiredService<IMerchantRepository>().GetMerchantByCodeAsync();
            await providers.AddAsync(PaymentProvider.CreatePaymentProviderName("InterSwitch", "http://localhost/", "pay", "044",
                "Second Bank", "0441", "Main", merchant.Id, "ISW1", "WEB"));
            await scope.ServiceProvider.GetRequiredService<IUnitOfWork>().SaveChangesAsync();
        }
    }

    public Task DisposeAsync() => Task.CompletedTask;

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
}
