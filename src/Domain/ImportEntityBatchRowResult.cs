/*
 * Holds what one import produced: an entry per data row with its cell errors, plus header errors
 * or an exception that stopped the read, and the name and token of an invalid-rows file.
 */
using System.ComponentModel.DataAnnotations;

namespace Ixtetor.Galralin.Batching;

/// <summary>The rows read from a file, with their errors and those of the file.</summary>
public class ImportEntityBatchRowResult<T> where T : class, EntityBatches.IEntityBatchRowDto, new()
{
    public List<ImportEntityBatchRow<T>> Rows { get; } = [];
    public List<ValidationResult>? TemplateErrors { get; set; }
    public Exception? Exception { get; set; }
    public string? InvalidRowsFileName { get; set; }
    public string? InvalidRowsToken { get; set; }

    /// <summary>
    /// Any of the three kinds of error counts. A result with no rows and no errors has none.
    /// </summary>
    public bool HasError => Exception != null || TemplateErrors?.Count > 0 || Rows.Any(x => x.Errors.Count > 0);

    public IEnumerable<ImportEntityBatchRow<T>> GetInvalidRows() => Rows.Where(x => x.Errors.Count > 0);

    /// <summary>
    /// Yields the item of every row, including rows that have errors.
    /// </summary>
    public IEnumerable<T> GetRowItems() => Rows.Select(x => x.Row!);
}

public class ImportEntityBatchRow<T> where T : class, EntityBatches.IEntityBatchRowDto, new()
{
    public T? Row { get; set; }
    public List<ValidationResult> Errors { get; } = [];

    /// <summary>
    /// Joins the messages with "; ", so two errors A and B give "A; B" and a row without errors
    /// gives an empty string.
    /// </summary>
    public string GetErrorString() => string.Join("; ", Errors.Select(x => x.ErrorMessage));
}
