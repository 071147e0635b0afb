/*
 * Declares the storage contracts for batches, their rows and their change records. The row
 * repository is generic over the concrete EntityBatchRow type, so each row type has its own store.
 */
using Ixtetor.Galralin.Domain.Repositories;

namespace Ixtetor.Galralin.Batching.EntityBatches;

public interface IEntityBatchRepository : IRepository<EntityBatch, Guid>
{
    Task<string> GetFileTokenAsync(Guid id);

    /// <summary>
    /// Takes the same filters as GetListAsync, so a count and a page can describe one result set.
    /// </summary>
    Task<long> GetCountAsync(string? filterText, string? entityName, string? name, EntityBatchStatus? status);

    Task<List<EntityBatch>> GetListAsync(string? filterText, string? entityName, string? name, EntityBatchStatus? status,
        string? sorting, int maxResultCount, int skipCount);
}

public interface IEntityBatchRowRepository<TEntityRow> : IRepository<TEntityRow, Guid> where TEntityRow : EntityBatchRow
{
    Task<EntityBatchRowStats> GetStatsAsync(Guid entityBatchId);

    Task<List<TEntityRow>> GetRowsAsync(Guid entityBatchId);

    Task<List<TEntityRow>> GetInvalidRowsAsync(Guid entityBatchId);
}

public interface IEntityBatchChangeRecordRepository : IRepository<EntityBatchChangeRecord, Guid>;
