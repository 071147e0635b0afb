/*
 * Edit and workflow endpoints for a batch. Each checks a policy, then calls the manager with the
 * batch id, the current user id and the client's concurrency stamp. Update, submit and clear data
 * use the create policy; accept, approve, start, cancel and reject each use their own. Cancel and
 * reject also pass the input's reason, while accept and approve pass null in that position.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Logging;
using System.ComponentModel.DataAnnotations;
using System;
using System.Data.Common;
using System.Threading.Tasks;
using Ixtetor.Galralin.Authorization;
using Ixtetor.Galralin.Auditing;
using Ixtetor.Galralin.BackgroundJobs;
using Ixtetor.Galralin.BlobStoring;
using Ixtetor.Galralin.Caching;
using Ixtetor.Galralin.GlobalFeatures;
using Ixtetor.Galralin.Guids;
using Ixtetor.Galralin.Content;
using Ixtetor.Galralin.Users;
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
    #region Update

    public virtual async Task<EntityBatchDto> UpdateAsync(
        Guid id,
        EntityBatchUpdateDto input)
    {
        // Editing the name, description and schedule time is guarded by the create policy.
        await CheckPolicyAsync(CreatePolicyName).ConfigureAwait(false);

        var saveEntityBatch = await Manager.UpdateAsync(
                id,
                CurrentUser.GetId(),
                input.Name,
                input.Description,
                input.ScheduleTime,
                input.ConcurrencyStamp
                ).ConfigureAwait(false);

        return await MapToDtoAsync(saveEntityBatch!).ConfigureAwait(false);
    }

    public virtual async Task SubmitAsync(
        Guid id,
        EntityBatchUpdateInput input)
    {
        await CheckPolicyAsync(CreatePolicyName).ConfigureAwait(false);

        await Manager.SubmitAsync(id, CurrentUser.GetId(), input.ConcurrencyStamp).ConfigureAwait(false); // UserId
    }

    public virtual async Task ClearDataAsync(
        Guid id,
        EntityBatchUpdateInput input)
    {
        await CheckPolicyAsync(CreatePolicyName).ConfigureAwait(false);

        await Manager.ClearDataAsync(id, CurrentUser.GetId(), input.ConcurrencyStamp).ConfigureAwait(false); // UserId
    }

    public virtual async Task AcceptAsync(
        Guid id,
        EntityBatchUpdateInput input)
    {
        await CheckPolicyAsync(AcceptPolicyName).ConfigureAwait(false);

        await Manager.AcceptAsync(id, CurrentUser.GetId(), null, input.ConcurrencyStamp).ConfigureAwait(false); // UserId
    }

    public virtual async Task ApproveAsync(
        Guid id,
        EntityBatchUpdateInput input)
    {
        await CheckPolicyAsync(ApprovePolicyName).ConfigureAwait(false);

        await Manager.ApproveAsync(id, CurrentUser.GetId(), null, input.ConcurrencyStamp).ConfigureAwait(false); // UserId
    }

    public virtual async Task StartAsync(
        Guid id,
        EntityBatchUpdateInput input)
    {
        await CheckPolicyAsync(StartPolicyName).ConfigureAwait(false);

        await Manager.StartAsync(id, CurrentUser.GetId(), input.ConcurrencyStamp).ConfigureAwait(false); // UserId
    }

    public virtual async Task CancelAsync(
        Guid id,
        EntityBatchUpdateInputWithReason input)
    {
        await CheckPolicyAsync(CancelPolicyName).ConfigureAwait(false);

        await Manager.CancelAsync(id, CurrentUser.GetId(), input.Reason, input.ConcurrencyStamp).ConfigureAwait(false);
    }

    public virtual async Task RejectAsync(
        Guid id,
        EntityBatchUpdateInputWithReason input)
    {
        await CheckPolicyAsync(RejectPolicyName).ConfigureAwait(false);

        await Manager.RejectAsync(id, CurrentUser.GetId(), input.Reason, input.ConcurrencyStamp).ConfigureAwait(false); // UserId
    }

    #endregion
}
