/*
 * Intercepts async saves and turns each tracked deletion of an ISoftDeletable entity into an
 * update. The update flags the row as deleted and stamps it with the current UTC time.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Domain.Abstractions;

namespace Infrastructure.Repositories.SoftDeleteInterceptor;

public sealed class SoftDeleteInterceptor : SaveChangesInterceptor
{
    public override ValueTask<InterceptionResult<int>> SavingChangesAsync(
        DbContextEventData eventData,
        InterceptionResult<int> result,
        CancellationToken cancellationToken = default)
    {
        if (eventData.Context is null)
        {
            return base.SavingChangesAsync(eventData, result, cancellationToken);
        }

        var items = eventData.Context.ChangeTracker.Entries<ISoftDeletable>().Where(e => e.State == EntityState.Deleted);
        foreach (var item in items)
        {
            // Convert hard delete to soft delete
            item.State = EntityState.Modified;
            // Setting the state to Modified first marks every property as changed, so the whole
            // row is written along with the two flags.
            item.Entity.IsDeleted = true;
            item.Entity.DeletedOnUtc = DateTime.UtcNow;
        }

        return base.SavingChangesAsync(eventData, result, cancellationToken);
    }
}
