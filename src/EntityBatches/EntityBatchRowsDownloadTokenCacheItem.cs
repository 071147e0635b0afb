/*
 * A serializable cache entry that ignores multi-tenancy and describes a downloadable rows file:
 * its token, tenant, batch, file name, content type and optional rows type.
 */
using System;
using Ixtetor.Galralin.MultiTenancy;

namespace Ixtetor.Galralin.Batching.EntityBatches;
[IgnoreMultiTenancy]
[Serializable]
public class EntityBatchRowsDownloadTokenCacheItem : IDownloadCacheItem
{
    public string Token { get; set; }
    public Guid? TenantId { get; set; }
    public Guid? EntityBatchId { get; set; }
    public string FileName { get; set; }
    public string ContentType { get; set; }
    public EntityBatchRowsAsExcelType? RowsType { get; set; }
}
