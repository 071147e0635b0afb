/*
 * Configures a host module on top of the batching application and in-memory database modules,
 * registers the product row type as a batch entity, and sets up object mapping.
 */
using Ixtetor.Galralin.Batching.EntityBatches;
using Ixtetor.Galralin.Batching.MemoryDb;
using Ixtetor.Galralin.Localization;
using Ixtetor.Galralin.Modularity;

namespace Ixtetor.Galralin.Batching.Host;

/// <summary>Boots the module with its memory repositories and the example batch entity type, Product.</summary>
[DependsOn(typeof(GalralinBatchingApplicationModule), typeof(GalralinBatchingMemoryDbModule))]
public class BatchingHostModule : GalralinModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        // The entity's display name is a fixed string, so it reads "Product" in every culture.
        context.Services.Configure<GalralinEntityBatchOptions>(options =>
            options.Entities.Add<ProductBatchRow>(new FixedLocalizableString("Product")));
        context.Services.AddMapperlyObjectMapper<BatchingHostModule>();
    }
}
