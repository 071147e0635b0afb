/*
 * Finds the row and row DTO types of a batch app service. It walks the service's base classes
 * until it reaches the closed EntityBatchAppService<,,> type and reads its generic arguments.
 */
namespace Ixtetor.Galralin.Batching.EntityBatches;

public static class EntityBatchAppHelper
{
    public static Type GetServiceRowType(Type serviceType)
    {
        return GetServiceRowAndRowDtoTypes(serviceType).rowType;
    }

    public static (Type rowType, Type rowDtoType) GetServiceRowAndRowDtoTypes(Type serviceType)
    {
        // The service type itself comes first in this walk, so a class that directly closes
        // EntityBatchAppService<,,> is matched as well.
        foreach (var baseType in serviceType.GetBaseClasses(includeObject: true))
        {
            if (!baseType.IsGenericType || baseType.GetGenericTypeDefinition() != typeof(EntityBatchAppService<,,>))
            {
                continue;
            }

            var genericArgs = baseType.GetGenericArguments();
            if (genericArgs.Length == 3)
            {
                // Only the first and third generic arguments are returned. The second one is not
                // used here.
                return (genericArgs[0], genericArgs[2]);
            }
        }

        // This is reached when no base class is a closed EntityBatchAppService<,,>, for example
        // with a plain class.
        throw new GalralinException($"Could not find type of the app service row. " +
                                      $"Ensure that given type inherits the {typeof(EntityBatchAppService<,,>).AssemblyQualifiedName} class. " +
                                      $"Given app service type: {serviceType.AssemblyQualifiedName}");
    }
}
