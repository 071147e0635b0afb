// Stand-in for the Galralin framework: modules, the start call and registration by convention.
using System.Reflection;
using Ixtetor.Galralin.Application.Services;
using Ixtetor.Galralin.DependencyInjection;
using Ixtetor.Galralin.Modularity;

namespace Ixtetor.Galralin.Modularity
{
    public abstract class GalralinModule
    {
        public virtual void PreConfigureServices(ServiceConfigurationContext context)
        {
        }

        public virtual void ConfigureServices(ServiceConfigurationContext context)
        {
        }
    }

    public class ServiceConfigurationContext(IServiceCollection services)
    {
        public IServiceCollection Services { get; } = services;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class DependsOnAttribute(params Type[] dependedTypes) : Attribute
    {
        public Type[] DependedTypes { get; } = dependedTypes;
    }
}

namespace Ixtetor.Galralin.DependencyInjection
{
    public interface ITransientDependency;

    public interface IGalralinLazyServiceProvider : IServiceProvider
    {
        T LazyGetRequiredService<T>() where T : notnull;
    }

    public class GalralinLazyServiceProvider(IServiceProvider serviceProvider) : IGalralinLazyServiceProvider
    {
        private readonly Dictionary<Type, object?> _services = [];

        public object? GetService(Type serviceType) => serviceProvider.GetService(serviceType);

        public T LazyGetRequiredService<T>() where T : notnull
        {
            if (!_services.TryGetValue(typeof(T), out var service))
            {
                _services[typeof(T)] = service = serviceProvider.GetRequiredService<T>();
            }

            return (T)service!;
        }
    }

    public interface IOnServiceRegistredContext
    {
        Type ImplementationType { get; }
    }

    internal record OnServiceRegistredContext(Type ImplementationType) : IOnServiceRegistredContext;

    internal class ServiceRegistrationActionList : List<Action<IOnServiceRegistredContext>>;
}

namespace Ixtetor.Galralin.Reflection
{
    public static class ReflectionHelper
    {
        public static bool IsAssignableToGenericType(Type givenType, Type genericType)
        {
            if (givenType.GetInterfaces().Any(x => x.IsGenericType && x.GetGenericTypeDefinition() == genericType))
            {
                return true;
            }

            for (Type? type = givenType; type != null; type = type.BaseType)
            {
                if (type.IsGenericType && type.GetGenericTypeDefinition() == genericType)
                {
                    return true;
                }
            }

            return false;
        }
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class ServiceCollectionRegistrationActionExtensions
    {
        public static void OnRegistered(this IServiceCollection services, Action<IOnServiceRegistredContext> registrationAction)
            => GetRegistrationActions(services).Add(registrationAction);

        internal static ServiceRegistrationActionList GetRegistrationActions(IServiceCollection services)
        {
            var actions = (ServiceRegistrationActionList?)services
                .FirstOrDefault(x => x.ServiceType == typeof(ServiceRegistrationActionList))?.ImplementationInstance;
            if (actions == null)
            {
                actions = [];
                services.AddSingleton(actions);
            }

            return actions;
        }
    }

    public static class GalralinApplicationServiceCollectionExtensions
    {
        /// <summary>
        /// Orders the modules by DependsOn (dependencies first), runs every PreConfigureServices,
        /// then registers each module's assembly by convention and runs its ConfigureServices.
        /// </summary>
        public static IServiceCollection AddApplication<TStartupModule>(this IServiceCollection services)
            where TStartupModule : GalralinModule
        {
            var moduleTypes = new List<Type>();
            AddModuleType(typeof(TStartupModule), moduleTypes);
            var modules = moduleTypes.Select(x => (GalralinModule)Activator.CreateInstance(x)!).ToList();
            var context = new ServiceConfigurationContext(services);

            modules.ForEach(module => module.PreConfigureServices(context));

            var assemblies = new HashSet<Assembly>();
            foreach (var module in modules)
            {
                if (assemblies.Add(module.GetType().Assembly))
                {
                    AddAssembly(services, module.GetType().Assembly);
                }

                module.ConfigureServices(context);
            }

            return services;
        }

        private static void AddModuleType(Type moduleType, List<Type> moduleTypes)
        {
            if (moduleTypes.Contains(moduleType))
            {
                return;
            }

            foreach (var dependency in moduleType.GetCustomAttributes<DependsOnAttribute>().SelectMany(x => x.DependedTypes))
            {
                AddModuleType(dependency, moduleTypes);
            }

            moduleTypes.Add(moduleType);
        }

        private static void AddAssembly(IServiceCollection services, Assembly assembly)
        {
            var actions = ServiceCollectionRegistrationActionExtensions.GetRegistrationActions(services);
            var types = assembly.GetTypes().Where(x => x.IsClass && !x.IsAbstract && !x.IsGenericType
                                                        && typeof(ITransientDependency).IsAssignableFrom(x));
            foreach (var type in types)
            {
                services.AddTransient(type, serviceProvider =>
                {
                    var service = ActivatorUtilities.CreateInstance(serviceProvider, type);
                    if (service is ApplicationService applicationService)
                    {
                        applicationService.LazyServiceProvider = new GalralinLazyServiceProvider(serviceProvider);
                    }

                    return service;
                });
                foreach (var serviceType in type.GetInterfaces().Where(x => x != typeof(ITransientDependency)))
                {
                    services.AddTransient(serviceType, serviceProvider => serviceProvider.GetRequiredService(type));
                }

                actions.ForEach(action => action(new OnServiceRegistredContext(type)));
            }
        }
    }
}
