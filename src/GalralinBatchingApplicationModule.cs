/*
 * Registers the batching application module and its dependencies. It also adds every registered
 * EntityBatchAppService<,,> implementation to EntityBatchAppOptions, and sets up the module's
 * Mapperly object mapper.
 */
using Microsoft.Extensions.DependencyInjection;
using Ixtetor.Galralin.Batching.EntityBatches;
using Ixtetor.Galralin.Modularity;
using Ixtetor.Galralin.Reflection;

namespace Ixtetor.Galralin.Batching;

[DependsOn(
    typeof(GalralinBatchingDomainModule),
    typeof(GalralinBatchingApplicationContractsModule),
    typeof(GalralinBatchingExcelModule),
    typeof(Ixtetor.Galralin.Application.GalralinDddApplicationModule),
    typeof(Mapperly.GalralinMapperlyModule)
)]
public class GalralinBatchingApplicationModule : GalralinModule
{
    public override void PreConfigureServices(ServiceConfigurationContext context)
    {
        // This runs before ConfigureServices so the registration hook is attached before the
        // services that the hook must see are registered.
        RegisterEntityBatchAppServices(context.Services);
    }

    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        context.Services.AddMapperlyObjectMapper<GalralinBatchingApplicationModule>();
    }

    private static void RegisterEntityBatchAppServices(IServiceCollection services)
    {
        var batchAppServiceTypes = new List<Type>();

        // Each service registration that happens after this point is checked. Matching
        // implementation types are gathered once each.
        services.OnRegistered(context =>
        {
            if (ReflectionHelper.IsAssignableToGenericType(context.ImplementationType, typeof(EntityBatchAppService<,,>)))
            {
                batchAppServiceTypes.AddIfNotContains(context.ImplementationType);
            }
        });

        // The configure delegate runs later, when the options are built. By then the registrations
        // are finished and the list is complete.
        services.Configure<EntityBatchAppOptions>(options =>
        {
            batchAppServiceTypes
                .ForEach(serviceType => options.AddService(serviceType));
        });
    }
}
