/*
 * Registers the application layer with the container: MediatR handlers from this assembly wrapped
 * in pipeline behaviours, plus the FluentValidation validators and AutoMapper profiles found in
 * the same assembly.
 */
using FluentValidation;
using MediatR;
using Microsoft.Extensions.DependencyInjection;
using Application.Behaviours;

namespace Application;

public static class DependencyInjection
{
    public static void AddApplication(this IServiceCollection services)
    {
        services.AddMediatR(configuration =>
        {
            configuration.RegisterServicesFromAssembly(typeof(DependencyInjection).Assembly);
            // MediatR runs behaviours in the order they are added, so logging is outermost and the
            // transaction behaviour sits closest to the handler; reordering these lines changes
            // what each behaviour sees.
            configuration.AddOpenBehavior(typeof(LoggingBehavior<,>), ServiceLifetime.Transient);
            configuration.AddOpenBehavior(typeof(ValidationBehavior<,>), ServiceLifetime.Transient);
            configuration.AddOpenBehavior(typeof(TimingBehavior<,>), ServiceLifetime.Transient);
            configuration.AddOpenBehavior(typeof(QueryCachingBehavior<,>), ServiceLifetime.Transient);
            configuration.AddOpenBehavior(typeof(TransactionBehavior<,>), ServiceLifetime.Transient);
        });
        services.AddValidatorsFromAssembly(typeof(DependencyInjection).Assembly, includeInternalTypes: true);
        services.AddAutoMapper(typeof(DependencyInjection).Assembly);
    }
}
