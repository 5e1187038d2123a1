/*
 * Shows reading history as display rows built from HistoryService entries, with commands to
 * refresh, resume, delete one row or clear all. Load rebuilds the list in the order the service
 * returns entries, then recomputes the empty flag and the badge. Delete and clear update the
 * service first, then the list and those same derived values. Resuming only raises
 * ReadChapterRequested with the source, manga and chapter ids for a subscriber to handle.
 */
using System;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Tanuki.Services;

namespace Tanuki.ViewModels;

public sealed partial class HistoryViewModel : ViewModelBase
{
    private readonly HistoryService _historyService;

    public event Action<string, string, string>? ReadChapterRequested;

    public ObservableCollection<HistoryDisplayItem> Items { get; } = [];

    [ObservableProperty] private bool _isEmpty = true;
    [ObservableProperty] private string _badge = "0 ENTRIES";

    public HistoryViewModel(HistoryService historyService)
    {
        _historyService = historyService;
        // Loading in the constructor fills the list before any view binds; changes made to the
        // service elsewhere show only after Refresh.
        Load();
    }

    [RelayCommand]
    private void Refresh() => Load();

    private void Load()
    {
        Items.Clear();
        foreach (var e in _historyService.Entries)
        {
            Items.Add(new HistoryDisplayItem
            {
                SourceId     = e.SourceId,
                MangaId      = e.MangaId,
                ChapterId    = e.ChapterId,
                MangaTitle   = e.MangaTitle,
                ChapterLabel = e.ChapterLabel,
                TimeAgo      = FormatTimeAgo(e.ReadAt),
            });
        }

        IsEmpty = Items.Count == 0;
        Badge   = $"{Items.Count} ENTRIES";
    }

    [RelayCommand]
    private void ResumeReading(HistoryDisplayItem? item)
    {
        if (item == null) return;
        ReadChapterRequested?.Invoke(item.SourceId, item.MangaId, item.ChapterId);
    }

    [RelayCommand]
    private void DeleteEntry(HistoryDisplayItem? item)
    {
        if (item == null) return;
        _historyService.Delete(item.SourceId, item.MangaId, item.ChapterId);
        Items.Remove(item);
        IsEmpty = Items.Count == 0;
        Badge   = $"{Items.Count} ENTRIES";
    }

    [RelayCommand]
    private void ClearHistory()
    {
        _historyService.ClearAll();
        Items.Clear();
        IsEmpty = true;
        Badge   = "0 ENTRIES";
    }

    /// <summary>
    /// Buckets by elapsed time with truncation: 90 seconds gives "1m ago" and 25 hours gives "1d
    /// ago"; from seven days on it shows the local month and day. A future ReadAt gives a negative
    /// span and so "just now".
    /// </summary>
    private static string FormatTimeAgo(DateTime utcTime)
    {
        var diff = DateTime.UtcNow - utcTime;
        if (diff.TotalMinutes < 1)  return "just now";
        if (diff.TotalMinutes < 60) return $"{(int)diff.TotalMinutes}m ago";
        if (diff.TotalHours < 24)   return $"{(int)diff.TotalHours}h ago";
        if (diff.TotalDays < 7)     return $"{(int)diff.TotalDays}d ago";
        return utcTime.ToLocalTime().ToString("MMM d");
    }
}

public sealed class HistoryDisplayItem
{
    public required string SourceId     { get; init; }
    public required string MangaId      { get; init; }
    public required string ChapterId    { get; init; }
    public required string MangaTitle   { get; init; }
    public required string ChapterLabel { get; init; }
    public required string TimeAgo      { get; init; }
}
