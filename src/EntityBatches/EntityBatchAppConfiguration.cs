/*
 * Holds one app service's registration: the service type and the row and row DTO types taken from
 * its EntityBatchAppService<,,> base, plus optional per-service import execution options.
 */
namespace Ixtetor.Galralin.Batching.EntityBatches;

public class EntityBatchAppConfiguration
{
    public Type RowType { get; }
    public Type RowDtoType { get; }
    public Type ServiceType { get; }
    public EntityBatchImportExecutionOptions? ImportExecution { get; set; }

    public EntityBatchAppConfiguration(Type serviceType)
    {
        ServiceType = serviceType;
        (RowType, RowDtoType) = EntityBatchAppHelper.GetServiceRowAndRowDtoTypes(serviceType);
    }
}
