/*
 * Creates batches and loads rows into them from uploaded files. CreateAsync maps the input to a
 * new batch and inserts it. ImportRowsFromFileAsync saves the upload to blob storage and runs the
 * manager's import and parse steps inside one new transactional unit of work. Only after that
 * commits does it run the shared row parse, which ParseRowsFromFileAsync also exposes on its own.
 * Each of these entry points checks the create policy first, and blob and file names are built
 * from the configured entity name plus a fresh GUID.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Logging;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Ixtetor.Galralin.Application.Dtos;
using Ixtetor.Galralin.Authorization;
using Ixtetor.Galralin.BlobStoring;
using Ixtetor.Galralin.Guids;
using Ixtetor.Galralin.Content;
using Ixtetor.Galralin.ObjectExtending;
using Ixtetor.Galralin.Uow;
using Ixtetor.Galralin.Users;
using Ixtetor.Galralin.Validation;
using System.Data;
using System;
using Ixtetor.Galralin.Batching;
using System.Data.Common;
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
    #region Create

    public virtual async Task<CreateEntityBatchOutput> CreateAsync(
        EntityBatchCreateInput input)
    {
        await CheckPolicyAsync(CreatePolicyName).ConfigureAwait(false);

        var entity = MapToEntity(input);

        // The output is built from the entity the repository returned, so the concurrency stamp
        // sent back is the stored one. Later update calls take a concurrency stamp as input.
        entity = await Repository.InsertAsync(entity).ConfigureAwait(false);
        return new CreateEntityBatchOutput
        {
            Id = entity.Id,
            ConcurrencyStamp = entity.ConcurrencyStamp,
        };
    }

    public virtual async Task<ImportEntityBatchRowsFromFileOutput>
        ImportRowsFromFileAsync(
            Guid id,
            EntityBatchCreateInputWithStream input)
    {
        await CheckPolicyAsync(CreatePolicyName).ConfigureAwait(false);

        EntityBatch entity;
        // With requiresNew and isTransactional, the manager's import and parse steps run in their
        // own transaction, separate from any surrounding unit of work.
        using (var uow = UnitOfWorkManager.Begin(requiresNew: true, isTransactional: true))
        {
            // An upload without a name gets a random one whose extension follows the content type.
            var fileName = input.File.FileName ??
                           GenerateRandomFileName(input.File.ContentType);

            var fileToken = GenerateBlobFileToken();
            await BlobContainer.SaveAsync(fileToken, input.File.GetStream()).ConfigureAwait(false);

            // Import runs before parse, and the parse call returns the entity whose id and stamp
            // fill the output.
            await Manager.ImportAsync(
                    id,
                    CurrentUser.GetId(),
                    fileName,
                    fileToken
                    ).ConfigureAwait(false); // UserId

            entity = await Manager.ParseAsync(
                    id,
                    CurrentUser.GetId()
                    ).ConfigureAwait(false); // UserId
            // Completing before the row parse means InternalParseRowsFromFileAsync, which reads
            // the file token back through GetFileTokenAsync, runs after the import has been
            // committed.
            await uow.CompleteAsync().ConfigureAwait(false);
        }
        
        // The counts and invalid-rows token come from the row parse. The id and stamp come from
        // the entity ParseAsync returned, which is not reloaded afterwards.
        var parseRowsResult = await InternalParseRowsFromFileAsync(entity.Id, new EntityBatchParseFileInput
        {
            FileType = input.FileType,
        }).ConfigureAwait(false);

        return new ImportEntityBatchRowsFromFileOutput
        {
            Id = entity.Id,
            ConcurrencyStamp = entity.ConcurrencyStamp,
            InvalidRowsToken = parseRowsResult.DownloadToken,
            AllCount = parseRowsResult.AllCount,
            SucceededCount = parseRowsResult.SucceededCount,
            FailedCount = parseRowsResult.FailedCount,
        };
    }

    public virtual async Task<ParseEntityBatchRowsFromFileOutput>
        ParseRowsFromFileAsync(Guid id, EntityBatchParseFileInput input)
    {
        await CheckPolicyAsync(CreatePolicyName).ConfigureAwait(false);
        
        return await InternalParseRowsFromFileAsync(id, input).ConfigureAwait(false);
    }

    protected virtual EntityBatch MapToEntity(EntityBatchCreateInput input)
    {
        var entity = new EntityBatch(
            GuidGenerator.Create(),
            BatchConfig.EntityName,
            BatchConfig.RowTypeName,
            input.Name,
            input.Description);

        // Extra properties are copied twice: first by the mapping helper, then any keys from the
        // input's dictionary that are not already on the entity are added.
        input.MapExtraPropertiesTo(entity);
        entity.ExtraProperties.AddIfNotContains(input.ExtraProperties);

        return entity;
    }
    #endregion

    /// <summary>
    /// The "n" format drops hyphens, so entity name "Order" gives "Order-" followed by 32 hex
    /// digits.
    /// </summary>
    private string GenerateBlobFileToken() => $"{BatchConfig.EntityName}-{Guid.NewGuid():n}";
    /// <summary>
    /// Rows blob names are keyed by batch id and rows type, so each batch has one blob per type,
    /// overwritten whenever it is regenerated.
    /// </summary>
    private string GenerateRowsBlobFileName(
        string token,
        EntityBatchRowsAsExcelType rowsType) => $"{BatchConfig.EntityName}-{rowsType}-rows-{token}";

    private string GenerateRandomFileName(string contentType)
    {
        // Any content type without "csv" gets .xlsx. For example, "text/csv" gives .csv and
        // "application/octet-stream" gives .xlsx.
        if (!contentType.Contains("csv"))
        {
            return $"{BatchConfig.EntityName}-{Guid.NewGuid():n}.xlsx";
        }

        return $"{BatchConfig.EntityName}-{Guid.NewGuid():n}.csv";
    }
}
