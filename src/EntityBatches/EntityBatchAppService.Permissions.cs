/*
 * Holds policy names for batch actions, all built from one prefix. The constructor passes the row
 * type's name, so a row type "OrderRow" gets "OrderRow.Create", "OrderRow.Cancel" and so on. The
 * properties are settable and virtual, so subclasses can change them.
 */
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
    protected virtual string? CreatePolicyName { get; set; }
    protected virtual string? CancelPolicyName { get; set; }
    protected virtual string? AcceptPolicyName { get; set; }
    protected virtual string? ApprovePolicyName { get; set; }
    protected virtual string? StartPolicyName { get; set; }
    protected virtual string? RejectPolicyName { get; set; }

    protected virtual void SetPermissions(string prefix)
    {
        CreatePolicyName = prefix + ".Create";
        CancelPolicyName = prefix + ".Cancel";
        AcceptPolicyName = prefix + ".Accept";
        ApprovePolicyName = prefix + ".Approve";
        StartPolicyName = prefix + ".Start";
        RejectPolicyName = prefix + ".Reject";
    }
}
