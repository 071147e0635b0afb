/*
 * Runs the batch workflow with a Stateless state machine that is rebuilt on each call from the
 * batch's stored status. Each public action goes through FireAsync in a fixed order: load the
 * batch, check the optional stamp, test the trigger, apply the action's field changes, fire, save
 * and record. The parseFailed flag chooses which guarded CompleteParse transition applies, so a
 * parse ends in Parsed or Invalid.
 */
using Ixtetor.Galralin.Guids;
using Stateless;
using Stateless.Graph;
using S = Ixtetor.Galralin.Batching.EntityBatches.EntityBatchStatus;
using A = Ixtetor.Galralin.Batching.EntityBatches.EntityBatchAction;

namespace Ixtetor.Galralin.Batching.EntityBatches;

/// <summary>The actions of the batch workflow, the triggers of its state machine.</summary>
public enum EntityBatchAction
{
    Import,
    Parse,
    CompleteParse,
    Update,
    ClearData,
    Submit,
    Accept,
    Reject,
    Approve,
    Start,
    Cancel
}

/// <summary>
/// Moves a batch through its workflow. Every action saves the batch and one change record; an action
/// that the batch's status does not permit is refused, and so is a concurrency stamp other than the batch's.
/// </summary>
public class EntityBatchManager<TEntityRow>(
    IEntityBatchRepository repository,
    IEntityBatchRowRepository<TEntityRow> rowRepository,
    IEntityBatchChangeRecordRepository changeRecordRepository,
    IGuidGenerator guidGenerator)
    where TEntityRow : EntityBatchRow
{
    /// <summary>
    /// Builds the machine with parseFailed false, so a listed CompleteParse refers to the
    /// successful path. For example, a Draft batch yields Import, Update and Cancel.
    /// </summary>
    public virtual async Task<IEnumerable<string>> GetPermittedActionsAsync(Guid id)
    {
        var machine = CreateStateMachine(await repository.GetAsync(id).ConfigureAwait(false));
        return (await machine.GetPermittedTriggersAsync().ConfigureAwait(false)).Select(x => x.ToString());
    }

    /// <summary>
    /// Returns Graphviz DOT text of the whole configured machine. Guard descriptions such as "a
    /// failed parse" label the guarded edges.
    /// </summary>
    public virtual async Task<string> GetDotGraphAsync(Guid id)
    {
        var machine = CreateStateMachine(await repository.GetAsync(id).ConfigureAwait(false));
        return UmlDotGraph.Format(machine.GetInfo());
    }

    /// <summary>
    /// Allowed from Draft, Parsing and Invalid. An Imported or Parsed batch must go back to Draft
    /// through ClearData before a new import. No stamp is passed, so no concurrency check is made.
    /// </summary>
    public virtual Task ImportAsync(Guid id, Guid userId, string fileName, string fileToken)
        => FireAsync(id, userId, A.Import, null, change: batch =>
        {
            batch.FileName = fileName;
            batch.FileToken = fileToken;
        });

    public virtual Task<EntityBatch> ParseAsync(Guid id, Guid userId) => FireAsync(id, userId, A.Parse, null);

    /// <summary>Ends a failed parse in Invalid, with or without an invalid rows file.</summary>
    public virtual Task CompleteParseAsync(Guid id, Guid userId, string? invalidRowsFileName)
        => FireAsync(id, userId, A.CompleteParse, null, change: batch => batch.InvalidRowsFileName = invalidRowsFileName, parseFailed: true);

    /// <summary>
    /// A successful parse moves Parsing or Invalid to Parsed and sets RowCount to the sum of all
    /// counts. For example, {Pending: 8, Invalid: 2} gives 10, and the batch still reaches Parsed
    /// although two rows are Invalid.
    /// </summary>
    public virtual Task CompleteParseAsync(Guid id, Guid userId, Dictionary<EntityBatchRowStatus, int> statusCounter)
        => FireAsync(id, userId, A.CompleteParse, null, change: batch =>
        {
            batch.InvalidRowsFileName = null;
            batch.RowCount = statusCounter.Values.Sum();
        });

    /// <summary>
    /// Update re-enters the same status in Draft, Imported, Parsed and Invalid, so only the fields
    /// change. In Parsing and every later status it is refused.
    /// </summary>
    public virtual async Task<EntityBatch?> UpdateAsync(Guid id, Guid userId, string name, string? description, DateTime? scheduleTime,
        string? concurrencyStamp)
        => await FireAsync(id, userId, A.Update, concurrencyStamp, change: batch =>
        {
            batch.Name = name;
            batch.Description = description;
            batch.ScheduleTime = scheduleTime;
        }).ConfigureAwait(false);

    public virtual Task SubmitAsync(Guid id, Guid userId, string? concurrencyStamp) => FireAsync(id, userId, A.Submit, concurrencyStamp);

    public virtual async Task ClearDataAsync(Guid id, Guid userId, string? concurrencyStamp)
    {
        await FireAsync(id, userId, A.ClearData, concurrencyStamp, change: batch =>
        {
            batch.FileName = null;
            batch.FileToken = null;
            batch.InvalidRowsFileName = null;
            batch.RowCount = 0;
        }).ConfigureAwait(false);
        // Rows are deleted only after the batch and its change record are saved. A refused or
        // stale ClearData throws first and deletes nothing.
        await rowRepository.DeleteAsync(x => x.EntityBatchId == id).ConfigureAwait(false);
    }

    /// <summary>
    /// Moves Submitted to Accepted; the comment becomes the change record's reason and the acting
    /// user becomes the reviewer.
    /// </summary>
    public virtual Task AcceptAsync(Guid id, Guid userId, string? comment, string? concurrencyStamp)
        => FireAsync(id, userId, A.Accept, concurrencyStamp, comment, batch => batch.ReviewerId = userId);

    public virtual Task ApproveAsync(Guid id, Guid userId, string? comment, string? concurrencyStamp)
        => FireAsync(id, userId, A.Approve, concurrencyStamp, comment, batch => batch.ApproverId = userId);

    public virtual Task StartAsync(Guid id, Guid userId, string? concurrencyStamp) => FireAsync(id, userId, A.Start, concurrencyStamp);

    public virtual Task CancelAsync(Guid id, Guid userId, string? reason, string? concurrencyStamp)
        => FireAsync(id, userId, A.Cancel, concurrencyStamp, reason);

    public virtual Task RejectAsync(Guid id, Guid userId, string? reason, string? concurrencyStamp)
        => FireAsync(id, userId, A.Reject, concurrencyStamp, reason);

    protected virtual async Task<EntityBatch> FireAsync(Guid id, Guid userId, EntityBatchAction action, string? concurrencyStamp,
        string? reason = null, Action<EntityBatch>? change = null, bool parseFailed = false)
    {
        var batch = await repository.GetAsync(id).ConfigureAwait(false);
        // A null stamp skips the check; any other value must equal the stored stamp. For example,
        // "abc" against a stored "xyz" throws, and the host answers 409.
        if (concurrencyStamp != null && concurrencyStamp != batch.ConcurrencyStamp)
        {
            throw new GalralinDbConcurrencyException($"The entity batch {id} has been changed since it was read.");
        }

        var machine = CreateStateMachine(batch, parseFailed);
        // CanFire also evaluates guards, so a CompleteParse whose guard is false is refused here
        // with a BusinessException.
        if (!machine.CanFire(action))
        {
            throw new BusinessException("Batching:ActionNotPermitted", $"The action {action} is not permitted in the status {batch.Status}.");
        }

        // fromStatus is read before firing because the machine's mutator overwrites batch.Status.
        // The change runs after the CanFire check, so a refused action leaves the batch untouched.
        var fromStatus = batch.Status;
        change?.Invoke(batch);
        await machine.FireAsync(action).ConfigureAwait(false);

        batch = await repository.UpdateAsync(batch).ConfigureAwait(false);
        await changeRecordRepository.InsertAsync(
            new EntityBatchChangeRecord(guidGenerator.Create(), id, userId, action.ToString(), fromStatus, batch.Status, reason)
        ).ConfigureAwait(false);
        return batch;
    }

    protected virtual StateMachine<S, A> CreateStateMachine(EntityBatch batch, bool parseFailed = false)
    {
        // The status lives on the batch itself: the accessor reads batch.Status and the mutator
        // writes it, so firing a trigger changes the entity directly.
        var machine = new StateMachine<S, A>(() => batch.Status, status => batch.Status = status);
        var parsed = () => !parseFailed;

        machine.Configure(S.Draft).Permit(A.Import, S.Imported).PermitReentry(A.Update).Permit(A.Cancel, S.Cancelled);
        machine.Configure(S.Imported).Permit(A.Parse, S.Parsing).PermitReentry(A.Update).Permit(A.ClearData, S.Draft)
            .Permit(A.Cancel, S.Cancelled);
        // The two CompleteParse guards are complements, so exactly one of the transitions is
        // enabled. Stateless throws when more than one guarded transition for a trigger is
        // enabled.
        machine.Configure(S.Parsing).PermitIf(A.CompleteParse, S.Parsed, parsed, "the status counter")
            .PermitIf(A.CompleteParse, S.Invalid, () => !parsed(), "a failed parse")
            .Permit(A.Import, S.Imported).Permit(A.Cancel, S.Cancelled);
        machine.Configure(S.Parsed).Permit(A.Submit, S.Submitted).PermitReentry(A.Update).Permit(A.ClearData, S.Draft)
            .Permit(A.Cancel, S.Cancelled);
        // From Invalid, a successful CompleteParse goes to Parsed without a new Parse. A failed
        // one re-enters Invalid.
        machine.Configure(S.Invalid).Permit(A.Import, S.Imported).PermitIf(A.CompleteParse, S.Parsed, parsed, "the status counter")
            .PermitReentryIf(A.CompleteParse, () => !parsed(), "a failed parse")
            .PermitReentry(A.Update).Permit(A.ClearData, S.Draft).Permit(A.Cancel, S.Cancelled);
        // A batch can be rejected while Submitted or Accepted; only an Approved batch can start,
        // which moves it to Pending.
        machine.Configure(S.Submitted).Permit(A.Accept, S.Accepted).Permit(A.Reject, S.Rejected).Permit(A.Cancel, S.Cancelled);
        machine.Configure(S.Accepted).Permit(A.Approve, S.Approved).Permit(A.Reject, S.Rejected).Permit(A.Cancel, S.Cancelled);
        machine.Configure(S.Approved).Permit(A.Start, S.Pending).Permit(A.Cancel, S.Cancelled);
        // Cancelled and Rejected are not configured, so no trigger is permitted once a batch
        // reaches either of them.
        machine.Configure(S.Pending).Permit(A.Cancel, S.Cancelled);
        return machine;
    }
}
