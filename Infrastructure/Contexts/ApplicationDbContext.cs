/*
 * EF Core context for the payments database that also serves as the unit of work. Repositories
 * stage changes on it. Callers open a transaction, save through PersistChangesAsync, then commit
 * or roll back; with retry-on-failure enabled, that sequence has to run inside
 * RetryOnExceptionAsync. Saving takes the domain events off tracked entities, can store them as
 * outbox rows and publish them after the write, and can add one audit row per changed entity.
 */
using Domain.Abstractions;
using Domain.Entities.Audits;
using Domain.Entities.MerchantPaymentProviders;
using Domain.Entities.MerchantSettings;
using Domain.Entities.PaymentProviderFailureLogs;
using Domain.Entities.PaymentProviderRevenueMappings;
using Domain.Entities.PaymentProviderSettings;
using Domain.Entities.PaymentProviderTransactionLogs;
using Domain.Enums;
using Infrastructure.OutBox;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Newtonsoft.Json;

namespace Infrastructure.Contexts;

/// <summary>
/// The EF Core session over the payments database, and the unit of work that saves it.
/// </summary>
public sealed class ApplicationDbContext : DbContext, IUnitOfWork
{
    private readonly IPublisher _publisher;

    public ApplicationDbContext(DbContextOptions<ApplicationDbContext> options, IPublisher publisher)
        : base(options)
    {
        _publisher = publisher;
    }

    public DbSet<PaymentTransactionLogs> PaymentTransactionLogs { get; set; }
    public DbSet<PaymentGatewayFailureLogs> PaymentGatewayFailureLogs { get; set; }
    public DbSet<PaymentProviderRevenueMapping> PaymentProviderRevenueMappings { get; set; }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.ApplyConfigurationsFromAssembly(typeof(ApplicationDbContext).Assembly);

