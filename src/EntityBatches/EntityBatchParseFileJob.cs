/*
 * Runs a background job that parses an uploaded entity-batch file as the user, tenant and
 * correlation ID recorded in the job args, then publishes an event with the outcome. ExecuteAsync
 * opens a DI scope and switches the ambient correlation ID, tenant and principal in nested using
 * blocks, so each is restored in reverse order on exit. Inside a unit of work it resolves the
 * entity's app service from the configured options and calls its non-public
 * InternalParseRowsFromFileAsync by reflection. A successful parse publishes counts and a download
 * token. An exception from the invocation or the success publish is logged and turned into a
 * failure event, and the unit of work is still completed.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Ixtetor.Galralin.Auditing;
using Ixtetor.Galralin.BackgroundJobs;
using Ixtetor.Galralin.DependencyInjection;
using Ixtetor.Galralin.EventBus.Distributed;
using Ixtetor.Galralin.MultiTenancy;
using Ixtetor.Galralin.Security.Claims;
using Ixtetor.Galralin.Tracing;
using Ixtetor.Galralin.Uow;

namespace Ixtetor.Galralin.Batching.EntityBatches;

public class EntityBatchParseFileJob(IServiceScopeFactory serviceScopeFactory) : AsyncBackgroundJob<EntityBatchParseFileJobArgs>, ITransientDependency
{
    protected IServiceScopeFactory ServiceScopeFactory { get; } = serviceScopeFactory;
    /// <summary>
    /// Shared across job runs and only used when no ambient activity exists.
    /// </summary>
    static ActivitySource source = new ActivitySource("Ixtetor.Entitys.Batches");

    [Audited]
    public override async Task ExecuteAsync(EntityBatchParseFileJobArgs args)
    {
        // Reuses the current activity's source when there is one, so the span joins that trace;
        // StartActivity returns null when nothing listens, which the using declaration tolerates.
        using var activity = (Activity.Current?.Source ?? source).StartActivity("EntityBatchParseFileJob", ActivityKind.Internal);
        // A fresh scope gives each run its own scoped services, such as the unit of work and
        // ambient tenant.
        using (var scope = ServiceScopeFactory.CreateScope())
        {
            using (scope.ServiceProvider.GetRequiredService<ICorrelationIdProvider>().Change(args.CorrelationId))
            using (scope.ServiceProvider.GetRequiredService<ICurrentTenant>().Change(args.TenantId))
            {
                var logger = scope.ServiceProvider.GetRequiredService<ILogger<EntityBatchParseFileJob>>();
                logger.LogInformation("ParsingEntityBatch: start {Id} {EntityName} file: {FileName}",
                args.Id,
                args.EntityName,
                args.FileName);

                var auditingManager = scope.ServiceProvider.GetRequiredService<IAuditingManager>();

                // Built after the tenant switch, so the principal factory runs in the job's
                // tenant.
                var claims = await GetClaimsAsync(args, scope.ServiceProvider)
                    .ConfigureAwait(false);

                logger.LogDebug("ParsingEntityBatch: with claims {Id} {EntityName} {@claims}", args.Id, args.EntityName, claims);

                // The principal change encloses the whole unit of work, so the app service sees
                // the job's user for the entire parse.
                using (scope.ServiceProvider.GetRequiredService<ICurrentPrincipalAccessor>().Change(claims))
                {
                    var appOptions = scope.ServiceProvider.GetRequiredService<IOptions<EntityBatchAppOptions>>().Value;
                    var options = scope.ServiceProvider.GetRequiredService<IOptions<GalralinEntityBatchOptions>>().Value;
                    var uowManager = scope.ServiceProvider.GetRequiredService<IUnitOfWorkManager>();
                    var eventBus = scope.ServiceProvider.GetRequiredService<IDistributedEventBus>();
                    using (var uow = uowManager.Begin())
                    {
                        // Resolved outside the try, so a missing configuration or service
                        // propagates instead of producing a failure event.
                        var appService = GetService(args.EntityName, scope.ServiceProvider, options, appOptions);
                        // Picks the first instance non-public method with this name; if none
                        // exists, First throws InvalidOperationException, which also escapes the
                        // try.
                        var method = appService.GetType().GetMethods(BindingFlags.Instance | BindingFlags.NonPublic).First(m => m.Name == "InternalParseRowsFromFileAsync");
                        try
                        {
                            // An exception thrown synchronously by the invoked method arrives
                            // wrapped in TargetInvocationException, so ErrorMessage then carries
                            // the wrapper's message; exceptions from the awaited task arrive
                            // unwrapped.
                            var result = await (method.Invoke(appService, [args.Id, new EntityBatchParseFileInput()
                            {
                                FileType = args.FileType
                            }]) as Task<ParseEntityBatchRowsFromFileOutput>).ConfigureAwait(false);

                            await eventBus.PublishAsync(new EntityBatchFileParsedEto
                            {
                                Id = args.Id,
                                FileName = args.FileName,
                                FileToken = args.FileToken,
                                EntityName = args.EntityName,
                                UserId = args.UserId,
                                TenantId = args.TenantId,
                                Result = new EntityBatchParseResult
                                {
                                    AllCount = result.AllCount,
                                    SucceededCount = result.SucceededCount,
                                    FailedCount = result.FailedCount,
                                    DownloadToken = result.DownloadToken
                                }
                            }).ConfigureAwait(false);
                        }
                        catch (Exception ex)
                        {
                            logger.LogError(ex, "ParsingEntityBatch: failed {Id} {EntityName} file: {FileName}",
                                args.Id,
                                args.EntityName,
                                args.FileName
                                );
                            logger.LogException(ex);

                            // Carries the exception message and its Data dictionary so subscribers
                            // can report the failure without the exception object.
                            await eventBus.PublishAsync(new EntityBatchFileParseFailedEto
                            {
                                Id = args.Id,
                                FileName = args.FileName,
                                FileToken = args.FileToken,
                                EntityName = args.EntityName,
                                UserId = args.UserId,
                                TenantId = args.TenantId,
                                ErrorMessage = ex.Message,
                                ErrorData = ex.Data
                            }).ConfigureAwait(false);
                        }

                        // Only runs when an audit scope is active; marking an empty BrowserInfo
                        // with "BackgroundJob" distinguishes this job's audit entries from browser
                        // requests.
                        if (auditingManager.Current != null)
                    {
                        if (auditingManager.Current.Log.BrowserInfo == null)
                        {
                            auditingManager.Current.Log.BrowserInfo = "BackgroundJob";
                        }
                    }

                        // Reached after both the success and failure branches, so the unit of work
                        // completes even when parsing failed.
                        await uow.CompleteAsync().ConfigureAwait(false);
                    }
                    logger.LogInformation("ParsingEntityBatch: completed {Id} {EntityName} file: {FileName}",
                    args.Id,
                    args.EntityName,
                    args.FileName);
                }
            }
        }
    }

    /// <summary>
    /// Rebuilds a principal from the job args: user ID, tenant ID (empty string for a null tenant)
    /// and user name, then lets the framework factory produce the final principal from them.
    /// </summary>
    private async Task<ClaimsPrincipal> GetClaimsAsync(EntityBatchParseFileJobArgs args, IServiceProvider serviceProvider)
    {
        var claimsPrincipalFactory = serviceProvider.GetRequiredService<IGalralinClaimsPrincipalFactory>();
        var claims = new Claim[]
        {
            new Claim(GalralinClaimTypes.UserId, args.UserId.ToString()),
            new Claim(GalralinClaimTypes.TenantId, args.TenantId?.ToString() ?? string.Empty),
            new Claim(GalralinClaimTypes.UserName, args.UserName)
        };

        return await claimsPrincipalFactory
            .CreateAsync(claims: new ClaimsPrincipal(new ClaimsIdentity(claims)))
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Follows entity name to entity configuration, then row type to app config, then to a service
    /// type resolved from the container; GetRequiredService throws if that type isn't registered.
    /// </summary>
    private IEntityBatchAppService GetService(string entityName, IServiceProvider serviceProvider, GalralinEntityBatchOptions options, EntityBatchAppOptions appOptions)
    {
        var configuration = options.Entities.GetByEntity(entityName);
        var appConfig = appOptions.GetConfig(configuration.RowType);
        var appServiceObj = serviceProvider.GetRequiredService(appConfig.ServiceType);
        // The resolved object must implement IEntityBatchAppService; otherwise a GalralinException
        // names the row type, service type and actual object type.
        return appServiceObj as IEntityBatchAppService
            ?? throw new GalralinException($"EntityBatchAppService not found {configuration.RowType} appService: {appConfig.ServiceType} appServiceObj: {appServiceObj?.GetType().FullName}");
    }
}
