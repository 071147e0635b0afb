/*
 * Reads and writes spreadsheet files with MiniExcel for batch import and export. Import copies the
 * upload into memory and treats it as XLSX or CSV from its first bytes. It maps header cells to
 * the settable properties of the row DTO, then converts each cell and collects an error for each
 * one that fails. When cells fail, it writes every data row with an added Errors column to the
 * labeling stream. Export writes a DataTable or a collection to a new MemoryStream as XLSX or CSV
 * and wraps it with a file name and content type.
 */
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Globalization;
using System.Reflection;
using Ixtetor.Galralin.Batching.EntityBatches;
using Ixtetor.Galralin.Content;
using Ixtetor.Galralin.Modularity;
using Microsoft.Extensions.DependencyInjection;
using MiniExcelLibs;

namespace Ixtetor.Galralin.Batching;

public interface IImporterProvider
{
    /// <summary>An .xlsx holding the header row of T's properties.</summary>
    Task<byte[]> GenerateTemplateBytes<T>() where T : class, IEntityBatchRowDto, new();

    /// <summary>
    /// Reads the rows of an .xlsx or CSV file whose header names T's properties. Where a cell does not
    /// convert, a copy of the file with an Errors column is written to the labeling stream.
    /// </summary>
    Task<ImportEntityBatchRowResult<T>> ImportAsync<T>(Stream stream, MemoryStream labelingStream) where T : class, IEntityBatchRowDto, new();
}

public interface IExporterProvider
{
    Task<IRemoteStreamContent> ExportAsync(DataTable dataTable, string fileName, GalralinBatchingFileType fileType = GalralinBatchingFileType.Excel);

    Task<IRemoteStreamContent> ExportAsync<T>(ICollection<T> items, string fileName, GalralinBatchingFileType fileType) where T : class, new();
}

public class GalralinBatchingExcelModule : GalralinModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        context.Services.AddSingleton<IImporterProvider, MiniExcelImporterProvider>();
        context.Services.AddSingleton<IExporterProvider, MiniExcelExporterProvider>();
    }
}

public class MiniExcelImporterProvider : IImporterProvider
{
    public async Task<byte[]> GenerateTemplateBytes<T>() where T : class, IEntityBatchRowDto, new()
    {
        using var stream = new MemoryStream();
        // An empty list gives no data rows, so MiniExcel takes only the columns from T's type.
        await stream.SaveAsAsync(new List<T>()).ConfigureAwait(false);
        return stream.ToArray();
    }

    public async Task<ImportEntityBatchRowResult<T>> ImportAsync<T>(Stream stream, MemoryStream labelingStream)
        where T : class, IEntityBatchRowDto, new()
    {
        var result = new ImportEntityBatchRowResult<T>();
        List<IDictionary<string, object?>> cells;
        try
        {
            using var file = new MemoryStream();
            // The copy in memory allows peeking at the first bytes and then rewinding, which an
            // upload stream may not support.
            await stream.CopyToAsync(file).ConfigureAwait(false);
            // XLSX files are zip archives, which begin with 'P' 'K'. Anything else, including an
            // empty or one-byte file, is read as CSV.
            var isXlsx = file.Length > 1 && file.GetBuffer()[0] == 'P' && file.GetBuffer()[1] == 'K';
            file.Position = 0;
            // With useHeaderRow false, MiniExcel keys each row by column letter (A, B, ...), so
            // the header text sits in the values of the first row.
            cells = file.Query(useHeaderRow: false, excelType: isXlsx ? ExcelType.XLSX : ExcelType.CSV)
                .Cast<IDictionary<string, object?>>().ToList();
        }
        catch (Exception ex)
        {
            // A file that cannot be read ends the import with only Exception set, and nothing is
            // written to the labeling stream.
            result.Exception = ex;
            return result;
        }

        // The first row is the header: each column names a property of T.
        var header = cells.FirstOrDefault() ?? new Dictionary<string, object?>();
        // Only properties with a public setter need a column.
        var properties = typeof(T).GetProperties().Where(x => x.SetMethod?.IsPublic == true).ToList();
        var columns = new Dictionary<PropertyInfo, string>();
        foreach (var property in properties)
        {
            // Header cells are trimmed and compared ignoring case, so " name " matches Name. If
            // several cells match, the first one found is used.
            var column = header.FirstOrDefault(x => string.Equals(x.Value?.ToString()?.Trim(), property.Name, StringComparison.OrdinalIgnoreCase));
            // A default KeyValuePair has a null Key, which here means that no header cell matched.
            if (column.Key == null)
            {
                (result.TemplateErrors ??= []).Add(new ValidationResult($"The column {property.Name} is missing.", [property.Name]));
            }
            else
            {
                columns[property] = column.Key;
            }
        }

        // Every missing column is reported, but no rows are read and the labeling stream stays
        // empty.
        if (result.TemplateErrors != null)
        {
            return result;
        }

        // Skips the header row and any row whose cells are all blank, so empty trailing lines add
        // no rows.
        var dataRows = cells.Skip(1).Where(x => x.Values.Any(v => !string.IsNullOrWhiteSpace(v?.ToString()))).ToList();
        foreach (var cellRow in dataRows)
        {
            var row = new ImportEntityBatchRow<T> { Row = new T() };
            foreach (var (property, column) in columns)
            {
                // A column key absent from this row is treated as an empty cell.
                var value = cellRow.TryGetValue(column, out var cell) ? cell : null;
                try
                {
                    // When conversion fails, the property keeps what new T() gave it and one error
                    // is added for this cell. The remaining cells of the row are still read.
                    property.SetValue(row.Row, ConvertValue(value, property.PropertyType));
                }
                catch (Exception)
                {
                    row.Errors.Add(new ValidationResult($"The value '{value}' is not valid for {property.Name}.", [property.Name]));
                }
            }

            // Rows with errors are kept too, so Rows[i] lines up with dataRows[i] for the labeling
            // below.
            result.Rows.Add(row);
        }

        // Only cell errors can make this true here, because a failed read and missing columns both
        // returned earlier.
        if (result.HasError)
        {
            // Each labelled row is keyed by header text, or by column letter where the header cell
            // is empty, and ends with an Errors cell.
            var labeled = dataRows.Select((cellRow, i) => header.ToDictionary(x => x.Value?.ToString() ?? x.Key, x => cellRow.TryGetValue(x.Key, out var v) ? v : null)
                    .Append(new KeyValuePair<string, object?>("Errors", result.Rows[i].GetErrorString())).ToDictionary());
            // All data rows are written, and valid rows get an empty Errors cell.
            await labelingStream.SaveAsAsync(labeled.ToList()).ConfigureAwait(false);
        }

        return result;
    }

