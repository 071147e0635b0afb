/*
 * Builds DataTables for an entity-batch service's import, sample-template, export and invalid-row
 * export paths, and each path starts by letting the subclass define the columns through
 * FillDataTableColumnsAsync. Import passes the column-shaped empty table, the input stream, a
 * labeling stream and the row parser to an importer provider. The other paths load rows one at a
 * time: the subclass fills an ArrayList with one row's values in column order, the path may append
 * trailing values, and LoadDataRow stores the array. Prefill hooks run after every column exists
 * and before any row is loaded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Ixtetor.Galralin.Content;
using Ixtetor.Galralin.Json;

namespace Ixtetor.Galralin.Batching.EntityBatches
{
    /// <summary>
    /// Base application service for entity batches that uses <see cref="System.Data.DataTable"/> for import/export.
    /// </summary>
    /// <typeparam name="TEntityRow">The DDD entity type, e.g. <c>PassengerBatchRow : EntityBatchRow</c>.</typeparam>
    /// <typeparam name="TDto">The confirmed output DTO type, e.g. <c>PassengerBatchRowDto : IEntityBatchRowOutputDto</c>.</typeparam>
    /// <typeparam name="TRowDto">The import row DTO type, e.g. <c>CreatePassengerBatchRowDto : IEntityBatchRowDto</c>.</typeparam>
    public abstract class EntityBatchAppServiceDataTable<TEntityRow, TDto, TRowDto>
        : EntityBatchAppService<TEntityRow, TDto, TRowDto>
        where TEntityRow : EntityBatchRow
        where TDto : class, IEntityBatchRowOutputDto, new()
        where TRowDto : class, IEntityBatchRowDto, new()
    {
        /// <summary>
        /// Resolved through LazyServiceProvider when read rather than in the constructor; here it
        /// only serializes rows for trace logging.
        /// </summary>
        protected IJsonSerializer JsonSerializer => LazyServiceProvider.LazyGetRequiredService<IJsonSerializer>();

        protected IGalralinDataTableConverter DataTableConverter =>
            LazyServiceProvider.LazyGetRequiredService<IGalralinDataTableConverter>();

        /// <summary>Parser used to convert DataTable rows to typed DTOs.</summary>
        protected IDataTableBatchRowParser<TRowDto> BatchRowParser =>
            LazyServiceProvider.LazyGetRequiredService<IDataTableBatchRowParser<TRowDto>>();

        protected EntityBatchAppServiceDataTable(
            IEntityBatchRowRepository<TEntityRow> rowRepository,
            EntityBatchManager<TEntityRow> manager)
            : base(rowRepository, manager)
        {
        }

        #region Abstract methods — MUST implement

        /// <summary>
        /// Add the columns to the supplied <paramref name="dataTable"/>.
        /// </summary>
        protected abstract Task FillDataTableColumnsAsync(EntityBatch entityBatch, DataTable dataTable);

        /// <summary>
        /// Values must be added to tempList in the same order and count as the columns from
        /// FillDataTableColumnsAsync, because LoadDataRow matches array items to columns by
        /// position and the export paths append their extra values after these.
        /// </summary>
        protected abstract Task AddRowValuesAsync(EntityBatch entityBatch, TEntityRow row, ArrayList tempList);
        /// <summary>
        /// Used for sample rows and, through the ImportEntityBatchRow overload below, for invalid
        /// import rows.
        /// </summary>
        protected abstract Task AddRowValuesAsync(EntityBatch entityBatch, TRowDto row, ArrayList tempList);
        /// <summary>
        /// Each returned DTO becomes one row of the sample table.
        /// </summary>
        protected abstract IEnumerable<TRowDto> GenerateSamplesRows();
        #endregion

        #region Implementing EntityBatchAppService members

        protected override async Task<ImportEntityBatchRowResult<TRowDto>> ImportFromStreamAsync(
            EntityBatch entityBatch, Stream stream, MemoryStream labelingStream)
        {
            // The table carries only the column layout here; how stream contents become rows is up
            // to the importer provider and BatchRowParser.
            var dataTable = new DataTable();
            await FillDataTableColumnsAsync(entityBatch, dataTable).ConfigureAwait(false);
            // Resolved on each call, not held in a field.
            var importerProvider = LazyServiceProvider.LazyGetRequiredService<IDataTableImporterProvider>();
            Logger.LogDebug("Importing data from stream using IDataTableImporterProvider {importerType}.", importerProvider.GetType().FullName);
            var importResult = await importerProvider.ImportAsync<TRowDto>(
                dataTable,
                stream,
                labelingStream,
                BatchRowParser).ConfigureAwait(false);
            Logger.LogDebug("Data imported from stream.");

            return importResult;
        }

        protected override async Task<DataTable> GenerateSamplesRowsAsDataTableAsync(EntityBatch entityBatch)
        {
            var dataTable = new DataTable();
            await FillDataTableColumnsAsync(entityBatch, dataTable).ConfigureAwait(false);

            // The default hook does nothing, so sample columns keep the types the subclass gave
            // them.
            await OnPrefillDataTableSampleRowsAsync(entityBatch, dataTable).ConfigureAwait(false);
            foreach (var row in GenerateSamplesRows())
            {
                var tempList = new ArrayList();
                await AddRowValuesAsync(entityBatch, row, tempList).ConfigureAwait(false);

                var items = tempList.ToArray();
                // Passing true accepts changes, so the loaded row ends in the Unchanged state.
                dataTable.LoadDataRow(items, true);
            }
            return dataTable;
        }

        /// <summary>
        /// Export the given rows, together with their status, to a file.
        /// </summary>
        protected override async Task<IRemoteStreamContent> GenerateRowsFileAsync(
            EntityBatch entityBatch,
            List<TEntityRow> rows,
            string fileName)
        {
            var dataTable = new DataTable();
            await FillDataTableColumnsAsync(entityBatch, dataTable).ConfigureAwait(false);

            // These columns come after the subclass columns; with four subclass columns, Status,
            // StatusReason and ErrorCode become columns five to seven, matching the three values
            // appended to each row below.
            dataTable.Columns.Add(new DataColumn("Status", typeof(string)));
            dataTable.Columns.Add(new DataColumn("StatusReason", typeof(string)));
            dataTable.Columns.Add(new DataColumn("ErrorCode", typeof(string)));

            // Called after all columns, including the status ones, exist and before any row is
            // loaded, because the default hook changes column types, which DataColumn allows only
            // while the table holds no data.
            await OnPrefillDataTableRowsAsync(entityBatch, dataTable, rows).ConfigureAwait(false);
            foreach (var row in rows)
            {

                // Logs each entity row as indented JSON at trace level.
                Logger.LogTrace("Loading data row:Row: {Row}", JsonSerializer.Serialize(row, indented: true));

                var tempList = new ArrayList();
                await AddRowValuesAsync(entityBatch, row, tempList).ConfigureAwait(false);
                // These three must follow the subclass values in exactly this order to line up
                // with the columns added above.
                tempList.Add(row.Status);
                tempList.Add(row.StatusReason);
                tempList.Add(row.ErrorCode);

                var items = tempList.ToArray();
                dataTable.LoadDataRow(items, true);
            }
            
            // Unlike the invalid-row export, no file type is passed here.
            return await ExporterProvider.ExportAsync(dataTable, fileName).ConfigureAwait(false);
        }

        /// <summary>
        /// Export rows that failed validation, including their error messages.
        /// </summary>
        protected override async Task<IRemoteStreamContent> ExportInvalidRowsAsync(
            EntityBatch       entityBatch,
            IReadOnlyList<ImportEntityBatchRow<TRowDto>> invalidRows,
            string        fileName,
            GalralinBatchingFileType fileType)
        {
            var dataTable = new DataTable();
            await FillDataTableColumnsAsync(entityBatch, dataTable).ConfigureAwait(false);

            // One Errors column after the subclass columns holds all messages for a row.
            dataTable.Columns.Add(new DataColumn("Errors", typeof(string)));

            await OnPrefillDataTableInvalidRowsAsync(entityBatch, dataTable, invalidRows).ConfigureAwait(false);
            foreach (var importRow in invalidRows)
            {
                Logger.LogTrace("Loading data row:Row: {Row}", JsonSerializer.Serialize(importRow, indented: true));

                var tempList = new ArrayList();
                await AddRowValuesAsync(entityBatch, importRow, tempList).ConfigureAwait(false);
                // Messages are joined with CRLF so they share one cell; errors "A" and "B" become
                // "A\r\nB".
                tempList.Add(importRow.Errors.JoinAsString("\r\n"));

                var items = tempList.ToArray();
                dataTable.LoadDataRow(items, true);
            }

            // The caller's file type is passed on to the exporter along with the table and file
            // name.
            return await ExporterProvider.ExportAsync(dataTable, fileName, fileType).ConfigureAwait(false);
        }

        /// <inheritdoc />
        protected override async Task ValidateRowAsync(TRowDto row, List<ValidationResult> validationResults)
        {

            // Only delegates to the base validation; override in a subclass to add checks.
            await base.ValidateRowAsync(row, validationResults).ConfigureAwait(false);
        }

        #endregion

        #region Virtual hooks

        /// <summary>
        /// Override to append additional rows before the data (e.g. instructions).
        /// </summary>
        protected virtual Task OnPrefillDataTableSampleRowsAsync(EntityBatch entityBatch, DataTable dataTable)
            => Task.CompletedTask;

        /// <summary>
        /// Override to append additional rows before the data (e.g. instructions).
        /// </summary>
        protected virtual Task OnPrefillDataTableRowsAsync(
            EntityBatch entityBatch,
            DataTable dataTable,
            IReadOnlyList<TEntityRow> rows)
        {
            // Every column, including Status, StatusReason and ErrorCode, becomes a string column,
            // so each loaded value is stored as text; overrides that keep typed columns must
            // supply matching values.
            foreach (var column in dataTable.Columns)
            {
                (column as DataColumn).DataType = typeof(string);
            }
            return Task.CompletedTask;
        }
        /// <summary>
        /// Override to append additional rows before the data (e.g. instructions).
        /// </summary>
        protected virtual Task OnPrefillDataTableInvalidRowsAsync(
            EntityBatch entityBatch,
            DataTable dataTable,
            IReadOnlyList<ImportEntityBatchRow<TRowDto>> invalidRows)
        {
            // Same string conversion, which also covers the Errors column added before this hook
            // runs.
            foreach (var column in dataTable.Columns)
            {
                (column as DataColumn).DataType = typeof(string);
            }
            return Task.CompletedTask;
        }

        protected virtual async Task AddRowValuesAsync(
            EntityBatch entityBatch,
            ImportEntityBatchRow<TRowDto> row,
            ArrayList tempList)
        {
            // Unwraps the import row and reuses the DTO overload, so invalid rows export the same
            // columns as samples; override to take values from the wrapper itself.
            await AddRowValuesAsync(entityBatch, row.Row, tempList).ConfigureAwait(false);
        }
        #endregion
    }
}
