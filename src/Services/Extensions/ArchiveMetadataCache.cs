using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.Json;

namespace Tanuki.Services.Extensions;

/// <summary>
/// The archive.org item metadata record (https://archive.org/metadata/{id}), fetched once per id and
/// kept in memory. A failed fetch throws and is not cached, so the next call tries again.
/// </summary>
public static class ArchiveMetadataCache
{
    private static readonly ConcurrentDictionary<string, JsonElement> Cache = new();

    public static async Task<JsonElement> GetAsync(HttpClient http, string identifier)
    {
        if (Cache.TryGetValue(identifier, out var cached)) return cached;
        var json = await http.GetStringAsync("https://archive.org/metadata/" + Uri.EscapeDataString(identifier));
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("metadata", out _))
            throw new InvalidOperationException("No metadata record for " + identifier);
        return Cache[identifier] = root.Clone();
    }
}
