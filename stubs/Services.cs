// Stand-in for the Galralin framework: background jobs, the event bus, localization and declared-only attributes.
using System.Reflection;
using System.Text.Json;
using Ixtetor.Galralin.Localization;
using Microsoft.Extensions.Localization;

namespace Ixtetor.Galralin.BackgroundJobs
{
    public interface IBackgroundJob<in TArgs>
    {
        Task ExecuteAsync(TArgs args);
    }

    public abstract class AsyncBackgroundJob<TArgs> : IBackgroundJob<TArgs>
    {
        public abstract Task ExecuteAsync(TArgs args);
    }

    public interface IBackgroundJobManager
    {
        Task<string> EnqueueAsync<TArgs>(TArgs args);
    }

    /// <summary>Runs the job registered for the args' type at once, in a new scope.</summary>
    public class BackgroundJobManager(IServiceScopeFactory serviceScopeFactory) : IBackgroundJobManager
    {
        public async Task<string> EnqueueAsync<TArgs>(TArgs args)
        {
            using var scope = serviceScopeFactory.CreateScope();
            await scope.ServiceProvider.GetRequiredService<IBackgroundJob<TArgs>>().ExecuteAsync(args).ConfigureAwait(false);
            return Guid.NewGuid().ToString("N");
        }
    }
}

namespace Ixtetor.Galralin.EventBus.Distributed
{
    public interface IDistributedEventHandler<in TEvent>
    {
        Task HandleEventAsync(TEvent eventData);
    }

    public interface IDistributedEventBus
    {
        Task PublishAsync<TEvent>(TEvent eventData) where TEvent : class;
    }

    /// <summary>Calls every registered handler of the event type, in this process.</summary>
    public class DistributedEventBus(IServiceProvider serviceProvider) : IDistributedEventBus
    {
        public async Task PublishAsync<TEvent>(TEvent eventData) where TEvent : class
        {
            foreach (var handler in serviceProvider.GetServices<IDistributedEventHandler<TEvent>>())
            {
                await handler.HandleEventAsync(eventData).ConfigureAwait(false);
            }
        }
    }
}

namespace Ixtetor.Galralin.Localization
{
    public interface ILocalizableString
    {
        LocalizedString Localize(IStringLocalizerFactory stringLocalizerFactory);
    }

    public class FixedLocalizableString(string value) : ILocalizableString
    {
        public LocalizedString Localize(IStringLocalizerFactory stringLocalizerFactory) => new(value, value);
    }

    /// <summary>
    /// Reads the texts of a resource type from the JSON file embedded beside it, named after the type
    /// without "Resource" (GalralinBatchingResource: ….GalralinBatching.en.json), as { "texts": { key: text } }.
    /// </summary>
    public class JsonStringLocalizerFactory : IStringLocalizerFactory
    {
        private readonly Dictionary<Type, JsonStringLocalizer> _localizers = [];

        public IStringLocalizer Create(Type resourceSource)
        {
            lock (_localizers)
            {
                if (!_localizers.TryGetValue(resourceSource, out var localizer))
                {
                    _localizers[resourceSource] = localizer = new JsonStringLocalizer(ReadTexts(resourceSource));
                }

                return localizer;
            }
        }

        public IStringLocalizer Create(string baseName, string location) => throw new NotSupportedException();

        private static Dictionary<string, string> ReadTexts(Type resourceSource)
        {
            var assembly = resourceSource.Assembly;
            var fileName = $".{resourceSource.Name.RemovePostFix("Resource")}.en.json";
            var resourceName = assembly.GetManifestResourceNames().FirstOrDefault(x => x.EndsWith(fileName, StringComparison.Ordinal));
            if (resourceName == null)
            {
                return [];
            }

            using var stream = assembly.GetManifestResourceStream(resourceName)!;
            using var document = JsonDocument.Parse(stream);
            return document.RootElement.GetProperty("texts").EnumerateObject().ToDictionary(x => x.Name, x => x.Value.GetString() ?? "");
        }
    }

    public class JsonStringLocalizer(Dictionary<string, string> texts) : IStringLocalizer
    {
        public LocalizedString this[string name]
            => texts.TryGetValue(name, out var text) ? new(name, text) : new(name, name, resourceNotFound: true);

        public LocalizedString this[string name, params object[] arguments]
            => new(name, string.Format(this[name].Value, arguments), this[name].ResourceNotFound);

        public IEnumerable<LocalizedString> GetAllStrings(bool includeParentCultures)
            => texts.Select(x => new LocalizedString(x.Key, x.Value));
    }
}

namespace Ixtetor.Galralin.Features
{
    /// <summary>Declared only: features are not checked in this stand-in.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class RequiresFeatureAttribute(params string[] features) : Attribute
    {
        public string[] Features { get; } = features;
    }
}

namespace Ixtetor.Galralin.GlobalFeatures
{
    /// <summary>Declared only: global features are not checked in this stand-in.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class RequiresGlobalFeatureAttribute(Type type) : Attribute
    {
        public Type Type { get; } = type;
    }
}
