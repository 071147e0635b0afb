/*
 * Names the four ways imported rows are scheduled: one by one, in parallel, by chunks in parallel,
 * or by chunks.
 */
namespace Ixtetor.Galralin.Batching.EntityBatches;

public enum EntityBatchImportExecutionMode
{
    Sequential = 0,
    Parallel = 1,
    ChunkedParallel = 2,
    Chunked = 3
}
