/*
 * Keeps registered manga sources in a dictionary keyed by Info.Id. Registering the same id again
 * replaces the earlier source. GetSource returns null for an unknown id, and Unregister ignores
 * it.
 */
using Tanuki.Models;

namespace Tanuki.Services;

/// <summary>Discovery and lifecycle management of manga sources.</summary>
public sealed class SourceManager
{
    private readonly Dictionary<string, IMangaSource> _sources = new();

    public IReadOnlyCollection<IMangaSource> Sources => _sources.Values;

    public void Register(IMangaSource source)
    {
        _sources[source.Info.Id] = source;
    }

    public void Unregister(string sourceId)
    {
        _sources.Remove(sourceId);
    }

    public IMangaSource? GetSource(string sourceId)
    {
        return _sources.GetValueOrDefault(sourceId);
    }

    public List<SourceInfo> GetAllSourceInfo()
    {
        return _sources.Values.Select(s => s.Info).ToList();
    }
}