    private static object? ConvertValue(object? value, Type type)
    {
        var targetType = Nullable.GetUnderlyingType(type) ?? type;
        if (value == null || value is string text && string.IsNullOrWhiteSpace(text))
        {
            // A blank cell gives the default of a non-nullable value type (0 for int) and null for
            // Nullable<T> or reference types. So an empty cell gives null for int? and 0 for int.
            return targetType == type && type.IsValueType ? Activator.CreateInstance(type) : null;
        }

        // Cases are tried in order, and any exception becomes a cell error in ImportAsync. A value
        // already of the target type passes through unchanged. Enum names match ignoring case. A
        // double is read as a DateTime through FromOADate. Any other value goes through
        // Convert.ChangeType with the invariant culture after trimming text, so "1.5" gives 1.5
        // whatever the machine's culture.
        return targetType switch
        {
            _ when targetType.IsInstanceOfType(value) => value,
            _ when targetType.IsEnum => Enum.Parse(targetType, value.ToString()!.Trim(), ignoreCase: true),
            _ when targetType == typeof(Guid) => Guid.Parse(value.ToString()!),
            _ when targetType == typeof(DateTime) && value is double date => DateTime.FromOADate(date),
            _ when targetType == typeof(DateTime) => DateTime.Parse(value.ToString()!, CultureInfo.InvariantCulture),
            _ => Convert.ChangeType(value is string s ? s.Trim() : value, targetType, CultureInfo.InvariantCulture)
        };
    }
}

public class MiniExcelExporterProvider : IExporterProvider
{
    public Task<IRemoteStreamContent> ExportAsync(DataTable dataTable, string fileName, GalralinBatchingFileType fileType = GalralinBatchingFileType.Excel)
        => SaveAsync(dataTable, fileName, fileType);

    public Task<IRemoteStreamContent> ExportAsync<T>(ICollection<T> items, string fileName, GalralinBatchingFileType fileType) where T : class, new()
        => SaveAsync(items, fileName, fileType);

    private static async Task<IRemoteStreamContent> SaveAsync(object value, string fileName, GalralinBatchingFileType fileType)
    {
        var stream = new MemoryStream();
        var isCsv = fileType == GalralinBatchingFileType.Csv;
        await stream.SaveAsAsync(value, excelType: isCsv ? ExcelType.CSV : ExcelType.XLSX).ConfigureAwait(false);
        // Rewinds after writing. Otherwise a reader would start at the end and get no bytes.
        stream.Position = 0;
        // Only Csv selects CSV, and every other file type is written as XLSX with the .xlsx
        // extension.
        return isCsv
            ? new RemoteStreamContent(stream, fileName + ".csv", "text/csv")
            : new RemoteStreamContent(stream, fileName + ".xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
    }
}
