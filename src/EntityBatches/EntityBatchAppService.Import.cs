/*
 * Parses an uploaded file into rows, validates them and stores the outcome.
 * InternalParseRowsFromFileAsync reads the file token and batch, then calls ParseAndValidateAsync.
 * That step reads the blob through the importer, turns template errors and importer exceptions
 * into thrown exceptions, flags empty files and validates each row. When errors remain, it exports
 * invalid rows to a blob and issues a download token. With errors, the batch is completed with the
 * invalid-rows file name and no rows are stored. Otherwise rows are mapped to entity rows, counted
 * by status, the batch is completed with those counts, and the rows are inserted.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Ixtetor.Galralin.Application.Dtos;
using Ixtetor.Galralin.BlobStoring;
using Ixtetor.Galralin.Content;
using Ixtetor.Galralin.Users;
using Ixtetor.Galralin.Validation;
using Ixtetor.Galralin.Uow;
using System.Data;
using System;
using System.Threading;
using System.Threading.Tasks;
using Ixtetor.Galralin.Batching;
using System.Data.Common;
using Ixtetor.Galralin.Batching.EntityBatches;
using System.ComponentModel.DataAnnotations;

namespace Ixtetor.Galralin.Batching.EntityBatches;

public abstract partial class EntityBatchAppService<
        TEntityRow,
        TDto,
        TRowDto>
    where TEntityRow : EntityBatchRow
    where TDto : class, IEntityBatchRowOutputDto, new()
    where TRowDto : class, IEntityBatchRowDto, new()
{
    protected internal virtual async Task<ParseEntityBatchRowsFromFileOutput> InternalParseRowsFromFileAsync(
        Guid id,
        EntityBatchParseFileInput input)
    {
        using var activity = StartActivity("InternalParseRowsFromFile");

        var fileToken = await GetFileTokenAsync(id).ConfigureAwait(false);
        var entity = await GetEntityAsync(id).ConfigureAwait(false);

        var result = await ParseAndValidateAsync(entity, fileToken).ConfigureAwait(false);
        
        // The invalid rows are collected once, so the counts and any fallback token use the same
        // list. For example, 10 rows with 3 invalid give AllCount 10, SucceededCount 7 and
        // FailedCount 3.
        var invalidRows = result.GetInvalidRows().ToList();
        var invalidRowsCount = invalidRows.Count;

        var resultDto = new ParseEntityBatchRowsFromFileOutput
        {
            Id = id,
            AllCount = result.Rows.Count,
            SucceededCount = result.Rows.Count - invalidRowsCount,
            FailedCount = invalidRowsCount,
            DownloadToken = result.InvalidRowsToken
        };

        Logger.LogInformation("InternalParseRowsFromFileAsync: resultDto {@result}", resultDto);

        using (StartActivity("CompletedParse"))
        {
            if (result.HasError)
            {
                Logger.LogWarning("InternalParseRowsFromFileAsync: parse and validate has error, TemplateErrors count: {TemplateErrorsCount}, InvalidRowsFileName: {InvalidRowsFileName}, InvalidRowsToken: {InvalidRowsToken}, Exception: {Exception}",
                    result.TemplateErrors?.Count ?? 0,
                    result.InvalidRowsFileName,
                    result.InvalidRowsToken,
                    result.Exception
                    );

                // If parsing left no token, a ten-minute token over the invalid rows themselves is
                // cached. GetImportInvalidFileAsync can then rebuild the file from those cached
                // rows.
                if (string.IsNullOrWhiteSpace(result.InvalidRowsToken))
                {
                    resultDto.DownloadToken = await GenerateInvalidRowsDownloadTokenAsync(id, invalidRows, input.FileType).ConfigureAwait(false);
                }

                // On the error path no rows are inserted; only the invalid-rows file name is
                // passed to the manager.
                using (StartActivity("EntityCompletedParse"))
                    await Manager.CompleteParseAsync(
                            id,
                            CurrentUser.GetId(),
                            result.InvalidRowsFileName
                            ).ConfigureAwait(false);
            }
            else
            {
                Logger.LogInformation("InternalParseRowsFromFileAsync: parse and validate completed successfully, rows count: {RowsCount}", result.Rows.Count);
                var rows = await MapToRowsAsync(result.GetRowItems(), entity).ConfigureAwait(false);

                Dictionary<EntityBatchRowStatus, int> statusCounter;
                using (StartActivity("rowStats"))
                {
                    // Builds one count per status that occurs. For example, seven rows spread over
                    // two statuses give two entries summing to 7, and statuses with no rows are
                    // absent.
                    statusCounter = rows.GroupBy(x => x.Status)
                            .Select(g => new { Status = g.Key, Count = g.Count() })
                            .ToDictionary(x => x.Status, x => x.Count);
                }

                // The batch is completed with the counts before the rows are inserted.
                using (StartActivity("EntityCompletedParse"))
                    await Manager.CompleteParseAsync(
                            id,
                            CurrentUser.GetId(),
                            statusCounter
                            ).ConfigureAwait(false);

                using (StartActivity("InsertRows"))
                    await RowRepository
                        .InsertManyAsync(rows)
                        .ConfigureAwait(false);
            }
        }
        
        return resultDto;
    }

    protected virtual async Task<ImportEntityBatchRowResult<TRowDto>> ParseAndValidateAsync(
        EntityBatch entity,
        string fileToken
        )
    {
        var result = await ParseFileAsync(entity, fileToken).ConfigureAwait(false);

        // A failed parse returns early, so validation and the invalid-rows blob are skipped.
        if (result.HasError)
        {
            Logger.LogWarning("ParseAndValidateAsync: parse file has failed");
            return result;
        }

        // An empty file gets an Exception carrying the localized NoRowsFoundToImport text and
        // returns without validation.
        if (result.Rows.Count == 0)
        {
            Logger.LogWarning("ParseAndValidateAsync: no rows found to import");
            result.Exception = new Exception(L["NoRowsFoundToImport"]);
            return result;
        }

        await ValidateRowsAsync(result).ConfigureAwait(false);
        // This runs after validation, so errors found there count toward the invalid rows saved.
        await SaveInvalidRowsToBlobIfNeededAsync(entity, result).ConfigureAwait(false);

        return result;
    }

    protected virtual async Task SaveInvalidRowsToBlobIfNeededAsync(
        EntityBatch entity,
        ImportEntityBatchRowResult<TRowDto> result)
    {
        var invalidRows = result.GetInvalidRows().ToList().AsReadOnly();
        // Save Invalid Rows to Blob
        if (result.HasError && invalidRows.Any())
        {
            var invalidRowsFileName = await GenerateInvalidRowsFileNameAsync(entity).ConfigureAwait(false);

            using var content = await ExportInvalidRowsAsync(
                    entity,
                    invalidRows,
                    invalidRowsFileName,
                    GalralinBatchingFileType.Excel
                    ).ConfigureAwait(false);

            // The blob is named after the invalid-rows file name, which embeds the time, so each
            // run writes a new blob.
            await BlobContainer.SaveAsync(
                    invalidRowsFileName,
                    content.GetStream(),
                    overrideExisting: true
                    ).ConfigureAwait(false);
            
            // The name is kept on the result for CompleteParseAsync, and the token lets the client
            // download the file.
            result.InvalidRowsFileName = invalidRowsFileName;
            var downloadToken = await GenerateDownloadTokenAsync(
                    entity.Id,
                    content.FileName,
                    content.ContentType,
                    EntityBatchRowsAsExcelType.InvalidRows
                    ).ConfigureAwait(false);

            result.InvalidRowsToken = downloadToken.Token;
        }
        else
        {
            Logger.LogDebug("SaveInvalidRowsToBlobIfNeededAsync: no invalid rows to save to blob");
        }
    }

    protected virtual async Task<IRemoteStreamContent> ExportInvalidRowsAsync(
        EntityBatch entityBatch,
        IReadOnlyList<ImportEntityBatchRow<TRowDto>> invalidRows,
        string fileName,
        GalralinBatchingFileType fileType)
    {
        // Each invalid row becomes an output DTO whose status reason carries its joined errors.
        var dtoRows = invalidRows.Select(x => MapRowToDto(x)).ToList().AsReadOnly();

        return await ExportInvalidRowsAsync(
                dtoRows,
                fileName,
                fileType)
            .ConfigureAwait(false);
    }

    protected virtual async Task<IRemoteStreamContent> ExportInvalidRowsAsync(
        ICollection<TDto> invalidRows,
        string fileName,
        GalralinBatchingFileType fileType)
    {
        return await ExporterProvider.ExportAsync(
                invalidRows,
                fileName: fileName,
                fileType: fileType)
            .ConfigureAwait(false);
    }

    protected virtual TDto MapRowToDto(ImportEntityBatchRow<TRowDto> importRow)
    {
        var dto = ObjectMapper.Map<TRowDto, TDto>(importRow.Row!);
        // The status reason is the row's error text with the label "Failed".
        dto.WithStatusReason(importRow.GetErrorString(), "Failed");
        return dto;
    }

    protected virtual async Task<ImportEntityBatchRowResult<TRowDto>> ParseFileAsync(
        EntityBatch entity,
        string fileToken)
    {
        using var activity = StartActivity("ParseFile");

        string? invalidRowsFileName = null;
        string? invalidRowsToken = null;
        
        Logger.LogDebug("ParseFileAsync: start");

        // The importer may write an annotated copy into this in-memory stream; it is saved only
        // when it is non-empty.
        using var labelingStream = new MemoryStream();
        var result = await ImportFromBlobAsync(
                entity,
                fileToken,
                labelingStream
                ).ConfigureAwait(false);
        
        if (result.HasError)
        {
            Logger.LogWarning("ParseFileAsync: import from blob has error, TemplateErrors count: {TemplateErrorsCount}, Exception: {Exception}",
                result.TemplateErrors?.Count ?? 0,
                result.Exception);

            // Template errors become a validation exception and an importer exception becomes an
            // invalid-file exception. Only errors with neither reach the annotated-file save
            // below.
            if (result.TemplateErrors?.Count > 0)
            {
                throw new GalralinValidationException(
                        result.TemplateErrors);
            }
            if (result.Exception != null)
            {
                throw new EntityBatchInvalidFileException(result.Exception.Message);
            }

            invalidRowsFileName = await SaveLabelingStreamToBlobIfNeededAsync(
                    fileToken,
                    labelingStream
                    ).ConfigureAwait(false);

            // This token records the time-stamped name plus .xlsx and the InvalidRows type.
            // Downloads of InvalidRows look up the blob through the token recorded on the batch.
            var invalidRowsFileNameWoToken = await GenerateInvalidRowsFileNameAsync(entity).ConfigureAwait(false);
            var downloadToken = await GenerateDownloadTokenAsync(
                    entity.Id,
                    invalidRowsFileNameWoToken + ".xlsx",
                    "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
                    EntityBatchRowsAsExcelType.InvalidRows
                    ).ConfigureAwait(false);

            invalidRowsToken = downloadToken.Token;
        }

        // Both values stay null when the import had no error.
        result.InvalidRowsToken = invalidRowsToken;
        result.InvalidRowsFileName = invalidRowsFileName;

        Logger.LogDebug("ParseFileAsync: complete");
        Logger.LogTrace("ParseFileAsync: result full ImportResult {@result}", result);

        return result;
    }

    private async Task<string?> SaveLabelingStreamToBlobIfNeededAsync(string fileToken, MemoryStream labelingStream)
    {
        string? invalidRowsFileName;
        // An empty stream means no annotated copy was produced, so nothing is saved and the name
        // is null.
        if (labelingStream.Length > 0)
        {
            using (StartActivity("SaveLabelingStreamToBlob"))
            {
                labelingStream.Seek(0, SeekOrigin.Begin);
                // The annotated copy is stored next to the upload. For example, file token
                // "Order-1f2e..." gives blob "Order-1f2e...-invalid".
                invalidRowsFileName = fileToken + "-invalid";
                await BlobContainer.SaveAsync(
                        invalidRowsFileName,
                        labelingStream.ToArray(),
                        overrideExisting: true
                        ).ConfigureAwait(false);
                Logger.LogDebug(
                        "ParseFileAsync: save labeling invalid to blob {invalidRowsFileName}",
                        invalidRowsFileName);
            }
        }
        else
        {
            invalidRowsFileName = null;
            Logger.LogDebug("ParseFileAsync: labeling stream is empty, no need to save to blob");
        }

        return invalidRowsFileName;
    }

    private async Task<ImportEntityBatchRowResult<TRowDto>> ImportFromBlobAsync(
        EntityBatch entity,
        string fileToken,
        MemoryStream labelingStream)
    {
        using var activity = StartActivity("ImportFromBlob");

        Logger.LogDebug("ImportFromBlobAsync: start, fileToken: {fileToken}", fileToken);
        // The blob stream is disposed when this method returns, after the importer has read it.
        using var stream = await BlobContainer.GetAsync(fileToken).ConfigureAwait(false);
        var result = await ImportFromStreamAsync(entity, stream, labelingStream).ConfigureAwait(false);
        Logger.LogDebug("ImportFromBlobAsync: complete, fileToken: {fileToken}", fileToken);
        return result;
    }

    protected virtual async Task<ImportEntityBatchRowResult<TRowDto>> ImportFromStreamAsync(
        EntityBatch entityBatch,
        Stream stream,
        MemoryStream labelingStream)
    {
        Logger.LogDebug("ImportFromStreamAsync: start");
        // The importer returns rows, template errors and any exception, and may write annotations
        // to labelingStream.
        var result = await ImporterProvider.ImportAsync<TRowDto>(
                        stream,
                        labelingStream
                        ).ConfigureAwait(false);
        Logger.LogDebug("ImportFromStreamAsync: complete, TemplateErrors count: {TemplateErrorsCount}, Rows count: {RowsCount}, HasError: {HasError}",
                result.TemplateErrors?.Count ?? 0,
                result.Rows.Count,
                result.HasError
                );
        return result;
    }

    protected virtual async Task ValidateRowsAsync(ImportEntityBatchRowResult<TRowDto> result)
    {
        using var activity = StartActivity("ValidateRows");

        Logger.LogDebug("ValidateRowsAsync: start rows {Rows}", result.Rows.Count);

        var completedCount = 0;

        var option = GetImportRowExecutionOptions();
        // Each row's errors go into its own Errors list. The counter uses Interlocked so that no
        // counts are lost if the helper runs callbacks concurrently.
        await ImportRowExecutionHelper.ProcessAsync(result.Rows, async row => {
                await ValidateRowAsync(row.Row, row.Errors).ConfigureAwait(false);
                Interlocked.Increment(ref completedCount);
            }, option, CancellationTokenProvider.Token).ConfigureAwait(false);
        // The activity is null when no tracing listener is active, hence the null-conditional
        // call.
        activity?.AddEvent(new ActivityEvent($"completed {completedCount} of {result.Rows.Count}"));
        Logger.LogDebug("ValidateRowsAsync: complete all rows {Rows}", result.Rows.Count);
    }

    protected virtual async Task<TEntityRow> MapToEntityRowAsync(
        TRowDto row,
        EntityBatch entityBatch)
    {
        var entityRow = MapToEntityRow(row, entityBatch);
        // Awaiting a completed task keeps this override point async without doing any work.
        await Task.CompletedTask.ConfigureAwait(false);
        return entityRow;
    }

    protected virtual TEntityRow MapToEntityRow(TRowDto row, EntityBatch entityBatch)
    {
        // Id, batch id, tenant and creation audit fields are set after mapping, so they replace
        // whatever the mapper produced.
        var entityRow = ObjectMapper.Map<TRowDto, TEntityRow>(row);
        entityRow.Id = GuidGenerator.Create();
        entityRow.EntityBatchId = entityBatch.Id;
        entityRow.TenantId = CurrentTenant.Id;
        AuditPropertySetter.SetCreationProperties(entityRow);
        return entityRow;
    }

    /// <summary>
    /// Only rows with at least one error are marked invalid, with the serialized errors as the
    /// reason.
    /// </summary>
    protected virtual async Task ValidateRowAsync(TRowDto row, TEntityRow entityRow)
    {
        var errors = new List<ValidationResult>();
        await ValidateRowAsync(row, errors).ConfigureAwait(false);

        if (errors.Any())
        {
            entityRow.SetInvalid(SerializeRowErrors(row, errors));
        }
    }

    /// <summary>
    /// By default no errors are added, so every row is valid unless a subclass overrides this.
    /// </summary>
    protected virtual async Task ValidateRowAsync(TRowDto row, List<ValidationResult> validationResults)
    {
        await Task.CompletedTask.ConfigureAwait(false);
    }

    protected virtual string? SerializeRowErrors(
        TRowDto row,
        List<ValidationResult> errors)
    {
        // Errors are joined with new lines, so two errors become two lines.
        return errors.JoinAsString(Environment.NewLine);
    }
}
