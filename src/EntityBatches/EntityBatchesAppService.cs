/*
 * Serves entity batches to clients and, for most operations, hands the work to an entity-specific
 * IEntityBatchAppService: it loads the batch by id, reads its EntityName and resolves the matching
 * service through GetServiceAsync and GetService. Listing, entity lookup, change records and the
 * uploaded-file download are handled here directly. The uploaded-file download takes two calls in
 * order: GetUploadedExcelFileDownloadTokenAsync stores a 30-second token in the distributed cache,
 * and the anonymous GetUploadedExcelFileAsync checks that token against the batch id before
 * streaming the blob. The class is gated by a feature, a global feature and authorization, with
 * several download endpoints opened to anonymous callers.
 */
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.DependencyInjection;
using Ixtetor.Galralin.Application.Dtos;
using Ixtetor.Galralin.Authorization;
using Ixtetor.Galralin.Batching.GlobalFeatures;
using Ixtetor.Galralin.Batching.Shared;
using Ixtetor.Galralin.BlobStoring;
using Ixtetor.Galralin.Caching;
using Ixtetor.Galralin.Content;
using Ixtetor.Galralin.EventBus.Distributed;
using Ixtetor.Galralin.Features;
using Ixtetor.Galralin.GlobalFeatures;
using Ixtetor.Galralin.Identity;
using Ixtetor.Galralin.Json;

namespace Ixtetor.Galralin.Batching.EntityBatches;

[RequiresFeature("GalralinBatching.EntityBatchEnable")]
[RequiresGlobalFeature(typeof(EntityBatchFeature))]
[Authorize]
public class EntityBatchesAppService : BatchingBatchesAppService, IEntityBatchesAppService
{
    /// <summary>
    /// Resolved from LazyServiceProvider on each access; uploaded files are read from it by the
    /// batch's FileToken.
    /// </summary>
    protected IBlobContainer<EntityBatchFileContainer> BlobContainer =>
        LazyServiceProvider.GetRequiredService<IBlobContainer<EntityBatchFileContainer>>();

    /// <summary>
    /// Holds download tokens keyed by the token string itself; entries are written with a 30-second
    /// absolute expiry by GenerateDownloadTokenAsync.
    /// </summary>
    protected IDistributedCache<EntityBatchRowsDownloadTokenCacheItem, string> DownloadTokenCache =>
        LazyServiceProvider.GetRequiredService<IDistributedCache<EntityBatchRowsDownloadTokenCacheItem, string>>();

    /// <summary>
    /// With a filter, an entity must pass two Contains checks: its EntityName, and then its
    /// localized DisplayName, must both contain the filter text. String.Contains is case-sensitive,
    /// so with filter "Ord", "Order" shown as "Orders" is kept, but "Order" shown as "Purchase
    /// orders" is dropped at the second check. Without a filter, WhereIf skips both checks and
    /// every configured entity is returned. The work is synchronous and is only wrapped in a
    /// completed Task.
    /// </summary>
    public virtual Task<ListResultDto<LookupDto<string>>> GetEntityLookupAsync(LookupRequestDto input)
    {
        return Task.FromResult(new ListResultDto<LookupDto<string>>(Options.Entities.GetAll()
            .WhereIf(!string.IsNullOrEmpty(input.Filter), x => x.EntityName.Contains(input.Filter)).ToList()
            .Select(x => new LookupDto<string>
            {
                Id = x.EntityName,
                DisplayName = x.DisplayName.Localize(StringLocalizerFactory)
            }).ToList()
            .WhereIf(!string.IsNullOrEmpty(input.Filter), x => x.DisplayName.Contains(input.Filter)).ToList()));
    }

    public virtual async Task<ListResultDto<string>> GetGrantedActionsAsync(Guid id)
    {
        var appService = await GetServiceAsync(id).ConfigureAwait(false);
        
        return await appService.GetGrantedActionsAsync(id).ConfigureAwait(false);
    }

    public virtual async Task<string> GetDotGraphAsync(Guid id)
    {
        var appService = await GetServiceAsync(id).ConfigureAwait(false);

        return await appService.GetDotGraphAsync(id).ConfigureAwait(false);
    }

