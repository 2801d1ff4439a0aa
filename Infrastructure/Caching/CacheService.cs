/*
 * Stores values in a distributed cache as UTF-8 JSON bytes and reads them back: SetAsync
 * serializes and takes its expiry from CacheOptions.Create, GetAsync deserializes, and RemoveAsync
 * passes the key straight through.
 */
using System.Buffers;
using System.Text.Json;
using Application.Abstractions.Caching;
using Microsoft.Extensions.Caching.Distributed;

namespace Infrastructure.Caching;

internal sealed class CacheService : ICacheService
{
    private readonly IDistributedCache _cache;

    public CacheService(IDistributedCache cache)
    {
        _cache = cache;
    }

    public async Task<T?> GetAsync<T>(string key, CancellationToken cancellationToken = default)
    {
        byte[]? bytes = await _cache.GetAsync(key, cancellationToken);
        // A missing key yields default(T), so for value types a miss looks the same as a stored
        // default value.
        return bytes is null ? default : Deserialize<T>(bytes);
    }

    public Task SetAsync<T>(string key,  T value,  TimeSpan? expiration =  default,  CancellationToken cancellationToken =  default)
    {
        byte[] bytes = Serialize(value);

        return _cache.SetAsync(key,  bytes,  CacheOptions.Create(expiration),  cancellationToken);
    }

    public Task RemoveAsync(string key, CancellationToken cancellationToken = default)
    {
        return _cache.RemoveAsync(key, cancellationToken);
    }

    private static T? Deserialize<T>(byte[] bytes) => 
        JsonSerializer.Deserialize<T>(bytes);

    private static byte[] Serialize<T>(T value)
    {
        var bufferWriter = new ArrayBufferWriter<byte>();
        using var writer = new Utf8JsonWriter(bufferWriter);
        JsonSerializer.Serialize(writer,  value);
        // Copies only the bytes actually written into a new array sized exactly to the JSON
        // output.
        return bufferWriter.WrittenSpan.ToArray();
    }
}
