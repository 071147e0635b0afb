/*
 * A serializable cache entry that ignores multi-tenancy and holds parsed rows of type TRow,
 * together with their file type, token, tenant and batch ID.
 */
using System;
using System.Collections.Generic;
using Ixtetor.Galralin.Batching;
using Ixtetor.Galralin.MultiTenancy;

namespace Ixtetor.Galralin.Batching.EntityBatches;
[IgnoreMultiTenancy]
[Serializable]
public class ImportEntityBatchRowsCacheItem<TRow> : IDownloadCacheItem
    where TRow : IEntityBatchRowDto
{
    public GalralinBatchingFileType FileType { get; set; }
    public string Token { get; set; }
    public Guid? TenantId { get; set; }
    public Guid? EntityBatchId { get; set; }
    /// <summary>
    /// Starts as an empty list, so readers of a fresh item get no null.
    /// </summary>
    public List<TRow> Rows { get; set; } = [];
}
