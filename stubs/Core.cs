// Stand-in for the Galralin framework: exceptions and the framework's extension methods.
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;

namespace Ixtetor.Galralin
{
    public class GalralinException(string message) : Exception(message);

    public class BusinessException(string? code = null, string? message = null) : Exception(message ?? code);

    public class GalralinDbConcurrencyException(string message) : GalralinException(message);

    public class EntityNotFoundException(Type entityType, object? id)
        : GalralinException($"There is no such an entity. Entity type: {entityType.FullName}, id: {id}");

}

namespace Ixtetor.Galralin.Authorization
{
    public class GalralinAuthorizationException(string message) : GalralinException(message);
}

namespace Ixtetor.Galralin.Validation
{
    public interface IObjectValidator;

    public class GalralinValidationException(IList<ValidationResult> validationErrors)
        : GalralinException("The request is not valid: " + string.Join("; ", validationErrors.Select(x => x.ErrorMessage)))
    {
        public IList<ValidationResult> ValidationErrors { get; } = validationErrors;
    }
}

namespace System
{
    public static class GalralinStringExtensions
    {
        public static bool IsNullOrWhiteSpace([NotNullWhen(false)] this string? str) => string.IsNullOrWhiteSpace(str);

        public static string EnsureStartsWith(this string str, char c) => str.StartsWith(c) ? str : c + str;

        public static string RemovePostFix(this string str, params string[] postFixes)
        {
            var postFix = postFixes.FirstOrDefault(x => x.Length > 0 && str.EndsWith(x, StringComparison.Ordinal));
            return postFix == null ? str : str[..^postFix.Length];
        }

        public static string ToFileName(this string str)
            => string.Concat(str.Select(c => IO.Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
    }

    public static class GalralinTypeExtensions
    {
        /// <summary>The base classes, the nearest first.</summary>
        public static Type[] GetBaseClasses(this Type type, bool includeObject = true)
        {
            var types = new List<Type>();
            for (var baseType = type.BaseType; baseType != null; baseType = baseType.BaseType)
            {
                if (includeObject || baseType != typeof(object))
                {
                    types.Add(baseType);
                }
            }

            return types.ToArray();
        }
    }
}

namespace System.Collections.Generic
{
    public static class GalralinCollectionExtensions
    {
        public static bool AddIfNotContains<T>(this ICollection<T> source, T item)
        {
            if (source.Contains(item))
            {
                return false;
            }

            source.Add(item);
            return true;
        }

        public static IEnumerable<T> AddIfNotContains<T>(this ICollection<T> source, IEnumerable<T> items)
        {
            var added = new List<T>();
            foreach (var item in items)
            {
                if (source.AddIfNotContains(item))
                {
                    added.Add(item);
                }
            }

            return added;
        }

        public static string JoinAsString<T>(this IEnumerable<T> source, string separator) => string.Join(separator, source);

        public static IEnumerable<T> WhereIf<T>(this IEnumerable<T> source, bool condition, Func<T, bool> predicate)
            => condition ? source.Where(predicate) : source;
    }
}

namespace Ixtetor.Galralin.Collections
{
    public static class GalralinDictionaryExtensions
    {
        public static TValue? GetOrDefault<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key) where TKey : notnull
            => dictionary.TryGetValue(key, out var value) ? value : default;
    }
}

namespace Microsoft.Extensions.Logging
{
    public static class GalralinLoggerExtensions
    {
        public static void LogException(this ILogger logger, Exception ex)
            => logger.Log(LogLevel.Error, ex, "{Message}", ex.Message);
    }
}