    /// <summary>
    /// The count and the page come from two repository calls with the same filters, so TotalCount
    /// covers all matches while Items holds only the requested page.
    /// </summary>
    public virtual async Task<PagedResultDto<EntityBatchDto>> GetListAsync(GetEntityBatchesInput input)
    {
        var totalCount = await Repository.GetCountAsync(
            input.FilterText, input.EntityName, input.Name, input.Status
        ).ConfigureAwait(false);

        var items = await Repository.GetListAsync(
            input.FilterText, input.EntityName, input.Name, input.Status,
            input.Sorting, input.MaxResultCount, input.SkipCount
        ).ConfigureAwait(false);

        return new PagedResultDto<EntityBatchDto>
        {
            TotalCount = totalCount,
            Items = await MapToDtosAsync(items).ConfigureAwait(false)
        };
    }

    public virtual async Task<EntityBatchDto> GetAsync(Guid id)
    {
        return await GetInternalAsync(id).ConfigureAwait(false);
    }

    public virtual async Task<EntityBatchStateDto> GetStateAsync(Guid id)
    {
        return await GetStateInternalAsync(id).ConfigureAwait(false);
    }

    public virtual async Task<EntityBatchRowStatsDto> GetRowsStateAsync(Guid id)
    {
        var appService = await GetServiceAsync(id).ConfigureAwait(false);

        return await appService.GetRowsStateAsync(id).ConfigureAwait(false);
    }

    /// <summary>
    /// Records are sorted by CreationTime in memory after loading, so the repository's own ordering
    /// does not matter.
    /// </summary>
    public virtual async Task<ListResultDto<EntityBatchChangeRecordDto>> GetChangeRecordsAsync(Guid id)
    {
        var changeRecordRepository = LazyServiceProvider.GetRequiredService<IEntityBatchChangeRecordRepository>();
        var changeRecords = await changeRecordRepository.GetListAsync(x => x.EntityBatchId == id).ConfigureAwait(false);
        changeRecords = changeRecords.OrderBy(x => x.CreationTime).ToList();

        // Distinct user ids let all users be fetched in one call. When no record has a user, the
        // identity lookup is skipped and an empty list is used.
        var userIds = changeRecords.Where(x => x.UserId.HasValue).Select(x => x.UserId.Value).Distinct().ToList();
        var users = userIds.Any()
            ? await IdentityUserRepository.GetListByIdsAsync(userIds).ConfigureAwait(false)
            : new List<IdentityUser>();


        return new ListResultDto<EntityBatchChangeRecordDto>(changeRecords.Select(x =>
        {
            var dto = ObjectMapper.Map<EntityBatchChangeRecord, EntityBatchChangeRecordDto>(x);
            if (x.UserId.HasValue)
            {
                // A record whose user is not among the returned users keeps a null UserName,
                // because FirstOrDefault yields null and ?. stops there.
                dto.UserName = users.FirstOrDefault(u => u.Id == x.UserId.Value)?.UserName;
            }

            return dto;
        }).ToList());
    }

    public virtual async Task<CreateEntityBatchOutput> CreateAsync(string entityName, EntityBatchCreateInput input)
    {
        // Uses the entity name given by the caller, because no batch exists yet to look the name
        // up from.
        return await GetService(entityName).CreateAsync(input).ConfigureAwait(false);
    }

    public virtual async Task<DownloadTokenResultDto> GenerateDownloadTokenAsync(Guid id,
        GenerateDownloadTokenInput input)
    {
        var appService = await GetServiceAsync(id).ConfigureAwait(false);
        
        return await appService.GenerateDownloadTokenAsync(id, input).ConfigureAwait(false); 
    }

    public virtual async Task<DownloadTokenResultDto> GetRowsAsExcelDownloadTokenAsync(Guid id,
        GetEntityBatchRowsAsExcelInput input)
    {
        var appService = await GetServiceAsync(id).ConfigureAwait(false);
        
        return await appService.GetRowsAsExcelDownloadTokenAsync(id, input).ConfigureAwait(false); 
    }

    public virtual async Task<DownloadTokenResultDto> GetUploadedExcelFileDownloadTokenAsync(Guid id)
    {
        // The token carries the stored file name and the xlsx content type, and it leaves rowsType
        // null. GetUploadedExcelFileAsync later sends both values back to the client.
        var entityBatch = await GetEntityAsync(id).ConfigureAwait(false);
        return await GenerateDownloadTokenAsync(id, entityBatch.FileName,
            "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet").ConfigureAwait(false);
    }

