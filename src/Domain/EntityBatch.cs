/*
 * Defines the persisted batch aggregate, the abstract base of row entities with their Pending or
 * Invalid status, and the record stored for each workflow action. EntityBatch's workflow
 * properties have internal setters, which EntityBatchManager writes through its change callbacks
 * and state machine. Its entity and row type names are fixed at construction.
 */
using Ixtetor.Galralin.Domain.Entities;

namespace Ixtetor.Galralin.Batching.EntityBatches;

/// <summary>A batch of rows of one entity type, moved through its workflow by EntityBatchManager.</summary>
public class EntityBatch : AuditedAggregateRoot<Guid>
{
    /// <summary>
    /// Private setters: the constructor sets the entity and row type names once.
    /// </summary>
    public string EntityName { get; private set; } = null!;
    public string RowTypeName { get; private set; } = null!;
    public string Name { get; internal set; } = null!;
    public string? Description { get; internal set; }
    public EntityBatchStatus Status { get; internal set; }
    public string? FileName { get; internal set; }
    public string? FileToken { get; internal set; }
    public string? InvalidRowsFileName { get; internal set; }
    public DateTime? ScheduleTime { get; internal set; }
    public int RowCount { get; internal set; }
    public Guid? ReviewerId { get; internal set; }
    public Guid? ApproverId { get; internal set; }
    /// <summary>
    /// Computed, not stored: true for Cancelled and Rejected, the two statuses in which the state
    /// machine permits no action.
    /// </summary>
    public bool IsCompleted => Status is EntityBatchStatus.Cancelled or EntityBatchStatus.Rejected;

    /// <summary>
    /// Protected and parameterless, so code outside the type hierarchy must use the public
    /// constructor, which starts the batch in Draft.
    /// </summary>
    protected EntityBatch()
    {
    }

    public EntityBatch(Guid id, string entityName, string rowTypeName, string name, string? description) : base(id)
    {
        EntityName = entityName;
        RowTypeName = rowTypeName;
        Name = name;
        Description = description;
        Status = EntityBatchStatus.Draft;
    }

    /// <summary>The blob name of the invalid rows file of the last parse.</summary>
    public string? GetInvalidRowsToken() => InvalidRowsFileName;
}

/// <summary>The base of every row type.</summary>
public abstract class EntityBatchRow : CreationAuditedEntity<Guid>
{
    public Guid EntityBatchId { get; set; }
    public Guid? TenantId { get; set; }
    /// <summary>
    /// New rows start Pending. Because the setter is protected, only SetInvalid or a derived type
    /// can change the status.
    /// </summary>
    public EntityBatchRowStatus Status { get; protected set; } = EntityBatchRowStatus.Pending;
    public string? StatusReason { get; protected set; }

    /// <summary>
    /// Virtual, so row types may override it. A null statusReason is stored as null.
    /// </summary>
    public virtual void SetInvalid(string? statusReason)
    {
        Status = EntityBatchRowStatus.Invalid;
        StatusReason = statusReason;
    }
}

/// <summary>One action on a batch: who did it, and the status before and after.</summary>
public class EntityBatchChangeRecord : CreationAuditedEntity<Guid>
{
    public Guid EntityBatchId { get; private set; }
    /// <summary>
    /// Nullable, though EntityBatchManager always passes a user id.
    /// </summary>
    public Guid? UserId { get; private set; }
    public string Action { get; private set; } = null!;
    public EntityBatchStatus FromStatus { get; private set; }
    public EntityBatchStatus ToStatus { get; private set; }
    public string? Reason { get; private set; }

    protected EntityBatchChangeRecord()
    {
    }

    public EntityBatchChangeRecord(Guid id, Guid entityBatchId, Guid? userId, string action, EntityBatchStatus fromStatus,
        EntityBatchStatus toStatus, string? reason) : base(id)
    {
        EntityBatchId = entityBatchId;
        UserId = userId;
        Action = action;
        FromStatus = fromStatus;
        ToStatus = toStatus;
        Reason = reason;
    }
}

/// <summary>
/// Domain counterpart of EntityBatchRowStatsDto, with the same three counts.
/// </summary>
public class EntityBatchRowStats
{
    public int TotalCount { get; set; }
    public int PendingCount { get; set; }
    public int InvalidCount { get; set; }
}
