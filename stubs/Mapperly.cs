// Stand-in for the Galralin framework: the object mapper over Mapperly's generated mappers.
using Ixtetor.Galralin.Mapperly;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Ixtetor.Galralin.Modularity;
using Ixtetor.Galralin.ObjectMapping;

namespace Ixtetor.Galralin.ObjectMapping
{
    public interface IObjectMapper
    {
        TDestination Map<TSource, TDestination>(TSource source);
    }
}

namespace Ixtetor.Galralin.Mapperly
{
    public class GalralinMapperlyModule : GalralinModule;

    public abstract class MapperBase<TSource, TDestination>
    {
        public abstract TDestination Map(TSource source);

        public abstract void Map(TSource source, TDestination destination);
    }

    /// <summary>Maps through the registered MapperBase of the two types, and a list element by element.</summary>
    public class MapperlyObjectMapper(IServiceProvider serviceProvider) : IObjectMapper
    {
        public TDestination Map<TSource, TDestination>(TSource source)
        {
            var mapper = serviceProvider.GetService<MapperBase<TSource, TDestination>>();
            if (mapper != null)
            {
                return mapper.Map(source);
            }

            if (source is System.Collections.IEnumerable items && IsList(typeof(TSource)) && IsList(typeof(TDestination)))
            {
                var map = GetType().GetMethod(nameof(Map))!.MakeGenericMethod(
                    typeof(TSource).GetGenericArguments()[0], typeof(TDestination).GetGenericArguments()[0]);
                var destination = (System.Collections.IList)Activator.CreateInstance<TDestination>()!;
                foreach (var item in items)
                {
                    destination.Add(map.Invoke(this, [item]));
                }

                return (TDestination)destination;
            }

            throw new GalralinException($"No mapper is registered from {typeof(TSource)} to {typeof(TDestination)}.");
        }

        private static bool IsList(Type type) => type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>);
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class GalralinMapperlyServiceCollectionExtensions
    {
        /// <summary>Registers the mappers of TContext's assembly and the object mapper that uses them.</summary>
        public static IServiceCollection AddMapperlyObjectMapper<TContext>(this IServiceCollection services)
        {
            var mapperTypes = typeof(TContext).Assembly.GetTypes().Where(x => x is { IsClass: true, IsAbstract: false });
            foreach (var mapperType in mapperTypes)
            {
                var baseType = mapperType.GetBaseClasses().FirstOrDefault(x => x.IsGenericType && x.GetGenericTypeDefinition() == typeof(MapperBase<,>));
                if (baseType != null)
                {
                    services.AddSingleton(baseType, mapperType);
                }
            }

            services.TryAddTransient<IObjectMapper, MapperlyObjectMapper>();
            return services;
        }
    }
}
