// Stand-in for the Galralin framework: application services, DTOs and the framework's service registrations.
using Ixtetor.Galralin.Auditing;
using Ixtetor.Galralin.Authorization;
using Ixtetor.Galralin.BackgroundJobs;
using Ixtetor.Galralin.BlobStoring;
using Ixtetor.Galralin.Caching;
using Ixtetor.Galralin.DependencyInjection;
using Ixtetor.Galralin.EventBus.Distributed;
using Ixtetor.Galralin.Guids;
using Ixtetor.Galralin.Identity;
using Ixtetor.Galralin.Json;
using Ixtetor.Galralin.Localization;
using Ixtetor.Galralin.Modularity;
using Ixtetor.Galralin.MultiTenancy;
using Ixtetor.Galralin.ObjectMapping;
using Ixtetor.Galralin.Security.Claims;
using Ixtetor.Galralin.Threading;
using Ixtetor.Galralin.Tracing;
using Ixtetor.Galralin.Uow;
using Ixtetor.Galralin.Users;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;

namespace Ixtetor.Galralin.Application
{
    /// <summary>Registers the framework's services, in memory and for one process.</summary>
    public class GalralinDddApplicationModule : GalralinModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            var services = context.Services;
            services.AddLogging();
            services.AddOptions();
            services.AddDistributedMemoryCache();
            services.AddSingleton<ICurrentPrincipalAccessor, CurrentPrincipalAccessor>();
            services.AddSingleton<ICurrentUser, CurrentUser>();
            services.AddSingleton<ICurrentTenant, CurrentTenant>();
            services.AddSingleton<ICorrelationIdProvider, CorrelationIdProvider>();
            services.AddSingleton<IGalralinClaimsPrincipalFactory, GalralinClaimsPrincipalFactory>();
            services.AddSingleton<IGuidGenerator, GuidGenerator>();
            services.AddSingleton<ICancellationTokenProvider, CancellationTokenProvider>();
            services.AddSingleton<IUnitOfWorkManager, UnitOfWorkManager>();
            services.AddSingleton<IJsonSerializer, JsonSerializer>();
            services.AddSingleton(typeof(IDistributedCache<,>), typeof(DistributedCache<,>));
            services.AddSingleton(typeof(IBlobContainer<>), typeof(MemoryBlobContainer<>));
            services.AddSingleton<IAuditingManager, AuditingManager>();
            services.AddSingleton<IAuditPropertySetter, AuditPropertySetter>();
            services.AddSingleton<IStringLocalizerFactory, JsonStringLocalizerFactory>();
            services.AddSingleton<IIdentityUserRepository, MemoryIdentityUserRepository>();
            services.AddTransient<IBackgroundJobManager, BackgroundJobManager>();
            services.AddTransient<IDistributedEventBus, DistributedEventBus>();
        }
    }
}

namespace Ixtetor.Galralin.Application.Services
{
    public abstract class ApplicationService : ITransientDependency
    {
        /// <summary>Set by the service's factory from the scope that creates it.</summary>
        public IGalralinLazyServiceProvider LazyServiceProvider { get; set; } = null!;

        protected Type? LocalizationResource { get; set; }
        protected Type? ObjectMapperContext { get; set; }

        protected IStringLocalizerFactory StringLocalizerFactory => LazyServiceProvider.LazyGetRequiredService<IStringLocalizerFactory>();
        protected IStringLocalizer L => StringLocalizerFactory.Create(LocalizationResource ?? GetType());
        protected IObjectMapper ObjectMapper => LazyServiceProvider.LazyGetRequiredService<IObjectMapper>();
        protected ILogger Logger => LazyServiceProvider.LazyGetRequiredService<ILoggerFactory>().CreateLogger(GetType().FullName!);
        protected ICurrentUser CurrentUser => LazyServiceProvider.LazyGetRequiredService<ICurrentUser>();
        protected ICurrentTenant CurrentTenant => LazyServiceProvider.LazyGetRequiredService<ICurrentTenant>();
        protected IGuidGenerator GuidGenerator => LazyServiceProvider.LazyGetRequiredService<IGuidGenerator>();
        protected IUnitOfWorkManager UnitOfWorkManager => LazyServiceProvider.LazyGetRequiredService<IUnitOfWorkManager>();

        /// <summary>A null name passes; otherwise the signed-in principal must hold the permission.</summary>
        protected Task CheckPolicyAsync(string? policyName)
        {
            var principal = LazyServiceProvider.LazyGetRequiredService<ICurrentPrincipalAccessor>().Principal;
            if (policyName != null && principal?.HasClaim(GalralinClaimTypes.Permission, policyName) != true)
            {
                throw new GalralinAuthorizationException("Authorization failed! Given policy has not granted: " + policyName);
            }

            return Task.CompletedTask;
        }
    }
}

namespace Ixtetor.Galralin.Application.Dtos
{
    public class ListResultDto<T>
    {
        public IReadOnlyList<T> Items { get; set; } = [];

        public ListResultDto()
        {
        }

        public ListResultDto(IReadOnlyList<T> items)
        {
            Items = items;
        }
    }

    public class PagedResultDto<T> : ListResultDto<T>
    {
        public long TotalCount { get; set; }
    }
}
