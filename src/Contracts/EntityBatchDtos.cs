/*
 * Data transfer types of the batch API. They cover read models of a batch, its state, row counts
 * and change records; inputs for creating, updating, acting on, listing and downloading; and the
 * outputs of creation, import and parse. The action inputs carry an optional ConcurrencyStamp,
 * which EntityBatchManager compares with the batch's own stamp and skips checking when it is null.
 */
using Ixtetor.Galralin.Content;
using Ixtetor.Galralin.Data;

namespace Ixtetor.Galralin.Batching.EntityBatches;

public class EntityBatchDto
{
    public Guid Id { get; set; }
    /// <summary>
    /// Send this value back in the next update or action input. A different value makes the action
    /// fail with a concurrency exception, which the host answers with 409.
    /// </summary>
    public string ConcurrencyStamp { get; set; } = null!;
    public string EntityName { get; set; } = null!;
    public string RowTypeName { get; set; } = null!;
    public string Name { get; set; } = null!;
    public string? Description { get; set; }
    public EntityBatchStatus Status { get; set; }
    public string? FileName { get; set; }
    public DateTime? ScheduleTime { get; set; }
    public int RowCount { get; set; }
    /// <summary>
    /// On EntityBatch, the property of this name is true only for Cancelled and Rejected.
    /// </summary>
    public bool IsCompleted { get; set; }
    public DateTime CreationTime { get; set; }
    public Guid? CreatorId { get; set; }
    /// <summary>
    /// In EntityBatchManager, an Accept action sets ReviewerId and an Approve action sets
    /// ApproverId.
    /// </summary>
    public Guid? ReviewerId { get; set; }
    public Guid? ApproverId { get; set; }
    public string? Creator { get; set; }
    public string? Reviewer { get; set; }
    public string? Approver { get; set; }
    public string? EntityDisplayName { get; set; }
    public List<string>? RowTypes { get; set; }
}

public class EntityBatchStateDto
{
    public Guid Id { get; set; }
    public string ConcurrencyStamp { get; set; } = null!;
    public EntityBatchStatus Status { get; set; }
    public bool IsCompleted { get; set; }
    public bool RefreshTimerEnabled { get; set; }
}

public class EntityBatchRowStatsDto
{
    public int TotalCount { get; set; }
    public int PendingCount { get; set; }
    public int InvalidCount { get; set; }
}

public class EntityBatchChangeRecordDto
{
    public Guid Id { get; set; }
    public Guid EntityBatchId { get; set; }
    public Guid? UserId { get; set; }
    public string? UserName { get; set; }
    /// <summary>
    /// Holds an EntityBatchAction name as EntityBatchChangeRecord stores it, for example "Submit".
    /// </summary>
    public string Action { get; set; } = null!;
    public EntityBatchStatus FromStatus { get; set; }
    public EntityBatchStatus ToStatus { get; set; }
    /// <summary>
    /// The manager records the comment of Accept and Approve, or the reason of Cancel and Reject,
    /// as the Reason; the other actions leave it null.
    /// </summary>
    public string? Reason { get; set; }
    public DateTime CreationTime { get; set; }
}

public class EntityBatchCreateInput : IHasExtraProperties
{
    public string Name { get; set; } = null!;
    public string? Description { get; set; }
    public ExtraPropertyDictionary ExtraProperties { get; set; } = [];
}

public class EntityBatchCreateInputWithStream
{
    /// <summary>
    /// IRemoteStreamContent carries the uploaded stream together with its file name and content
    /// type; the host builds it from the form file.
    /// </summary>
    public IRemoteStreamContent File { get; set; } = null!;
    public GalralinBatchingFileType FileType { get; set; }
}

public class EntityBatchUpdateDto
{
    public string Name { get; set; } = null!;
    public string? Description { get; set; }
    public DateTime? ScheduleTime { get; set; }
    /// <summary>
    /// A null stamp skips the concurrency check, so an update with no stamp writes its fields over
    /// any change saved in between.
    /// </summary>
    public string? ConcurrencyStamp { get; set; }
}

public class EntityBatchUpdateInput
{
    public string? ConcurrencyStamp { get; set; }
}

public class EntityBatchUpdateInputWithReason
{
    public string? Reason { get; set; }
    public string? ConcurrencyStamp { get; set; }
}

public class EntityBatchParseFileInput
{
    public GalralinBatchingFileType FileType { get; set; }
}

public class GenerateDownloadTokenInput : IHasExtraProperties
{
    public ExtraPropertyDictionary ExtraProperties { get; set; } = [];
}

public class GetEntityBatchRowsAsExcelInput
{
    /// <summary>
    /// Chooses which rows the download covers: all rows, failed rows or invalid rows.
    /// </summary>
    public EntityBatchRowsAsExcelType RowsType { get; set; }
}

public class GetEntityBatchRowsFileInput
{
    public string Token { get; set; } = null!;
}

public class GetImportEntityBatchRowsFileInput
{
    public string Token { get; set; } = null!;
}

public class GetUploadedExcelFileInput
{
    public string Token { get; set; } = null!;
}

public class GetImportEntityBatchRowsSampleFileInput
{
    public string Token { get; set; } = null!;
    public bool WithSample { get; set; }
    public GalralinBatchingFileType FileType { get; set; }
}

public class GetEntityBatchesInput
{
    public string? FilterText { get; set; }
    public string? EntityName { get; set; }
    public string? Name { get; set; }
    public EntityBatchStatus? Status { get; set; }
    public string? Sorting { get; set; }
    /// <summary>
    /// Defaults to 10, the same as the list route's maxResultCount default.
    /// </summary>
    public int MaxResultCount { get; set; } = 10;
    public int SkipCount { get; set; }
}

public class DownloadTokenResultDto
{
    public string Token { get; set; } = null!;
}

public class CreateEntityBatchOutput
{
    public Guid Id { get; set; }
    public string ConcurrencyStamp { get; set; } = null!;
}

public class ImportEntityBatchRowsFromFileOutput
{
    public Guid Id { get; set; }
    public string ConcurrencyStamp { get; set; } = null!;
    public string? InvalidRowsToken { get; set; }
    public int AllCount { get; set; }
    public int SucceededCount { get; set; }
    public int FailedCount { get; set; }
}

public class ParseEntityBatchRowsFromFileOutput
{
    public Guid Id { get; set; }
    public int AllCount { get; set; }
    public int SucceededCount { get; set; }
    public int FailedCount { get; set; }
    public string? DownloadToken { get; set; }
}
