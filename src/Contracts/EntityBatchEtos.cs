/*
 * Event payloads that report the outcome of parsing a batch's file. A successful parse carries its
 * counts and download token; a failed one carries an error message and data. Both are tagged with
 * the batch, file, entity type, user and tenant.
 */
using System.Collections;

namespace Ixtetor.Galralin.Batching.EntityBatches;

public class EntityBatchParseResult
{
    public int AllCount { get; set; }
    public int SucceededCount { get; set; }
    public int FailedCount { get; set; }
    public string? DownloadToken { get; set; }
}

public class EntityBatchFileParsedEto
{
    public Guid Id { get; set; }
    public string FileName { get; set; } = null!;
    public string FileToken { get; set; } = null!;
    public string EntityName { get; set; } = null!;
    public Guid UserId { get; set; }
    public Guid? TenantId { get; set; }
    public EntityBatchParseResult Result { get; set; } = null!;
}

public class EntityBatchFileParseFailedEto
{
    public Guid Id { get; set; }
    public string FileName { get; set; } = null!;
    public string FileToken { get; set; } = null!;
    public string EntityName { get; set; } = null!;
    public Guid UserId { get; set; }
    public Guid? TenantId { get; set; }
    public string ErrorMessage { get; set; } = null!;
    /// <summary>
    /// A non-generic IDictionary, the same type as Exception.Data.
    /// </summary>
    public IDictionary? ErrorData { get; set; }
}
