/*
 * Keeps the list of batch entity types and the cache setting for files of invalid rows. Each
 * registered row type becomes an EntityBatchConfiguration. Its names are taken once from the row
 * type. Lookups go by row type or by entity name and return the first match in registration order.
 * A second registration of the same type or name is therefore stored but never found.
 */
using Ixtetor.Galralin.Localization;

namespace Ixtetor.Galralin.Batching.EntityBatches;

/// <summary>The batch entity types that the program defines.</summary>
public class GalralinEntityBatchOptions
{
    public EntityBatchConfigurationList Entities { get; } = new();
}

public class EntityBatchConfigurationList
{
    private readonly List<EntityBatchConfiguration> _configurations = [];

    /// <summary>Adds the row type as an entity named after it without "BatchRow".</summary>
    public void Add<TEntityRow>(ILocalizableString displayName) where TEntityRow : EntityBatchRow
        => _configurations.Add(new EntityBatchConfiguration(typeof(TEntityRow), displayName));

    /// <summary>
    /// Compares types exactly, so a subclass of a registered row type is not found and this throws.
    /// </summary>
    public EntityBatchConfiguration Get<TEntityRow>() where TEntityRow : EntityBatchRow
        => _configurations.FirstOrDefault(x => x.RowType == typeof(TEntityRow))
           ?? throw new GalralinException("Undefined entity batch for the row type: " + typeof(TEntityRow).AssemblyQualifiedName);

    public EntityBatchConfiguration GetByEntity(string entityName)
        => FindByEntity(entityName) ?? throw new GalralinException("Undefined entity batch for the entity: " + entityName);

    /// <summary>
    /// Entity names are compared with case-sensitive equality. Where GetByEntity throws, this
    /// returns null instead.
    /// </summary>
    public EntityBatchConfiguration? FindByEntity(string entityName) => _configurations.FirstOrDefault(x => x.EntityName == entityName);

    /// <summary>
    /// Returns the list itself rather than a copy, so later Add calls also appear in a list already
    /// handed out.
    /// </summary>
    public IReadOnlyList<EntityBatchConfiguration> GetAll() => _configurations;
}

/// <summary>
/// Names and type are fixed at construction and never change afterwards.
/// </summary>
public class EntityBatchConfiguration(Type rowType, ILocalizableString displayName)
{
    public string EntityName { get; } = rowType.Name.RemovePostFix("BatchRow");
    public string RowTypeName { get; } = rowType.Name;
    public Type RowType { get; } = rowType;
    public ILocalizableString DisplayName { get; } = displayName;
}

public class EntityBatchOptions
{
    public EntityBatchCacheOptions Cache { get; } = new();
}

public class EntityBatchCacheOptions
{
    /// <summary>How long a generated rows file stays cached.</summary>
    public TimeSpan? InvalidRows { get; set; } = TimeSpan.FromMinutes(10);
}

/// <summary>The blob container of uploaded and generated files.</summary>
public class EntityBatchFileContainer;

/// <summary>
/// Always carries the code Batching:InvalidFile together with the caller's message.
/// </summary>
public class EntityBatchInvalidFileException(string message) : BusinessException("Batching:InvalidFile", message);
