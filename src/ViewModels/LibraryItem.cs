/*
 * Holds one library entry's display state: a manga keyed by SourceId and MangaId, with observable
 * title, cover, progress and download badges for the view to bind to.
 */
using System.Collections.Generic;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Tanuki.ViewModels;

public sealed partial class LibraryItem : ObservableObject
{
    public required string SourceId { get; set; }
    public required string MangaId { get; set; }

    [ObservableProperty] private string _title = "";
    [ObservableProperty] private int _chapterCount;
    public System.DateTime DownloadedAt { get; set; }
    [ObservableProperty] private Bitmap? _coverBitmap;
    [ObservableProperty] private string? _progressBadge;
    [ObservableProperty] private bool _hasProgress;

    /// <summary>
    /// A plain field, so changing it raises no property change notification.
    /// </summary>
    public bool LoadingCover;

    public List<string> ChapterIds { get; set; } = new();

    [ObservableProperty] private bool _isDownloadActive;
    [ObservableProperty] private string? _downloadBadge;
    /// <summary>
    /// Stays int.MaxValue until a queue position is assigned.
    /// </summary>
    public int QueueOrder { get; set; } = int.MaxValue;
}
