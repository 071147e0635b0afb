/*
 * Base of the generic batch service, typed by entity row, output DTO and import row DTO. The row
 * repository and manager are injected, while the other collaborators are resolved from the lazy
 * service provider each time their property is read. The constructor derives policy names from the
 * row type's name. Two anonymous endpoints here serve files by token: the import sample or
 * template, and the invalid rows from an import.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Ixtetor.Galralin.BackgroundJobs;
using Ixtetor.Galralin.Authorization;
using Microsoft.AspNetCore.Authorization;
using System.IO;
using Ixtetor.Galralin.Auditing;
using Ixtetor.Galralin.GlobalFeatures;
using System.Data.Common;
using System.Threading.Tasks;
using Ixtetor.Galralin.ObjectExtending;
using Ixtetor.Galralin.BlobStoring;
using Ixtetor.Galralin.Caching;
using Ixtetor.Galralin.Guids;
using Ixtetor.Galralin.Content;
using Ixtetor.Galralin.Uow;
using Ixtetor.Galralin.Users;
using Ixtetor.Galralin.Validation;
using Ixtetor.Galralin.Application.Dtos;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Logging;

namespace Ixtetor.Galralin.Batching.EntityBatches;

public abstract partial class EntityBatchAppService<
        TEntityRow,
        TDto,
        TRowDto> : BatchingBatchesAppService, IEntityBatchAppService<TDto, TRowDto>
    where TEntityRow : EntityBatchRow
    where TDto : class, IEntityBatchRowOutputDto, new()
    where TRowDto : class, IEntityBatchRowDto, new()
{
    #region Scoped

    /// <summary>
    /// These properties return what the lazy service provider resolves on each read; nothing is
    /// stored in fields.
    /// </summary>
    protected Threading.ICancellationTokenProvider CancellationTokenProvider => LazyServiceProvider.GetRequiredService<Threading.ICancellationTokenProvider>();
    protected IObjectValidator ObjectValidator => LazyServiceProvider.GetRequiredService<IObjectValidator>();
    protected IImporterProvider ImporterProvider => LazyServiceProvider.GetRequiredService<IImporterProvider>();
    protected IExporterProvider ExporterProvider => LazyServiceProvider.GetRequiredService<IExporterProvider>();
    protected IBackgroundJobManager BackgroundJobManager => LazyServiceProvider.GetRequiredService<IBackgroundJobManager>();
    protected IAuditPropertySetter AuditPropertySetter => LazyServiceProvider.LazyGetRequiredService<IAuditPropertySetter>();
    protected IBlobContainer<EntityBatchFileContainer> BlobContainer => LazyServiceProvider.GetRequiredService<IBlobContainer<EntityBatchFileContainer>>();
    /// <summary>
    /// CurrentValue reflects options changes made while the application runs.
    /// </summary>
    protected EntityBatchOptions ProcessingOptions => LazyServiceProvider.GetRequiredService<IOptionsMonitor<EntityBatchOptions>>().CurrentValue;
    protected IDistributedCache<ImportEntityBatchRowsCacheItem<TRowDto>, string> ImportEntityBatchRowsCache => LazyServiceProvider.GetRequiredService<IDistributedCache<ImportEntityBatchRowsCacheItem<TRowDto>, string>>();
    protected IDistributedCache<EntityBatchRowsDownloadTokenCacheItem, string> DownloadTokenCache => LazyServiceProvider.GetRequiredService<IDistributedCache<EntityBatchRowsDownloadTokenCacheItem, string>>();

    #endregion

    protected IEntityBatchRowRepository<TEntityRow> RowRepository { get; }
    protected EntityBatchManager<TEntityRow> Manager { get; }

    protected EntityBatchAppService(
            IEntityBatchRowRepository<TEntityRow> rowRepository,
            EntityBatchManager<TEntityRow> manager)
    {
        RowRepository = rowRepository;
        Manager = manager;

        // Because this virtual call runs in the base constructor, a subclass's override executes
        // before that subclass's own constructor body.
        SetPermissions(typeof(TEntityRow).Name);
    }

    [AllowAnonymous]
    public virtual async Task<IRemoteStreamContent> GetImportSampleFileAsync(GetImportEntityBatchRowsSampleFileInput input)
    {
        // Any token in the download cache passes, without a batch check. Its batch id, possibly
        // null, selects the sample and the file name.
        var item = await CheckDownloadTokenAsync(input.Token).ConfigureAwait(false);
        // If a sample is requested but the hooks produce none, the blank template is returned
        // instead.
        if (input.WithSample)
        {
            var fileContent = await GenerateSampleFileAsync(item.EntityBatchId, input.FileType).ConfigureAwait(false);
            if (fileContent != null)
            {
                return fileContent;
            }
        }

        // The template is generated from TRowDto and always returned as xlsx, whatever file type
        // was requested.
        var bytes = await ImporterProvider.GenerateTemplateBytes<TRowDto>().ConfigureAwait(false);

        var fileName = await GenerateImportTemplateFileNameAsync(item.EntityBatchId).ConfigureAwait(false);

        return new RemoteStreamContent(
            new MemoryStream(bytes),
            fileName + ".xlsx",
            "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"
        );
    }

    [AllowAnonymous]
    public virtual async Task<IRemoteStreamContent> GetImportInvalidFileAsync(
        GetImportEntityBatchRowsFileInput input)
    {
        // Passing true means the token must be in the import rows cache.
        var cacheItem = await CheckDownloadTokenAsync<ImportEntityBatchRowsCacheItem<TRowDto>>(input.Token, true).ConfigureAwait(false);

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

        // Fallback: the file is rebuilt from the cached rows, named without a batch, in the file
        // type stored with the token.
        var fileName = await GenerateInvalidRowsFileNameAsync(null).ConfigureAwait(false);
        return await GenerateRowsFileAsync(
            cacheItem.Rows,
            fileName,
            cacheItem.FileType,
            ignoreStatusReason: false
        ).ConfigureAwait(false);
    }
}
