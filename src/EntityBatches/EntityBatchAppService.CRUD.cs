/*
 * Read side of the batch service. Two methods forward to internal getters. The third loads the
 * batch first, then asks the row repository for that batch's row statistics and maps them to a
 * DTO.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Logging;
using Ixtetor.Galralin.Application.Dtos;
using Ixtetor.Galralin.Authorization;
using Ixtetor.Galralin.BlobStoring;
using Ixtetor.Galralin.Guids;
using Ixtetor.Galralin.Content;
using Ixtetor.Galralin.Uow;
using Ixtetor.Galralin.Users;
using Ixtetor.Galralin.Validation;
using System;
using System.Threading.Tasks;
using Ixtetor.Galralin.Batching;
using System.Data.Common;
using Ixtetor.Galralin.Batching.EntityBatches;

namespace Ixtetor.Galralin.Batching.EntityBatches;

public abstract partial class EntityBatchAppService<
        TEntityRow,
        TDto,
        TRowDto>
    where TEntityRow : EntityBatchRow
    where TDto : class, IEntityBatchRowOutputDto, new()
    where TRowDto : class, IEntityBatchRowDto, new()
{
    #region Read

    public virtual async Task<EntityBatchDto> GetAsync(
        Guid id)
    {
        return await GetInternalAsync(id).ConfigureAwait(false);
    }

    public virtual async Task<EntityBatchStateDto> GetStateAsync(Guid id)
    {
        return await GetStateInternalAsync(id).ConfigureAwait(false);
    }

    public virtual async Task<EntityBatchRowStatsDto> GetRowsStateAsync(
        Guid id)
    {
        // Loading the batch first means an unknown id fails before any row statistics are queried.
        // The statistics query then uses the loaded entity's id.
        var entity = await GetEntityAsync(id).ConfigureAwait(false);
        var stats = await RowRepository.GetStatsAsync(entity.Id).ConfigureAwait(false);
        return ObjectMapper.Map<EntityBatchRowStats, EntityBatchRowStatsDto>(stats);
    }
    #endregion
}
