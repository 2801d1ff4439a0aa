/*
 * Contract for explicit transactions, retried work and saving changes. PersistChangesAsync takes
 * optional flags that all default to false, with an empty user id by default.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Domain.Abstractions;

public interface IUnitOfWork
{
    Task BeginTransactionAsync(CancellationToken cancellationToken);
    Task CommitTransactionAsync(CancellationToken cancellationToken);
    Task RollbackTransactionAsync(CancellationToken cancellationToken);
    Task RetryOnExceptionAsync(Func<Task> func);
    Task<int> PersistChangesAsync(string userId = "", bool inOutboxMessage = false,
        bool raisedEvent = false, bool includeAudit = false, CancellationToken cancellationToken = default);
    Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
}
