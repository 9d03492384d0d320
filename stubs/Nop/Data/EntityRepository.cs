// Stand-in for nopCommerce (Nop.Data): written from the plugin's calls, not nopCommerce's code.
using System.Linq.Expressions;
using LinqToDB;
using Nop.Core;

namespace Nop.Data;

/// <summary>
/// Repository over a linq2db data context on the SQLite database; Table queries run as SQL
/// </summary>
public class EntityRepository<TEntity> : IRepository<TEntity> where TEntity : BaseEntity
{
    private readonly IDataContext _dataContext;

    public EntityRepository(IDataContext dataContext)
    {
        _dataContext = dataContext;
    }

    public IQueryable<TEntity> Table => _dataContext.GetTable<TEntity>();

    public async Task<TEntity> GetByIdAsync(int? id) =>
        id is > 0 ? await Table.FirstOrDefaultAsync(entity => entity.Id == id.Value) : null;

    public async Task<IList<TEntity>> GetByIdsAsync(IList<int> ids)
    {
        if (ids is null || ids.Count == 0)
            return [];

        var entities = (await Table.Where(entity => ids.Contains(entity.Id)).ToListAsync()).ToDictionary(entity => entity.Id);

        return ids.Where(entities.ContainsKey).Select(id => entities[id]).ToList();
    }

    public async Task<IList<TEntity>> GetAllAsync(Func<IQueryable<TEntity>, IQueryable<TEntity>> func = null) =>
        await (func?.Invoke(Table) ?? Table).ToListAsync();

    public Task<IPagedList<TEntity>> GetAllPagedAsync(Func<IQueryable<TEntity>, IQueryable<TEntity>> func = null, int pageIndex = 0, int pageSize = int.MaxValue) =>
        (func?.Invoke(Table) ?? Table).ToPagedListAsync(pageIndex, pageSize);

    /// <summary>
    /// In this stub publishEvent is ignored on insert, update and delete, so no entity events are
    /// published, unlike nopCommerce's repository.
    /// </summary>
    public async Task InsertAsync(TEntity entity, bool publishEvent = true)
    {
        ArgumentNullException.ThrowIfNull(entity);
        entity.Id = await _dataContext.InsertWithInt32IdentityAsync(entity);
    }

    public async Task UpdateAsync(TEntity entity, bool publishEvent = true)
    {
        ArgumentNullException.ThrowIfNull(entity);
        await _dataContext.UpdateAsync(entity);
    }

    /// <summary>
    /// Always a hard delete here, while nopCommerce's repository only sets Deleted on
    /// soft-deletable entities such as orders.
    /// </summary>
    public async Task DeleteAsync(TEntity entity, bool publishEvent = true)
    {
        ArgumentNullException.ThrowIfNull(entity);
        await _dataContext.DeleteAsync(entity);
    }

    public async Task DeleteAsync(IList<TEntity> entities, bool publishEvent = true)
    {
        ArgumentNullException.ThrowIfNull(entities);
        var ids = entities.Select(entity => entity.Id).ToList();
        await Table.Where(entity => ids.Contains(entity.Id)).DeleteAsync();
    }

    public Task<int> DeleteAsync(Expression<Func<TEntity, bool>> predicate) => Table.Where(predicate).DeleteAsync();
}
