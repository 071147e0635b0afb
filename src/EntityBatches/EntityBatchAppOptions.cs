/*
 * Holds registered batch app service configurations, keyed by their row type. Registering a
 * service builds its configuration from the row type found in its base class. Lookups by row type
 * throw when nothing is registered for it.
 */
using System.Collections.Immutable;
using Ixtetor.Galralin.Collections;

namespace Ixtetor.Galralin.Batching.EntityBatches;

public class EntityBatchAppOptions
{
    private readonly Dictionary<Type, EntityBatchAppConfiguration> _entityConfigurationsByRowType;

    /// <summary>
    /// The default options to use when executing a batch.
    /// </summary>
    public EntityBatchImportExecutionOptions DefaultImportExecution { get; set; } = new();

    public EntityBatchAppOptions()
    {
        _entityConfigurationsByRowType = [];
    }

    public EntityBatchAppConfiguration GetConfig<TRow>()
    {
        return GetConfig(typeof(TRow));
    }

    public EntityBatchAppConfiguration GetConfig(Type rowType)
    {
        // A row type with no registration yields null, which is turned into an exception. Callers
        // therefore never receive null.
        var config = _entityConfigurationsByRowType.GetOrDefault(rowType);
        if (config == null)
        {
            throw new GalralinException("Undefined entity batch for the app service row type: " + rowType.AssemblyQualifiedName);
        }

        return config;
    }

    public IReadOnlyList<EntityBatchAppConfiguration> GetConfigs()
    {
        // Returns a copy of the values taken at this moment, so later registrations do not show up
        // in a list that was already returned.
        return _entityConfigurationsByRowType.Values.ToImmutableList();
    }

    public void AddService<TService>()
    {
        AddService(typeof(TService));
    }

    public void AddService(Type serviceType)
    {
        AddConfig(new EntityBatchAppConfiguration(serviceType));
    }

    public void AddConfig(EntityBatchAppConfiguration serviceConfiguration)
    {
        // The indexer overwrites existing entries. When two services share a row type, the one
        // added last is kept.
        _entityConfigurationsByRowType[serviceConfiguration.RowType] = serviceConfiguration;
    }
}
