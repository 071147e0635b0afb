/*
 * Declares the contracts module and the lookup DTOs used by the entity-lookup route: an Id with a
 * display name, requested with an optional Filter text. It also declares two classes with no
 * members that serve as type keys for the batch feature and the module's texts.
 */
using Ixtetor.Galralin.Modularity;

namespace Ixtetor.Galralin.Batching
{
    public class GalralinBatchingApplicationContractsModule : GalralinModule;
}

namespace Ixtetor.Galralin.Batching.Shared
{
    public class LookupDto<TKey>
    {
        public TKey Id { get; set; } = default!;
        public string DisplayName { get; set; } = null!;
    }

    public class LookupRequestDto
    {
        public string? Filter { get; set; }
    }
}

namespace Ixtetor.Galralin.Batching.GlobalFeatures
{
    /// <summary>The global feature of entity batches.</summary>
    public class EntityBatchFeature;
}

namespace Ixtetor.Galralin.Batching.Localization
{
    /// <summary>The module's texts: Localization/GalralinBatching/en.json.</summary>
    public class GalralinBatchingResource;
}
