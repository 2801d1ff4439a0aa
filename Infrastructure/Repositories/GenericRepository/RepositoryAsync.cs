/*
 * Generic base repository over ApplicationDbContext for entities keyed by TEntityId. Derived
 * repositories pass the context to the protected constructor and use DbContext for their own
 * queries. Add, Update and Delete only change the tracker's state. Nothing reaches the database
 * until the context is saved, for example through IUnitOfWork.
 */
using System.Collections.Generic;
using Domain.Primitives;
using Microsoft.EntityFrameworkCore;
using Infrastructure.Contexts;

namespace Infrastructure.Repositories.GenericRepository;

public class RepositoryAsync<TEntity, TEntityId> where TEntity : Entity<TEntityId>
{
    protected readonly ApplicationDbContext DbContext;

    protected RepositoryAsync(ApplicationDbContext dbContext)
    {
        DbContext = dbContext;
    }

    public virtual void Add(TEntity entity)
    {
        DbContext.Set<TEntity>().Add(entity);
    }

    public virtual void Adds(TEntity entity)
    {
        DbContext.Add(entity);
    }



    public virtual async Task AddAsync(TEntity entity, CancellationToken cancellationToken)
    {
        await DbContext.Set<TEntity>().AddAsync(entity, cancellationToken).ConfigureAwait(false);
    }





    /// <summary>
    /// Pages are 1-based: page 3 with size 20 skips 40 rows and returns rows 41 to 60. The results
    /// are untracked, so edits made to them need Update before they are saved.
    /// </summary>
    public async Task<IReadOnlyList<TEntity>> GetPagedReponseAsync(int pageNumber, int pageSize, CancellationToken cancellationToken)
    {
        // Ordered by key, so successive pages neither overlap nor skip rows.
        return await DbContext.Set<TEntity>()
            .OrderBy(entity => entity.Id)
            .Skip((pageNumber - 1) * pageSize)
            .Take(pageSize)
            .AsNoTracking()
            .ToListAsync(cancellationToken);
    }


    public async Task<TEntity> AddAndReturnEntityAsync(TEntity entity, CancellationToken cancellationToken)
    {
        await DbContext.Set<TEntity>().AddAsync(entity, cancellationToken);
        return entity;
    }
    public async Task<TEntity> GetByIdAsync(TEntityId id, CancellationToken cancellationToken = default)
    {
        // Yields null when no row has the given id.
        return await DbContext.Set<TEntity>().FirstOrDefaultAsync(x => x.Id.Equals(id), cancellationToken);
    }

    public async Task<IReadOnlyList<TEntity>> GetAllAsync(CancellationToken cancellationToken)
    {
        return await DbContext.Set<TEntity>().ToListAsync(cancellationToken);
    }
    public void Update(TEntity entity)
    {
        DbContext.Set<TEntity>().Update(entity);
    }

    public void Delete(TEntity entity)
    {
        // For ISoftDeletable entities, the SoftDeleteInterceptor turns this removal into an update
        // when changes are saved asynchronously.
        DbContext.Set<TEntity>().Remove(entity);
    }
}
