// Stand-in for the Galralin framework: typed distributed cache, JSON, blob containers in memory and stream content.
using System.Collections.Concurrent;
using Ixtetor.Galralin.Json;
using Microsoft.Extensions.Caching.Distributed;

namespace Ixtetor.Galralin.Json
{
    public interface IJsonSerializer
    {
        string Serialize(object? obj);

        T? Deserialize<T>(string jsonString);
    }

    public class JsonSerializer : IJsonSerializer
    {
        public string Serialize(object? obj) => System.Text.Json.JsonSerializer.Serialize(obj);

        public T? Deserialize<T>(string jsonString) => System.Text.Json.JsonSerializer.Deserialize<T>(jsonString);
    }
}

namespace Ixtetor.Galralin.Caching
{
    public interface IDistributedCache<TCacheItem, TCacheKey> where TCacheItem : class
    {
        Task<TCacheItem?> GetAsync(TCacheKey key);

        Task SetAsync(TCacheKey key, TCacheItem value, DistributedCacheEntryOptions? options = null);
    }

    /// <summary>Stores the items as JSON in Microsoft's distributed cache, under the item type's name and the key.</summary>
    public class DistributedCache<TCacheItem, TCacheKey>(IDistributedCache cache, IJsonSerializer serializer)
        : IDistributedCache<TCacheItem, TCacheKey> where TCacheItem : class
    {
        public async Task<TCacheItem?> GetAsync(TCacheKey key)
        {
            var value = await cache.GetStringAsync(NormalizeKey(key)).ConfigureAwait(false);
            return value == null ? null : serializer.Deserialize<TCacheItem>(value);
        }

        public Task SetAsync(TCacheKey key, TCacheItem value, DistributedCacheEntryOptions? options = null)
            => cache.SetStringAsync(NormalizeKey(key), serializer.Serialize(value), options ?? new DistributedCacheEntryOptions());

        private static string NormalizeKey(TCacheKey key) => $"{typeof(TCacheItem).FullName}:{key}";
    }
}

namespace Ixtetor.Galralin.BlobStoring
{
    public interface IBlobContainer
    {
        Task SaveAsync(string name, Stream stream, bool overrideExisting = false);

        Task SaveAsync(string name, byte[] bytes, bool overrideExisting = false);

        Task<Stream> GetAsync(string name);

        Task<Stream?> GetOrNullAsync(string name);

        Task<bool> ExistsAsync(string name);
    }

    public interface IBlobContainer<TContainer> : IBlobContainer where TContainer : class;

    /// <summary>One container a type, holding its blobs in memory.</summary>
    public class MemoryBlobContainer<TContainer> : IBlobContainer<TContainer> where TContainer : class
    {
        private readonly ConcurrentDictionary<string, byte[]> _blobs = new();

        public async Task SaveAsync(string name, Stream stream, bool overrideExisting = false)
        {
            using var memoryStream = new MemoryStream();
            await stream.CopyToAsync(memoryStream).ConfigureAwait(false);
            await SaveAsync(name, memoryStream.ToArray(), overrideExisting).ConfigureAwait(false);
        }

        public Task SaveAsync(string name, byte[] bytes, bool overrideExisting = false)
        {
            if (!overrideExisting && _blobs.ContainsKey(name))
            {
                throw new GalralinException($"A BLOB named {name} already exists in the container {typeof(TContainer).Name}.");
            }

            _blobs[name] = bytes;
            return Task.CompletedTask;
        }

        public async Task<Stream> GetAsync(string name)
            => await GetOrNullAsync(name).ConfigureAwait(false)
               ?? throw new GalralinException($"Could not find the BLOB {name} in the container {typeof(TContainer).Name}.");

        public Task<Stream?> GetOrNullAsync(string name)
            => Task.FromResult<Stream?>(_blobs.TryGetValue(name, out var bytes) ? new MemoryStream(bytes, false) : null);

        public Task<bool> ExistsAsync(string name) => Task.FromResult(_blobs.ContainsKey(name));
    }
}

namespace Ixtetor.Galralin.Content
{
    public interface IRemoteStreamContent : IDisposable
    {
        string? FileName { get; }

        string ContentType { get; }

        Stream GetStream();
    }

    public class RemoteStreamContent(Stream stream, string? fileName = null, string? contentType = null) : IRemoteStreamContent
    {
        public string? FileName { get; } = fileName;

        public string ContentType { get; } = contentType ?? "application/octet-stream";

        public Stream GetStream() => stream;

        public void Dispose() => stream.Dispose();
    }
}
