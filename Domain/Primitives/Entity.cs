using Domain.Abstractions;

namespace Domain.Primitives;

/// <summary>
/// Base of every entity: a strongly typed id and the domain events raised since the last save.
/// </summary>
public abstract class Entity<TId> : IEntity
{
    private readonly List<IDomainEvent> _domainEvents = new();

    protected Entity(TId id)
    {
        Id = id;
    }

    protected Entity()
    {
    }

    public TId Id { get; private set; } = default!;

    public IReadOnlyList<IDomainEvent> GetDomainEvents() => _domainEvents.ToList();

    public void ClearDomainEvents() => _domainEvents.Clear();

    protected void RaiseDomainEvent(IDomainEvent domainEvent) => _domainEvents.Add(domainEvent);
}
