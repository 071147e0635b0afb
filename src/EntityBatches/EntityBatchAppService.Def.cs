/*
 * Looks up the batch configuration for TEntityRow from options on every access. The entity name
 * and row type name used for new batches, blob tokens and file names all come from here.
 */
using System.ComponentModel.DataAnnotations;
using Ixtetor.Galralin.BackgroundJobs;
using Ixtetor.Galralin.BlobStoring;
using Ixtetor.Galralin.Guids;
using Ixtetor.Galralin.Content;
using Ixtetor.Galralin.Application.Dtos;
using Ixtetor.Galralin.Batching;
using System.Data.Common;

namespace Ixtetor.Galralin.Batching.EntityBatches;

public abstract partial class EntityBatchAppService<
        TEntityRow,
        TDto,
        TRowDto>
    where TEntityRow : EntityBatchRow
    where TDto : class, IEntityBatchRowOutputDto, new()
    where TRowDto : class, IEntityBatchRowDto, new()
{
    protected virtual EntityBatchConfiguration BatchConfig => Options.Entities.Get<TEntityRow>();
}
