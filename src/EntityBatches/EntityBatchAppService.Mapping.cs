/*
 * Maps between entity rows, import DTOs and output DTOs. Single-row output mapping also localizes
 * the status label when the DTO supports it. Import mapping runs MapToEntityRowAsync for each row
 * through the shared execution helper, using options from the row type's configuration or the
 * defaults.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Caching.Distributed;
using System.Linq;
using Ixtetor.Galralin.BlobStoring;
using Ixtetor.Galralin.Content;
using Ixtetor.Galralin.Guids;
using Ixtetor.Galralin.ObjectExtending;
using System.Threading.Tasks;
using System;
using System.Collections.Generic;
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
    #region Mapping
    protected virtual async Task<List<TDto>> MapToDtosAsync(List<TEntityRow> rows)
    {
        await Task.CompletedTask.ConfigureAwait(false);
        return ObjectMapper.Map<List<TEntityRow>, List<TDto>>(rows);
    }


    protected virtual Task<TDto> MapToDtoAsync(TEntityRow row)
    {
        return Task.FromResult(MapToDto(row));
    }

    protected virtual TDto MapToDto(TEntityRow row)
    {
        var dto = ObjectMapper.Map<TEntityRow, TDto>(row);
        if (dto is IEntityBatchRowWithStatusDto statusDto)
        {
            // The label is looked up by the numeric enum value. For example, status value 2 uses
            // the key "Enum:EntityBatchRowStatus.2".
            statusDto.Status = L["Enum:EntityBatchRowStatus." + (int)row.Status];
        }

        return dto;
    }

    protected virtual async Task<IReadOnlyCollection<TEntityRow>> MapToRowsAsync(
        IEnumerable<TRowDto> rows,
        EntityBatch entityBatch)
    {
        using var activity = StartActivity("MapToRows");

        // An input that is already a read-only list is used as is; anything else is copied to a
        // list.
        var rowList = rows as IReadOnlyList<TRowDto> ?? rows.ToList();

        var option = GetImportRowExecutionOptions();
        
        return await ImportRowExecutionHelper.ProcessAsync(
            rowList, 
            row => MapToEntityRowAsync(row, entityBatch),
            option,
            CancellationTokenProvider.Token
            ).ConfigureAwait(false);
    }

    protected virtual EntityBatchImportExecutionOptions GetImportRowExecutionOptions()
    {
        var appConfig = AppOptions.GetConfig<TEntityRow>();
        // Per-type import execution settings fall back to the defaults when they are not set.
        return appConfig.ImportExecution ?? AppOptions.DefaultImportExecution;
    }

    #endregion
}
