using MediatR;

namespace Domain.Abstractions;

/// <summary>
/// Something an entity raised; it is published once the change that raised it is saved.
/// </summary>
public interface IDomainEvent : INotification
{
}