    /// <summary>
    /// Anonymous callers are let through, and the download token checked below decides access.
    /// </summary>
    [AllowAnonymous]
    public virtual async Task<IRemoteStreamContent> GetUploadedExcelFileAsync(Guid id,
        GetUploadedExcelFileInput input)
    {
        // CheckDownloadTokenAsync throws unless the cached token exists and belongs to this batch.
        // The as-cast therefore works on an item read from DownloadTokenCache, whose item type is
        // EntityBatchRowsDownloadTokenCacheItem.
        var cacheItem = await CheckDownloadTokenAsync(input.Token, id).ConfigureAwait(false) as EntityBatchRowsDownloadTokenCacheItem;
        var entityBatch = await GetEntityAsync(id).ConfigureAwait(false);
        // A batch without a stored file token is refused before the blob store is read.
        if (string.IsNullOrWhiteSpace(entityBatch.FileToken))
        {
            throw new GalralinAuthorizationException("No file associated with this entity batch: " + id);
        }

        // A missing blob is reported as an authorization error with the same message as an invalid
        // token.
        var stream = await BlobContainer.GetOrNullAsync(entityBatch.FileToken).ConfigureAwait(false);
        if (stream is null)
        {
            throw new GalralinAuthorizationException("Invalid download token: " + input.Token);
        }

        // The response's file name and content type come from the cached token item, not from the
        // batch read above.
        return new RemoteStreamContent(
            stream,
            cacheItem!.FileName!,
            cacheItem.ContentType
        );
    }

    [AllowAnonymous]
    public virtual async Task<IRemoteStreamContent> GetImportSampleFileAsync(Guid id,
        GetImportEntityBatchRowsSampleFileInput input)
    {
        var appService = await GetServiceAsync(id).ConfigureAwait(false);
        
        return await appService.GetImportSampleFileAsync(input).ConfigureAwait(false); 
    }

    [AllowAnonymous]
    public virtual async Task<IRemoteStreamContent> GetImportInvalidFileAsync(Guid id,
        GetImportEntityBatchRowsFileInput input)
    {
        var appService = await GetServiceAsync(id).ConfigureAwait(false);
        
        return await appService.GetImportInvalidFileAsync(input).ConfigureAwait(false); 
    }
    
    [AllowAnonymous]
    public virtual async Task<IRemoteStreamContent> GetInvalidParsedFileAsync(Guid id,
        GetImportEntityBatchRowsFileInput input)
    {
        var appService = await GetServiceAsync(id).ConfigureAwait(false);
        
        return await appService.GetInvalidParsedFileAsync(input).ConfigureAwait(false); 
    }

    [AllowAnonymous]
    public virtual async Task<IRemoteStreamContent> GetRowsAsExcelFileAsync(Guid id,
        GetEntityBatchRowsFileInput input)
    {
        var appService = await GetServiceAsync(id).ConfigureAwait(false);
        return await appService.GetRowsAsExcelFileAsync(id, input).ConfigureAwait(false); 
    }

    public virtual async Task<ImportEntityBatchRowsFromFileOutput> ImportRowsFromFileAsync(Guid id,
        EntityBatchCreateInputWithStream input)
    {
        var appService = await GetServiceAsync(id).ConfigureAwait(false);
        
        return await appService.ImportRowsFromFileAsync(id, input).ConfigureAwait(false); 
    }

    public virtual async Task<ParseEntityBatchRowsFromFileOutput> ParseRowsFromFileAsync(
        Guid id, EntityBatchParseFileInput input)
    {
        var appService = await GetServiceAsync(id).ConfigureAwait(false);
        return await appService.ParseRowsFromFileAsync(id, input).ConfigureAwait(false); 
    }

    public virtual async Task<EntityBatchDto> UpdateAsync(Guid id, EntityBatchUpdateDto input)
    {
        var appService = await GetServiceAsync(id).ConfigureAwait(false);
        
        return await appService.UpdateAsync(id, input).ConfigureAwait(false); 
    }

    public virtual async Task ClearDataAsync(Guid id, EntityBatchUpdateInput input)
    {
        var appService = await GetServiceAsync(id).ConfigureAwait(false);
        
        await appService.ClearDataAsync(id, input).ConfigureAwait(false); 
    }

    /// <summary>
    /// Submit, Accept, Approve, Start, Cancel and Reject all use the same pattern: resolve the
    /// service from the batch's entity, then forward the id and input.
    /// </summary>
    public virtual async Task SubmitAsync(Guid id, EntityBatchUpdateInput input)
    {
        var appService = await GetServiceAsync(id).ConfigureAwait(false);
        
        await appService.SubmitAsync(id, input).ConfigureAwait(false); 
    }

