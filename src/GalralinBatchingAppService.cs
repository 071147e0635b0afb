/*
 * Serves as the base for batching application services: sets the localization resource and object
 * mapper context, and exposes a lazily resolved correlation id provider.
 */
using Ixtetor.Galralin.Application.Services;
using Ixtetor.Galralin.Batching.Localization;
using Ixtetor.Galralin.Tracing;

namespace Ixtetor.Galralin.Batching;

public abstract class GalralinBatchingAppService : ApplicationService
{
    protected ICorrelationIdProvider CorrelationIdProvider => LazyServiceProvider.LazyGetRequiredService<ICorrelationIdProvider>();

    protected GalralinBatchingAppService()
    {
        LocalizationResource = typeof(GalralinBatchingResource);
        ObjectMapperContext = typeof(GalralinBatchingApplicationModule);
    }
}
