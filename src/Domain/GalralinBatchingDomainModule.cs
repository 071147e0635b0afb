/*
 * Registers the open generic EntityBatchManager<> as transient, so each resolution gets a new
 * instance for its row type.
 */
using Ixtetor.Galralin.Batching.EntityBatches;
using Ixtetor.Galralin.Modularity;
using Microsoft.Extensions.DependencyInjection;

namespace Ixtetor.Galralin.Batching;

public class GalralinBatchingDomainModule : GalralinModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        context.Services.AddTransient(typeof(EntityBatchManager<>));
    }
}
