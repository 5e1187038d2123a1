/*
 * One queued download of chapters from a single book. The toolkit generates observable State,
 * Completed and Total properties from the underscore fields for UI binding.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Tanuki.Models;

namespace Tanuki.Services;

public sealed partial class DownloadJob : ObservableObject
{
    public required string SourceId { get; init; }
    public required string MangaId { get; init; }
    public required string Title { get; init; }
    public string? CoverUrl { get; init; }
    public string? Referer { get; init; }
    public required IReadOnlyList<Chapter> Chapters { get; init; }
    public HashSet<string> DoneChapterIds { get; } = new();

    [ObservableProperty] private DownloadJobState _state;
    [ObservableProperty] private int _completed;
    [ObservableProperty] private int _total;
}
