/*
 * Issues download tokens. For rows exports, the blob is prepared or reused first. A thirty-second
 * token then records the batch id, file name, content type and rows type, so
 * GetRowsAsExcelFileAsync can find the blob. The other entry point writes the input's extra
 * properties onto the batch and saves it. It then issues a token carrying only the batch id,
 * through an overridable internal step.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Caching.Distributed;
using System.Threading.Tasks;
using Ixtetor.Galralin.BlobStoring;
using Ixtetor.Galralin.Content;
using Ixtetor.Galralin.Authorization;
using Ixtetor.Galralin.Guids;
using Ixtetor.Galralin.ObjectExtending;
using Ixtetor.Galralin.Data;
using Ixtetor.Galralin.Batching;
using System;
using Ixtetor.Galralin.Batching.EntityBatches;
using Microsoft.Extensions.Logging;

namespace Ixtetor.Galralin.Batching.EntityBatches;

public abstract partial class EntityBatchAppService<
        TEntityRow,
        TDto,
        TRowDto>
    where TEntityRow : EntityBatchRow
    where TDto : class, IEntityBatchRowOutputDto, new()
    where TRowDto : class, IEntityBatchRowDto, new()
{
    #region Download Token


    public virtual async Task<DownloadTokenResultDto> GetRowsAsExcelDownloadTokenAsync(
                Guid id,
                GetEntityBatchRowsAsExcelInput input)
    {
        // The blob is generated before the token, so the token is only issued once the file
        // exists. For invalid rows, it refers to the blob already recorded on the batch.
        var blob = await GenerateRowsAsExcelBlobAsync(
                id,
                input.RowsType
                ).ConfigureAwait(false);

        return await GenerateDownloadTokenAsync(
                        id,
                        blob.FileName,
                        blob.ContentType,
                        input.RowsType
                        ).ConfigureAwait(false);
    }

    public virtual async Task<DownloadTokenResultDto> GenerateDownloadTokenAsync(
        Guid id,
        GenerateDownloadTokenInput input)
    {
        var entityBatch = await Repository.GetAsync(id).ConfigureAwait(false);
        // Extra properties are mapped, then promoted to regular properties before the update is
        // saved.
        input.MapExtraPropertiesTo(entityBatch);
        entityBatch.SetExtraPropertiesToRegularProperties();
        entityBatch = await Repository.UpdateAsync(entityBatch).ConfigureAwait(false);

        return await GenerateDownloadTokenInternalAsync(entityBatch, input).ConfigureAwait(false);
    }

    protected virtual async Task<DownloadTokenResultDto> GenerateDownloadTokenInternalAsync(
        EntityBatch entityBatch,
        GenerateDownloadTokenInput input)
    {
        // Only the batch id goes into this token; file name, content type and rows type stay null.
        return await GenerateDownloadTokenAsync(entityBatch.Id).ConfigureAwait(false);
    }

    #endregion
}
