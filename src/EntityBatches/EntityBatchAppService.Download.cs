/*
 * Builds downloadable files and the short-lived tokens that guard them. A rows export is written
 * to a blob named per batch and rows type. It is reused while a cache entry keyed by that blob
 * name still holds the batch's current concurrency stamp. Invalid-row exports use a blob recorded
 * on the batch instead. Download tokens are random GUID strings cached with file name, content
 * type and batch id, and CheckDownloadTokenAsync rejects any token that is missing, mismatched or
 * tied to another batch. File names combine entity name, an optional overridable middle part,
 * batch name and a suffix.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Caching.Distributed;
using System.ComponentModel.DataAnnotations;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Ixtetor.Galralin.Authorization;
using Ixtetor.Galralin.BlobStoring;
using Ixtetor.Galralin.Caching;
using Ixtetor.Galralin.Content;
using Ixtetor.Galralin.Guids;
using Ixtetor.Galralin.ObjectExtending;
using System.Threading.Tasks;
using Ixtetor.Galralin.Batching;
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
    // Caches row token when do parsing
    protected virtual async Task<string> GenerateInvalidRowsDownloadTokenAsync(
        Guid id,
        List<ImportEntityBatchRow<TRowDto>> invalidRows,
        GalralinBatchingFileType fileType)
    {
        // The token is both the cache key and the stored Token value, so CheckDownloadTokenAsync
        // can compare the two. The entry expires after ten minutes, and the token then fails with
        // an authorization error.
        var token = Guid.NewGuid().ToString("N");

        await ImportEntityBatchRowsCache.SetAsync(
            token,
            new ImportEntityBatchRowsCacheItem<TRowDto>
            {
                Token = token,
                EntityBatchId = id,
                Rows = invalidRows.Select(x => x.Row).ToList(),
                FileType = fileType
            },
            new DistributedCacheEntryOptions
            {
                AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(10),
            }
        ).ConfigureAwait(false);

        return token;
    }

    // Caches download rows token for later download 
    protected virtual async Task<(string FileName, string ContentType)>
        GenerateRowsAsExcelBlobAsync(
            Guid id,
            EntityBatchRowsAsExcelType rowsType)
    {
        using var activity = StartActivity("GenerateRowsAsExcelBlob");

        EntityBatch entity;
        using (StartActivity("GetEntityFromDb"))
            entity = await GetEntityAsync(id).ConfigureAwait(false);

        // Invalid rows skip the per-type blob and its cache check. They rely on the blob recorded
        // on the batch.
        if (rowsType == EntityBatchRowsAsExcelType.InvalidRows)
        {
            return await GenerateInvalidRowsAsExcelBlobAsync(entity).ConfigureAwait(false);
        }

        var fileName = await GenerateRowsFileNameAsync(entity, rowsType).ConfigureAwait(false);
        var blobName = GenerateRowsBlobFileName($"{id}", rowsType);

        // For this entry, Token holds the batch's concurrency stamp at generation time, not a
        // download token.
        var cacheItem = await DownloadTokenCache.GetAsync(blobName).ConfigureAwait(false);

        // The file is regenerated when no entry exists or the batch changed after the blob was
        // written. For example, cached stamp "a1" against a batch now at "b2" re-reads the rows
        // and overwrites the blob.
        if (cacheItem == null || cacheItem.Token != entity.ConcurrencyStamp)
        {
            List<TEntityRow> rows;
            using (StartActivity("GetRowsFromDb"))
            {
                rows = rowsType switch
                {
                    EntityBatchRowsAsExcelType.AllRows => await RowRepository.GetRowsAsync(id).ConfigureAwait(false),
                    EntityBatchRowsAsExcelType.FailedRows => await RowRepository.GetInvalidRowsAsync(id).ConfigureAwait(false),
                    _ => throw new ArgumentOutOfRangeException(nameof(rowsType), rowsType, null),
                };
            }

            IRemoteStreamContent content;
            using (StartActivity("GenerateRowsFileAsync"))
                content = await GenerateRowsFileAsync(entity, rows, fileName).ConfigureAwait(false);

            // The content is disposed once its stream has been saved to the blob.
            using (content)
            using (StartActivity("SaveBlob"))
                await BlobContainer.SaveAsync(
                        blobName,
                        content.GetStream(),
                        overrideExisting: true
                ).ConfigureAwait(false);

            cacheItem = new EntityBatchRowsDownloadTokenCacheItem
            {
                Token = entity.ConcurrencyStamp,
                FileName = content.FileName,
                ContentType = content.ContentType,
            };

            // Expiry comes from the InvalidRows cache setting in processing options.
            using (StartActivity("SetCache"))
                await DownloadTokenCache.SetAsync(
                    blobName,
                    cacheItem,
                    new DistributedCacheEntryOptions
                    {
                        AbsoluteExpirationRelativeToNow = ProcessingOptions.Cache.InvalidRows
                    }
                ).ConfigureAwait(false);
        }

        // Only the name and content type are returned. The caller issues a separate token, and the
        // blob is found again later from the id and rows type.
        return (cacheItem.FileName, cacheItem.ContentType);
    }

    protected virtual async Task<IRemoteStreamContent> GenerateRowsFileAsync(
        EntityBatch entity,
        List<TEntityRow> rows,
        string fileName)
    {
        List<TDto> exportRows;
        using (StartActivity("MapToDtos"))
            exportRows = await MapToDtosAsync(rows).ConfigureAwait(false);

        IRemoteStreamContent content;
        using (StartActivity("GetEntityBatchRowsFile"))
            content = await GenerateRowsFileAsync(
                    exportRows,
                    fileName: fileName,
                    fileType: GalralinBatchingFileType.Excel,
                    ignoreStatusReason: false
            ).ConfigureAwait(false);

        return content;
    }

    protected virtual async Task<(string FileName, string ContentType)> GenerateInvalidRowsAsExcelBlobAsync(EntityBatch entity)
    {
        using var activity = StartActivity("GenerateInvalidRowsAsExcelBlob");

        // A blank token on the batch, or a token whose blob no longer exists, ends in an
        // authorization error.
        var invalidRowsToken = entity.GetInvalidRowsToken();
        if (!invalidRowsToken.IsNullOrWhiteSpace())
        {
            var exists = await BlobContainer.ExistsAsync(invalidRowsToken).ConfigureAwait(false);
            if (!exists)
            {
                throw new GalralinAuthorizationException("Invalid download token: " + invalidRowsToken);
            }
            var fileName = await GenerateInvalidRowsFileNameAsync(entity).ConfigureAwait(false);
            // The name is the invalid-rows base name plus .xlsx, paired with the spreadsheet MIME
            // type. The base name embeds the current time, so it differs on each call.
            return (fileName + ".xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
        }

        throw new GalralinAuthorizationException("Invalid download token: " + invalidRowsToken);
    }

    protected virtual async Task<DownloadTokenResultDto> GenerateDownloadTokenAsync(
        Guid? entityBatchId = null,
        string? fileName = null,
        string? contentType = null,
        EntityBatchRowsAsExcelType? rowsType = null)
    {
        // These tokens live thirty seconds, so the file must be fetched soon after the token is
        // issued.
        var token = Guid.NewGuid().ToString("N");
        await DownloadTokenCache.SetAsync(
            token,
            new EntityBatchRowsDownloadTokenCacheItem
            {
                Token = token,
                EntityBatchId = entityBatchId,
                FileName = fileName,
                ContentType = contentType,
                RowsType = rowsType,
            },
            new DistributedCacheEntryOptions
            {
                AbsoluteExpirationRelativeToNow = TimeSpan.FromSeconds(30),
            }
        ).ConfigureAwait(false);

        return new DownloadTokenResultDto
        {
            Token = token,
        };
    }

    /// <summary>
    /// The untyped check runs first. A valid entry of a different cache item type also fails as an
    /// invalid token.
    /// </summary>
    protected virtual async Task<T> CheckDownloadTokenAsync<T>(
        string token,
        bool isEntityBatchRowsToken = false,
        Guid? entityBatchId = null)
        where T : class, IDownloadCacheItem
    {
        var cacheItem = await CheckDownloadTokenAsync(
                token,
                isEntityBatchRowsToken,
                entityBatchId
                ).ConfigureAwait(false) as T;
        if (cacheItem == null)
        {
            throw new GalralinAuthorizationException("Invalid download token: " + token);
        }

        return cacheItem;
    }

    protected virtual async Task<IDownloadCacheItem> CheckDownloadTokenAsync(
        string token,
        bool isEntityBatchRowsToken = false,
        Guid? entityBatchId = null)
    {
        IDownloadCacheItem? cacheItem;
        // The flag picks which cache is read, so a token stored in one cache is never found in the
        // other.
        if (isEntityBatchRowsToken)
        {
            cacheItem = await ImportEntityBatchRowsCache
                .GetAsync(token).ConfigureAwait(false);
        }
        else
        {
            cacheItem = await DownloadTokenCache
                .GetAsync(token).ConfigureAwait(false);
        }

        // Three conditions must hold: the entry exists, its stored Token equals the key used, and,
        // when a batch id is given, the entry belongs to that batch. A null batch id skips the
        // last condition.
        if (cacheItem == null || token != cacheItem.Token
         || (entityBatchId.HasValue && cacheItem.EntityBatchId != entityBatchId))
        {
            throw new GalralinAuthorizationException("Invalid download token: " + token);
        }

        return cacheItem;
    }

    protected virtual async Task<IRemoteStreamContent?> GenerateSampleFileAsync(
        Guid? entityBatchId,
        GalralinBatchingFileType fileType)
    {
        // Without a batch id the sample is generic, and the file name has no batch part.
        var entityBatch = entityBatchId == null
            ? null
            : await GetEntityAsync(entityBatchId.Value).ConfigureAwait(false);

        var fileName = await GenerateImportSampleFileNameAsync(entityBatch).ConfigureAwait(false);

        // The data-table hook is tried before the DTO hook. If both return null, this method
        // returns null.
        var dataTable = await GenerateSamplesRowsAsDataTableAsync(entityBatch).ConfigureAwait(false);

        if (dataTable != null)
        {
            // The presence check matters because removing a column that does not exist from a
            // DataTable throws.
            if (dataTable.Columns.Contains("StatusReason"))
            {
                dataTable.Columns.Remove("StatusReason");
            }

            return await ExporterProvider.ExportAsync(
                    dataTable,
                    fileName,
                    fileType).ConfigureAwait(false);
        }

        var dtoRows = await GenerateSamplesRowsAsDtosAsync(entityBatch).ConfigureAwait(false);
        if (dtoRows != null)
        {
            return await ExporterProvider.ExportAsync(
                dtoRows,
                fileName,
                fileType).ConfigureAwait(false);
        }

        return null;
    }

    protected virtual async Task<string> GenerateImportSampleFileNameAsync(EntityBatch? entityBatch)
    {
        return await GenerateFileNameAsync(
                entityBatch,
                suffixName: "ImportSample"
                ).ConfigureAwait(false);
    }

    protected virtual async Task<string> GenerateImportTemplateFileNameAsync(
        Guid? entityBatchId)
    {
        var entityBatch = entityBatchId == null
            ? null
            : await GetEntityAsync(entityBatchId.Value).ConfigureAwait(false);

        return await GenerateImportTemplateFileNameAsync(entityBatch).ConfigureAwait(false);
    }

    protected virtual async Task<string> GenerateImportTemplateFileNameAsync(
        EntityBatch? entityBatch)
    {
        return await GenerateFileNameAsync(
                entityBatch,
                suffixName: "Import"
                ).ConfigureAwait(false);
    }

    protected virtual async Task<string> GenerateInvalidRowsFileNameAsync(EntityBatch? entityBatch)
    {
        var fileName = await GenerateFileNameAsync(
                entityBatch,
                suffixName: "InvalidRows"
                ).ConfigureAwait(false);

        // ToFileTime appends the local time as a count of 100-nanosecond intervals, so successive
        // calls give different names.
        return $"{fileName}-{DateTime.Now.ToFileTime()}";
    }

    protected virtual async Task<string> GenerateRowsFileNameAsync(
        EntityBatch entityBatch,
        EntityBatchRowsAsExcelType rowsType)
    {
        // An unknown value gives an empty suffix, so the name ends with the batch name.
        var rowsTypeString = rowsType switch
        {
            EntityBatchRowsAsExcelType.AllRows => "AllRows",
            EntityBatchRowsAsExcelType.FailedRows => "FailedRows",
            EntityBatchRowsAsExcelType.InvalidRows => "InvalidRows",
            _ => string.Empty
        };

        return await GenerateFileNameAsync(
                entityBatch,
                suffixName: rowsTypeString
                ).ConfigureAwait(false);
    }

    protected virtual async Task<string> GenerateFileNameAsync(
        EntityBatch? entity,
        string suffixName)
    {
        // The middle part is trimmed. If it is null, or empty after trimming, it is left out.
        var middleFileName = (await GetMiddleFileNameAsync(entity).ConfigureAwait(false))?.Trim();
        if (middleFileName?.Length > 0)
        {
            middleFileName = middleFileName.EnsureStartsWith('-');
        }

        if (suffixName.Length > 0)
        {
            suffixName = suffixName.EnsureStartsWith('-');
        }

        string entityNamePart, batchNamePart;
        // The two branches differ only in the batch part: with a batch, a hyphen and the batch
        // name follow the entity name.
        if (entity != null)
        {
            entityNamePart = BatchConfig.EntityName ?? "";
            batchNamePart = "-" + entity.Name;
        }
        else
        {
            entityNamePart = BatchConfig.EntityName ?? "";
            batchNamePart = string.Empty;
        }

        // Example: entity "Order", middle "EU", batch "Jan" and suffix "Import" give
        // "Order-EU-Jan-Import" before ToFileName. With no middle part the result is
        // "Order-Jan-Import".
        if (middleFileName?.Length > 0)
        {
            return $"{entityNamePart}{middleFileName}{batchNamePart}{suffixName}".ToFileName();
        }

        return $"{entityNamePart}{batchNamePart}{suffixName}".ToFileName();
    }

    /// <summary>
    /// Override point for text placed between the entity and batch names. The default null adds
    /// nothing.
    /// </summary>
    protected virtual Task<string?>
        GetMiddleFileNameAsync(EntityBatch? entity)
    {
        return Task.FromResult<string?>(null);
    }

    /// <summary>
    /// Override point for sample rows as a table. The default null passes the choice on to the DTO
    /// hook.
    /// </summary>
    protected virtual Task<DataTable?> GenerateSamplesRowsAsDataTableAsync(EntityBatch? entityBatch)
    {
        return Task.FromResult<DataTable?>(null);
    }

    /// <summary>
    /// Override point for sample rows as DTOs. The default null, with a null table as well, makes
    /// GenerateSampleFileAsync return null.
    /// </summary>
    protected virtual Task<IList<TRowDto>?> GenerateSamplesRowsAsDtosAsync(
        EntityBatch? entityBatch)
    {
        return Task.FromResult<IList<TRowDto>?>(null);
    }

    /// <summary>
    /// Hands the rows to the exporter provider in the given file type under the given name.
    /// </summary>
    protected virtual async Task<IRemoteStreamContent> GenerateRowsFileAsync<T>(
        List<T> entityBatchRows,
        string fileName,
        GalralinBatchingFileType fileType,
        bool ignoreStatusReason) where T : class, new()
    {
        return await ExporterProvider.ExportAsync(
                entityBatchRows,
                fileName: fileName,
                fileType: fileType).ConfigureAwait(false);
    }
}
