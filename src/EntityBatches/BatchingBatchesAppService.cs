/*
 * Provides shared read and mapping helpers for batch application services. They load an
 * EntityBatch without change tracking and map it to a DTO. They then add the localized entity
 * display name and row type names from the configured entity options. Creator, reviewer and
 * approver ids are turned into full names with a single user lookup. The services and options
 * behind the protected properties are resolved again from the lazy provider on every read.
 */
using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Ixtetor.Galralin.Domain.Entities;
using Ixtetor.Galralin.Domain.Repositories;
using Ixtetor.Galralin.Identity;

namespace Ixtetor.Galralin.Batching.EntityBatches;

public abstract class BatchingBatchesAppService : GalralinBatchingAppService
{
    protected GalralinEntityBatchOptions Options => LazyServiceProvider.GetRequiredService<IOptions<GalralinEntityBatchOptions>>().Value;
    protected EntityBatchAppOptions AppOptions => LazyServiceProvider.GetRequiredService<IOptions<EntityBatchAppOptions>>().Value;
    protected IEntityBatchRepository Repository => LazyServiceProvider.GetRequiredService<IEntityBatchRepository>();
    protected IIdentityUserRepository IdentityUserRepository => LazyServiceProvider.GetRequiredService<IIdentityUserRepository>();

    /// <summary>
    /// Builds the full DTO by loading the entity first and then running the whole MapToDtoAsync
    /// pipeline on it.
    /// </summary>
    protected virtual async Task<EntityBatchDto> GetInternalAsync(Guid id)
    {
        var entity = await GetEntityAsync(id)
            .ConfigureAwait(false);

        return await MapToDtoAsync(entity)
            .ConfigureAwait(false);
    }

    protected virtual async Task<EntityBatchStateDto> GetStateInternalAsync(Guid id)
    {
        var entity = await GetEntityAsync(id)
            .ConfigureAwait(false);

        var dto = ObjectMapper.Map<EntityBatch, EntityBatchStateDto>(entity);
        // The refresh timer stays on only while the batch is unfinished and Pending. A completed
        // batch, or one in any other status, turns it off.
        dto.RefreshTimerEnabled = !entity.IsCompleted && dto.Status == EntityBatchStatus.Pending;

        return dto;
    }

    protected virtual async Task<EntityBatchConfiguration> GetConfigurationAsync(Guid id)
    {
        var entity = await GetEntityAsync(id)
            .ConfigureAwait(false);

        return Options.Entities.GetByEntity(entity.EntityName);
    }

    protected virtual async Task<EntityBatch> GetEntityAsync(Guid id)
    {
        // Tracking is switched off only inside this scope. The await finishes inside the using, so
        // tracking comes back after the entity is loaded.
        using (Repository.DisableTracking())
        {
            return await Repository.GetAsync(id)
                .ConfigureAwait(false);
        }
    }

    protected virtual async Task<string> GetFileTokenAsync(Guid id)
    {
        // The activity may be null when no parent activity exists. A using declaration accepts
        // null.
        using var activity = StartActivity("GetFileToken");

        return await Repository.GetFileTokenAsync(id)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Items are mapped one at a time, each awaited in turn. This means each batch makes its own
    /// user lookup.
    /// </summary>
    protected virtual async Task<IReadOnlyList<EntityBatchDto>> MapToDtosAsync(List<EntityBatch> items)
    {
        var dtos = new List<EntityBatchDto>();

        foreach (var item in items)
        {
            dtos.Add(await MapToDtoAsync(item)
                .ConfigureAwait(false));
        }

        return dtos;
    }

    protected virtual async Task<EntityBatchDto> MapToDtoAsync(EntityBatch entity)
    {
        // Entity definition and user names are set after the base mapping, because the mapper does
        // not fill those fields.
        var dto = ObjectMapper.Map<EntityBatch, EntityBatchDto>(entity);

        await MapEntityDefinitionAsync(dto)
            .ConfigureAwait(false);

        await MapUsersAsync(dto)
            .ConfigureAwait(false);

        return dto;
    }

    protected virtual async Task MapUsersAsync(EntityBatchDto dto)
    {
        // All three ids go in even when they are null. GetUsersAsync drops the null ones.
        var userDictionary = await GetUsersAsync([dto.CreatorId, dto.ReviewerId, dto.ApproverId])
            .ConfigureAwait(false);

        if (dto.CreatorId.HasValue)
        {
            if (userDictionary.TryGetValue(dto.CreatorId.Value, out var creatorUser))
            {
                // The name is Name, a space, then Surname. If the id is missing from the lookup,
                // Creator keeps whatever value the mapper gave it.
                dto.Creator = creatorUser.Name + " " + creatorUser.Surname;
            }
        }

        if (dto.ReviewerId.HasValue)
        {
            if (userDictionary.TryGetValue(dto.ReviewerId.Value, out var reviewerUser))
            {
                dto.Reviewer = reviewerUser.Name + " " + reviewerUser.Surname;
            }
        }

        if (dto.ApproverId.HasValue)
        {
            if (userDictionary.TryGetValue(dto.ApproverId.Value, out var approverUser))
            {
                dto.Approver = approverUser.Name + " " + approverUser.Surname;
            }
        }
    }

    protected virtual async Task<Dictionary<Guid, IdentityUser>> GetUsersAsync(Guid?[] userIds)
    {
        // Null ids are dropped and duplicates are merged before the query. If creator and approver
        // are the same user, that user is asked for only once.
        var identityUsers = await IdentityUserRepository.GetListByIdsAsync(userIds.Where(x => x.HasValue).Select(x => x!.Value).Distinct().ToArray()).ConfigureAwait(false);

        return identityUsers.ToDictionary(x => x.Id, x => x);
    }

    protected virtual async Task MapEntityDefinitionAsync(EntityBatchDto dto)
    {
        // An unknown entity name is not an error here. The DTO simply keeps no display name and no
        // row types.
        var entityConfiguration = Options.Entities.FindByEntity(dto.EntityName);

        if (entityConfiguration != null)
        {
            dto.EntityDisplayName = entityConfiguration.DisplayName.Localize(StringLocalizerFactory);

            // The list is the row type followed by its base classes, with duplicates removed by
            // Union. Each name loses a "BatchRow" suffix, and the list stops at the first name
            // equal to "Entity". For example, an OrderBatchRow whose base class is named
            // EntityBatchRow gives ["Order"], because the base name trims to "Entity".
            dto.RowTypes = new[] { entityConfiguration.RowType }
                .Union(entityConfiguration.RowType.GetBaseClasses(includeObject: true))
                .Select(x => x.Name.RemovePostFix(["BatchRow"]))
                .TakeWhile(x => x != nameof(Entity<Guid>))
                .ToList();
        }

        await Task.CompletedTask.ConfigureAwait(false);
    }

    protected Activity? StartActivity(string name)
    {
        // The new activity comes from the source of the current activity, so it is created only
        // when a current activity exists. Otherwise this returns null.
        return Activity.Current?.Source.StartActivity(name, ActivityKind.Internal);
    }
}