    public virtual async Task AcceptAsync(Guid id, EntityBatchUpdateInput input)
    {
        var appService = await GetServiceAsync(id).ConfigureAwait(false);
        
        await appService.AcceptAsync(id, input).ConfigureAwait(false); 
    }

    public virtual async Task ApproveAsync(Guid id, EntityBatchUpdateInput input)
    {
        var appService = await GetServiceAsync(id).ConfigureAwait(false);
        
        await appService.ApproveAsync(id, input).ConfigureAwait(false); 
    }

    public virtual async Task StartAsync(Guid id, EntityBatchUpdateInput input)
    {
        var appService = await GetServiceAsync(id).ConfigureAwait(false);
        
        await appService.StartAsync(id, input).ConfigureAwait(false); 
    }

    public virtual async Task CancelAsync(Guid id, EntityBatchUpdateInputWithReason input)
    {
        var appService = await GetServiceAsync(id).ConfigureAwait(false);
        
        await appService.CancelAsync(id, input).ConfigureAwait(false); 
    }

    public virtual async Task RejectAsync(Guid id, EntityBatchUpdateInputWithReason input)
    {
        var appService = await GetServiceAsync(id).ConfigureAwait(false);
        
        await appService.RejectAsync(id, input).ConfigureAwait(false); 
    }

    /// <summary>
    /// Each call loads the batch through GetEntityAsync only to learn its EntityName, so any
    /// delegated operation first needs one batch lookup.
    /// </summary>
    protected virtual async Task<IEntityBatchAppService> GetServiceAsync(Guid id)
    {
        var entity = await GetEntityAsync(id).ConfigureAwait(false);

        return GetService(entity.EntityName);
    }

    /// <summary>
    /// Resolution chain: entity name maps to its configuration, whose row type maps to an app
    /// config, whose service type is resolved from DI. The resolved service must implement
    /// IEntityBatchAppService, otherwise a GalralinException naming all three is thrown.
    /// </summary>
    protected virtual IEntityBatchAppService GetService(string entityName)
    {
        var configuration = Options.Entities.GetByEntity(entityName);
        var appConfig = AppOptions.GetConfig(configuration.RowType);
        var appService = LazyServiceProvider.GetRequiredService(appConfig.ServiceType);
        // GetRequiredService throws when the type is not registered. This check handles a
        // registered service that does not implement IEntityBatchAppService.
        if (appService is not IEntityBatchAppService concreteService)
        {
            throw new GalralinException(
                $"EntityBatchAppService not found {configuration.RowType} appService: {appConfig.ServiceType} appServiceObj: {appService?.GetType().FullName}");
        }

        return concreteService;
    }

    protected virtual async Task<DownloadTokenResultDto> GenerateDownloadTokenAsync(
        Guid entityBatchId, 
        string? fileName = null,
        string? contentType = null, 
        EntityBatchRowsAsExcelType? rowsType = default)
    {
        // The "N" format gives 32 hex digits with no hyphens, and that string is both the cache
        // key and the token returned to the client.
        var cacheKey = Guid.NewGuid().ToString("N");

        // The token is also stored inside the item, so CheckDownloadTokenAsync can compare it with
        // the key it was read under.
        await DownloadTokenCache.SetAsync(cacheKey, new EntityBatchRowsDownloadTokenCacheItem()
        {
            Token = cacheKey,
            EntityBatchId = entityBatchId,
            FileName = fileName,
            ContentType = contentType,
            RowsType = rowsType
        }, new DistributedCacheEntryOptions()
        {
            AbsoluteExpirationRelativeToNow = TimeSpan.FromSeconds(30)
        }).ConfigureAwait(false);

        return new DownloadTokenResultDto { Token = cacheKey };
    }


    protected virtual async Task<IDownloadCacheItem> CheckDownloadTokenAsync(string token,
        Guid entityBatchId)
    {
        var cacheItem = await DownloadTokenCache.GetAsync(token).ConfigureAwait(false);
        // The check fails for three cases: no entry (expired or never issued), a stored token that
        // differs from the key, or a token issued for a different batch id. A token made for batch
        // A therefore cannot download batch B's file.
        if (cacheItem == null || token != cacheItem.Token || cacheItem.EntityBatchId != entityBatchId)
            throw new GalralinAuthorizationException("Invalid download token: " + token);
        return cacheItem;
    }
}
