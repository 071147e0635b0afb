/*
 * Carries what a parse-file job needs: the batch, tenant, entity, stored file token and name, the
 * requesting user and the file type. Strings marked null! must be set by the caller.
 */
using System;
using Ixtetor.Galralin.Batching.Shared;
using Ixtetor.Galralin.ObjectExtending;

namespace Ixtetor.Galralin.Batching.EntityBatches;

public class EntityBatchParseFileJobArgs
{
    public string? CorrelationId { get; set; }
    public Guid Id { get; set; }
    public Guid? TenantId { get; set; }
    public string EntityName { get; set; } = null!;
    public string FileToken { get; set; } = null!;
    public string FileName { get; set; } = null!;
    public Guid UserId { get; set; }
    public string UserName { get; set; } = null!;
    public GalralinBatchingFileType FileType { get; set; }
}
