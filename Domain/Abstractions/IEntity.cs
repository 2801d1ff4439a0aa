/*
 * Contract for entities that collect domain events until cleared.
 */
using System.Collections.Generic;

namespace Domain.Abstractions;

public interface IEntity
{
    IReadOnlyList<IDomainEvent> GetDomainEvents();

    void ClearDomainEvents();
}
