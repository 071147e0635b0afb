/*
 * Exposes two of the batch manager's queries for a batch: the actions it returns as permitted,
 * wrapped in a list result, and the text from its graph call.
 */
using System;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using Ixtetor.Galralin.Application.Dtos;

namespace Ixtetor.Galralin.Batching.EntityBatches;

public abstract partial class EntityBatchAppService<
        TEntityRow,
        TDto,
        TRowDto>
    where TEntityRow : EntityBatchRow
    where TDto : class, IEntityBatchRowOutputDto, new()
    where TRowDto : class, IEntityBatchRowDto, new()
{
    public virtual async Task<ListResultDto<string>>
        GetGrantedActionsAsync(
            Guid id)
    {
        var actions = await Manager.GetPermittedActionsAsync(id).ConfigureAwait(false);
        return new ListResultDto<string>(actions.ToList());
    }

    public virtual async Task<string> GetDotGraphAsync(Guid id)
    {
        return await Manager.GetDotGraphAsync(id).ConfigureAwait(false);
    }
}
