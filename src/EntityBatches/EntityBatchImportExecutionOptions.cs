/*
 * Settings for executing an entity batch import; chunk size defaults to 5000 and input order is
 * kept by default.
 */
namespace Ixtetor.Galralin.Batching.EntityBatches;

public class EntityBatchImportExecutionOptions
{
    public EntityBatchImportExecutionMode Mode { get; set; }
    
    public int MaxDegreeOfParallelism { get; set; } = 0;
    
    public int ChunkSize { get; set; } = 5000;
    
    public bool PreserveInputOrder { get; set; } = true;
}
