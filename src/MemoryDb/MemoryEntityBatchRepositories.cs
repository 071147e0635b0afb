/*
 * Implements the batch repositories on the MemoryRepository base and registers them as singletons,
 * so one instance of each serves the whole application. Batch listing filters with LINQ to
 * Objects. It then sorts by a dynamic sorting string, or newest first when none is given, and
 * pages the result. The row repositories filter by batch id and, where needed, by status.
 */
using System.Linq.Dynamic.Core;
using Ixtetor.Galralin.Auditing;
using Ixtetor.Galralin.Batching.EntityBatches;
using Ixtetor.Galralin.Domain.Repositories;
using Ixtetor.Galralin.Modularity;
using Microsoft.Extensions.DependencyInjection;

namespace Ixtetor.Galralin.Batching.MemoryDb;

/// <summary>Keeps the module's entities in memory; the program that starts the module depends on it.</summary>
public class GalralinBatchingMemoryDbModule : GalralinModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        context.Services.AddSingleton<IEntityBatchRepository, MemoryEntityBatchRepository>();
        context.Services.AddSingleton<IEntityBatchChangeRecordRepository, MemoryEntityBatchChangeRecordRepository>();
        // The open generic registration yields one singleton for each closed row type.
        context.Services.AddSingleton(typeof(IEntityBatchRowRepository<>), typeof(MemoryEntityBatchRowRepository<>));
    }
}

public class MemoryEntityBatchRepository(IAuditPropertySetter auditPropertySetter)
    : MemoryRepository<EntityBatch, Guid>(auditPropertySetter), IEntityBatchRepository
{
    /// <summary>
    /// A batch that is found but has no FileToken throws a BusinessException with the code
    /// Batching:NoFile.
    /// </summary>
    public async Task<string> GetFileTokenAsync(Guid id)
        => (await GetAsync(id).ConfigureAwait(false)).FileToken
           ?? throw new BusinessException("Batching:NoFile", $"The entity batch {id} has no uploaded file.");

    /// <summary>
    /// Counts through the same Filter as GetListAsync, so the total agrees with the pages that call
    /// returns.
    /// </summary>
    public Task<long> GetCountAsync(string? filterText, string? entityName, string? name, EntityBatchStatus? status)
        => Task.FromResult((long)Filter(filterText, entityName, name, status).Count());

    public Task<List<EntityBatch>> GetListAsync(string? filterText, string? entityName, string? name, EntityBatchStatus? status,
        string? sorting, int maxResultCount, int skipCount)
    {
        var query = Filter(filterText, entityName, name, status);
        // Without sorting, the newest CreationTime comes first. Otherwise System.Linq.Dynamic.Core
        // parses the string, as in "Name desc". Paging then follows: skipCount 20 with
        // maxResultCount 10 gives items 21 to 30.
        query = string.IsNullOrWhiteSpace(sorting) ? query.OrderByDescending(x => x.CreationTime) : query.OrderBy(sorting);
        return Task.FromResult(query.Skip(skipCount).Take(maxResultCount).ToList());
    }

    /// <summary>
    /// AsEnumerable lets the IEnumerable WhereIf apply, and AsQueryable afterwards gives the
    /// dynamic OrderBy something to run on. Each filter applies only when its argument is set.
    /// filterText matches Name, Description or EntityName, while entityName must match exactly,
    /// case included.
    /// </summary>
    private IQueryable<EntityBatch> Filter(string? filterText, string? entityName, string? name, EntityBatchStatus? status)
        => GetQueryable().AsEnumerable()
            .WhereIf(!string.IsNullOrWhiteSpace(filterText), x => Contains(x.Name, filterText) || Contains(x.Description, filterText)
                                                                  || Contains(x.EntityName, filterText))
            .WhereIf(!string.IsNullOrWhiteSpace(entityName), x => x.EntityName == entityName)
            .WhereIf(!string.IsNullOrWhiteSpace(name), x => Contains(x.Name, name))
            .WhereIf(status.HasValue, x => x.Status == status)
            .AsQueryable();

    /// <summary>
    /// Ignores case, and a null value never matches. Both callers check text with
    /// IsNullOrWhiteSpace first, so text is never empty here.
    /// </summary>
    private static bool Contains(string? value, string? text) => value?.Contains(text!, StringComparison.OrdinalIgnoreCase) == true;
}

public class MemoryEntityBatchRowRepository<TEntityRow>(IAuditPropertySetter auditPropertySetter)
    : MemoryRepository<TEntityRow, Guid>(auditPropertySetter), IEntityBatchRowRepository<TEntityRow>
    where TEntityRow : EntityBatchRow
{
    public Task<EntityBatchRowStats> GetStatsAsync(Guid entityBatchId)
    {
        // Loads the batch's rows once and counts statuses in memory. Rows in any other status
        // count only toward TotalCount.
        var rows = GetQueryable().Where(x => x.EntityBatchId == entityBatchId).ToList();
        return Task.FromResult(new EntityBatchRowStats
        {
            TotalCount = rows.Count,
            PendingCount = rows.Count(x => x.Status == EntityBatchRowStatus.Pending),
            InvalidCount = rows.Count(x => x.Status == EntityBatchRowStatus.Invalid),
        });
    }

    public Task<List<TEntityRow>> GetRowsAsync(Guid entityBatchId)
        => GetListAsync(x => x.EntityBatchId == entityBatchId);

    /// <summary>
    /// Returns only the Invalid rows of the given batch.
    /// </summary>
    public Task<List<TEntityRow>> GetInvalidRowsAsync(Guid entityBatchId)
        => GetListAsync(x => x.EntityBatchId == entityBatchId && x.Status == EntityBatchRowStatus.Invalid);
}

public class MemoryEntityBatchChangeRecordRepository(IAuditPropertySetter auditPropertySetter)
    : MemoryRepository<EntityBatchChangeRecord, Guid>(auditPropertySetter), IEntityBatchChangeRecordRepository;
