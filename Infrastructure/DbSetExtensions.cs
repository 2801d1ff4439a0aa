using Microsoft.EntityFrameworkCore;

namespace Infrastructure;

/// <summary>
/// Extensions that reuse an entity already tracked by the context instead of attaching a second
/// copy.
/// </summary>
public static class DbSetExtensions
{
    /// <summary>
    /// Get a entity by query in local or create a attached entity from db
    /// </summary>
    /// <param name="collection">set to be searched/attached (ex. dbContext.MySet)</param>
    /// <param name="searchLocalQuery">predicate to search in sate local</param>
    /// <param name="getAttachItem">entity to be searched and attached in not in local state yet</param>
    /// <returns></returns>
    public static T GetLocalOrAttach<T>(this DbSet<T> collection, Func<T, bool> searchLocalQuery, Func<T> getAttachItem) where T : class
    {
        // Local holds only entities this context already tracks, so the search runs in memory and
        // issues no query.
        T entityInLocal = collection.Local.FirstOrDefault(searchLocalQuery);

        if (entityInLocal is not null)
            return entityInLocal;

        // Attaching marks the new instance Unchanged; if another instance with the same key is
        // tracked but missed by the predicate, Attach throws.
        entityInLocal = getAttachItem();
        collection.Attach(entityInLocal);
        return entityInLocal;
    }
}
