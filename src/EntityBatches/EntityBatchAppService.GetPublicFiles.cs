/*
 * Anonymous file downloads gated only by tokens. The invalid parsed file path checks a token in
 * the import rows cache and streams the blob recorded on the batch. The rows path checks a token
 * tied to the route id in the download cache. It streams the blob named for that batch and rows
 * type, or the batch's recorded invalid-rows blob. Every failure, including a missing blob, throws
 * an authorization error naming the token.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Caching.Distributed;
using System;
using Ixtetor.Galralin.Authorization;
using Ixtetor.Galralin.BlobStoring;
using Ixtetor.Galralin.Content;
using Ixtetor.Galralin.Guids;
using Ixtetor.Galralin.ObjectExtending;
using System.Threading.Tasks;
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
    #region Public Download

    /// <summary>
    /// No authorization is required to call this endpoint; the token check below is its only gate.
    /// </summary>
    [AllowAnonymous]
    public virtual async Task<IRemoteStreamContent> GetInvalidParsedFileAsync(
        GetImportEntityBatchRowsFileInput input
        )
    {
        var cacheItem = await CheckDownloadTokenAsync<ImportEntityBatchRowsCacheItem<TRowDto>>(
            input.Token,
            isEntityBatchRowsToken: true
            ).ConfigureAwait(false);

        // A token cached without a batch id, a batch with no recorded token, or a missing blob all
        // fall through to the error.
        if (cacheItem.EntityBatchId != null)
        {
            var entity = await GetEntityAsync(cacheItem.EntityBatchId.Value).ConfigureAwait(false);
            
            var invalidRowsToken = entity.GetInvalidRowsToken();
            if (invalidRowsToken != null)
            {
                var blobStream = await BlobContainer.GetOrNullAsync(invalidRowsToken).ConfigureAwait(false);
                if (blobStream != null)
                {
                    var fileNameFromBlob = await GenerateInvalidRowsFileNameAsync(entity).ConfigureAwait(false);
                    return new RemoteStreamContent(
                            blobStream,
                            fileNameFromBlob + ".xlsx",
                            "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"
                        );
                }
            }
        }

        throw new GalralinAuthorizationException("Invalid download token: " + input.Token);
    }

    [AllowAnonymous]
    public virtual async Task<IRemoteStreamContent> GetRowsAsExcelFileAsync(
        Guid id,
        GetEntityBatchRowsFileInput input)
    {
        var cacheItem = await CheckDownloadTokenAsync<EntityBatchRowsDownloadTokenCacheItem>(
            input.Token,
            entityBatchId: id
            ).ConfigureAwait(false);

        // The default blob name is the per-type name written by GenerateRowsAsExcelBlobAsync.
        var blobName = GenerateRowsBlobFileName($"{id}", cacheItem.RowsType!.Value);
        // For invalid rows, the token recorded on the batch replaces the default name when it is
        // present.
        if (cacheItem.RowsType == EntityBatchRowsAsExcelType.InvalidRows)
        {
            var entity = await GetEntityAsync(id).ConfigureAwait(false);
            var invalidRowsToken = entity.GetInvalidRowsToken();
            if (invalidRowsToken != null)
            {
                blobName = invalidRowsToken;
            }
        }

        var stream = await BlobContainer.GetOrNullAsync(blobName).ConfigureAwait(false);
        if (stream == null)
        {
            throw new GalralinAuthorizationException("Invalid download token: " + input.Token);
        }

        // The file name and content type come from the cache item stored when the token was
        // issued.
        return new RemoteStreamContent(
            stream,
            cacheItem.FileName!,
            cacheItem.ContentType!);
    }

    #endregion
}