        // Merchant and Audit have no configuration of their own; the strongly typed keys and
        // foreign keys are stored as their Guid values.
        modelBuilder.Entity<Merchant>().ToTable("Merchant", "Settings");
        // Each conversion stores the wrapper's Value and rebuilds the wrapper on read; without it
        // EF Core cannot map the id type to a column.
        modelBuilder.Entity<Merchant>().Property(merchant => merchant.Id).HasConversion(id => id.Value, value => new MerchantId(value));
        modelBuilder.Entity<Audit>().Property(audit => audit.Id).HasConversion(id => id.Value, value => new AuditId(value));
        modelBuilder.Entity<PaymentProvider>().Property(provider => provider.MerchantId).HasConversion(id => id.Value, value => new MerchantId(value));
        modelBuilder.Entity<PaymentProviderRevenueMapping>().Property(mapping => mapping.MerchantId).HasConversion(id => id.Value, value => new MerchantId(value));
        modelBuilder.Entity<PaymentProviderRevenueMapping>().Property(mapping => mapping.PaymentProviderId).HasConversion(id => id.Value, value => new PaymentProviderId(value));
        modelBuilder.Entity<PaymentGatewayFailureLogs>().Property(log => log.PaymentProviderId).HasConversion(id => id.Value, value => new PaymentProviderId(value));
        modelBuilder.Entity<PaymentTransactionLogs>().Property(log => log.PaymentProviderId).HasConversion(id => id.Value, value => new PaymentProviderId(value));
        modelBuilder.Entity<MerchantPaymentProvider>().Property(provider => provider.PaymentProviderId).HasConversion(id => id.Value, value => new PaymentProviderId(value));
    }

    public async Task BeginTransactionAsync(CancellationToken cancellationToken)
    {
        // The transaction is held on Database as the current one; commit and rollback below act on
        // it, so all three calls must go to the same context instance.
        await Database.BeginTransactionAsync(cancellationToken);
    }

    public async Task CommitTransactionAsync(CancellationToken cancellationToken)
    {
        // Uses the plain SaveChangesAsync, so committing adds no outbox rows, audits or event
        // publishing; call PersistChangesAsync first when those are needed.
        await SaveChangesAsync(cancellationToken);
        await Database.CommitTransactionAsync(cancellationToken);
    }

    public async Task RollbackTransactionAsync(CancellationToken cancellationToken)
    {
        await Database.RollbackTransactionAsync(cancellationToken);
    }

    /// <summary>
    /// Runs the work through the provider's execution strategy, so a transient failure retries it.
    /// </summary>
    public Task RetryOnExceptionAsync(Func<Task> func)
    {
        // The whole delegate is replayed on a transient failure, so it must open its own
        // transaction and be able to run again from the start.
        return Database.CreateExecutionStrategy().ExecuteAsync(func);
    }

    /// <summary>
    /// Saves the staged changes. The entities' raised domain events are taken off them and, as the
    /// flags ask, stored as outbox messages and published after the save; changed rows can be
    /// recorded as audits.
    /// </summary>
    public async Task<int> PersistChangesAsync(string userId = "", bool inOutboxMessage = false,
        bool raisedEvent = false, bool includeAudit = false, CancellationToken cancellationToken = default)
    {
        // Events are copied and then cleared on every tracked entity before the save, so a second
        // call cannot store or publish them twice; if the save then fails, the entities no longer
        // hold them.
        var domainEvents = ChangeTracker.Entries<IEntity>()
            .SelectMany(entry =>
            {
                var events = entry.Entity.GetDomainEvents();
                entry.Entity.ClearDomainEvents();
                return events;
            })
            .ToList();

        if (inOutboxMessage)
        {
            // One row per event: the event's class name as its type and its Newtonsoft JSON as its
            // content; OutboxMessage entries are later skipped by the audit step.
            Set<OutboxMessage>().AddRange(domainEvents.Select(domainEvent => new OutboxMessage(Guid.NewGuid(),
                DateTime.UtcNow, domainEvent.GetType().Name, JsonConvert.SerializeObject(domainEvent))));
        }

        if (includeAudit)
        {
            // ToList takes a snapshot of the entries before AddRange, because adding Audit
            // entities to the tracker would change the sequence being read.
            Set<Audit>().AddRange(ChangeTracker.Entries()
                .Where(entry => entry.Entity is not Audit && entry.Entity is not OutboxMessage
                    && entry.State is EntityState.Added or EntityState.Modified or EntityState.Deleted)
                .Select(entry => CreateAudit(entry, userId))
                .ToList());
        }

        var result = await base.SaveChangesAsync(cancellationToken);

        if (raisedEvent)
        {
            // Publishing runs after the write, one event at a time in the order raised. A handler
            // that throws stops the remaining events and reaches the caller, although the rows are
            // already written, and are still uncommitted if a transaction is open.
            foreach (var domainEvent in domainEvents)
            {
                await _publisher.Publish(domainEvent, cancellationToken);
            }
        }

        return result;
    }

    private static Audit CreateAudit(EntityEntry entry, string userId)
    {
        var type = entry.State switch
        {
            EntityState.Added => AuditType.Create,
            EntityState.Deleted => AuditType.Delete,
            _ => AuditType.Update
        };

        // A deleted row passes its original values as JSON, "{}" for current values, null for the
        // modified list and its key as JSON. A created row passes null for the original values and
        // for the modified list. An update lists only the modified property names, such as
        // ["Amount"].
        return Audit.CreateAudit(userId,
            type.ToString(),
            entry.Metadata.GetTableName() ?? entry.Metadata.Name,
            DateTime.UtcNow,
            type == AuditType.Create ? null! : ValuesAsJson(entry.Properties, property => property.OriginalValue),
            type == AuditType.Delete ? "{}" : ValuesAsJson(entry.Properties, property => property.CurrentValue),
            type == AuditType.Update
                ? JsonConvert.SerializeObject(entry.Properties.Where(property => property.IsModified).Select(property => property.Metadata.Name))
                : null!,
            ValuesAsJson(entry.Properties.Where(property => property.Metadata.IsPrimaryKey()), property => property.CurrentValue));
    }

    private static string ValuesAsJson(IEnumerable<PropertyEntry> properties, Func<PropertyEntry, object?> value)
    {
        // Builds one JSON object keyed by property name; strongly typed ids are serialised as the
        // wrapper object, not the converted column value.
        return JsonConvert.SerializeObject(properties.ToDictionary(property => property.Metadata.Name, value));
    }
}
