/*
 * Keeps two bindable lists for the downloads screen: queue rows rebuilt from
 * DownloadQueueService.Jobs, and downloaded series with their chapters read from DownloadService.
 * The queue list is filled on construction and on every Changed event. The series list is filled
 * only by Refresh and when a job finishes, so it stays empty until one of those happens. Each
 * rebuild clears and refills its collection, then sets the matching empty flag. Opening a chapter
 * is not handled here: the command raises ReadChapterRequested with the source, manga and chapter
 * ids for a listener to act on.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Tanuki.Services;

namespace Tanuki.ViewModels;

public sealed partial class DownloadsViewModel : ViewModelBase
{
    private readonly DownloadService _downloadService;
    private readonly DownloadQueueService _queue;

    /// <summary>
    /// Raised with (sourceId, mangaId, chapterId) in that order; nothing happens when no handler is
    /// attached.
    /// </summary>
    public event Action<string, string, string>? ReadChapterRequested;

    public ObservableCollection<QueueDisplayItem> Queue { get; } = [];
    public ObservableCollection<DownloadedSeriesItem> Series { get; } = [];

    [ObservableProperty] private bool _isQueueEmpty = true;
    [ObservableProperty] private bool _isLibraryEmpty = true;

    public DownloadsViewModel(DownloadService downloadService, DownloadQueueService queue)
    {
        _downloadService = downloadService;
        _queue = queue;
        // Changed fires on the UI thread for every add, start, progress tick and finish, so the
        // queue rows are rebuilt there. A finished job changes what is on disk.
        _queue.Changed += LoadQueue;
        _queue.JobFinished += _ => LoadSeries();
        LoadQueue();
    }

    [RelayCommand]
    private void Refresh()
    {
        LoadQueue();
        LoadSeries();
    }

    private void LoadQueue()
    {
        Queue.Clear();
        foreach (var job in _queue.Jobs)
        {
            // A running job shows its completed/total count, e.g. "DOWNLOADING 3/10"; a job in any
            // other state shows the place QueuePosition reports for it.
            Queue.Add(new QueueDisplayItem(job.Title, job.State == DownloadJobState.Running
                ? $"DOWNLOADING {job.Completed}/{job.Total}"
                : $"QUEUED #{_queue.QueuePosition(job)}"));
        }
        IsQueueEmpty = Queue.Count == 0;
    }

    private void LoadSeries()
    {
        Series.Clear();
        // Newest downloads first; a series without cached info shows its id.
        foreach (var e in _downloadService.GetLibraryEntries().OrderByDescending(e => e.DownloadedAt))
        {
            // Each chapter id becomes a row labelled from its stored metadata, e.g. ChapterNumber
            // 12.5 gives "Ch. 12.5"; an id with no metadata is used as its own label.
            var chapters = _downloadService.GetDownloadedChapters(e.SourceId, e.MangaId)
                .Select(id => new DownloadedChapterItem(e.SourceId, e.MangaId, id,
                    _downloadService.GetChapterMeta(e.SourceId, e.MangaId, id) is { } meta ? $"Ch. {meta.ChapterNumber}" : id))
                .ToList();
            var title = _downloadService.GetCachedMangaInfo(e.SourceId, e.MangaId)?.Title;
            // The badge counts the chapter rows just built, e.g. "3 CH"; an empty cached title
            // falls back to the id just as a missing one does.
            Series.Add(new DownloadedSeriesItem(string.IsNullOrEmpty(title) ? e.MangaId : title, $"{chapters.Count} CH", chapters));
        }
        IsLibraryEmpty = Series.Count == 0;
    }

    [RelayCommand]
    private void OpenChapter(DownloadedChapterItem? item)
    {
        // A command fired with no bound item does nothing.
        if (item == null) return;
        ReadChapterRequested?.Invoke(item.SourceId, item.MangaId, item.ChapterId);
    }
}

public sealed record QueueDisplayItem(string Title, string Status);

public sealed record DownloadedSeriesItem(string Title, string Badge, IReadOnlyList<DownloadedChapterItem> Chapters);

public sealed record DownloadedChapterItem(string SourceId, string MangaId, string ChapterId, string Label);
