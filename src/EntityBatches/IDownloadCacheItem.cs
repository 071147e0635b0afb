/*
 * The shared shape of download cache entries: a token plus optional tenant and batch IDs.
 */
using System;

namespace Ixtetor.Galralin.Batching.EntityBatches;

public interface IDownloadCacheItem
{
    string Token { get; set; }
    Guid? TenantId { get; set; }
    Guid? EntityBatchId { get; set; }
}
