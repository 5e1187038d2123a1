using System.Collections.ObjectModel;
using System.Net.Http;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Tanuki.Models;
using Tanuki.Services;

namespace Tanuki.ViewModels;

/// <summary>
/// The Browse tab: a source's home sections, its paged "view more" and search lists, and one
/// title's details and chapters, from which chapters are queued for download or read.
/// </summary>
public sealed partial class BrowseViewModel : ViewModelBase
{
    private readonly SourceManager _sources;
    private readonly DownloadService _downloads;
    private readonly DownloadQueueService _queue;
    private readonly HttpClient _http;

    public event Action? NavigateHomeRequested;
    public event Action? DownloadsChanged;
    /// <summary>Arguments are source, manga and chapter ids, in that order.</summary>
    public event Action<string, string, string>? ReadChapterRequested;

    public ObservableCollection<SourceInfo> Sources { get; } = [];
    public ObservableCollection<BrowseSection> Sections { get; } = [];
    public ObservableCollection<BrowseTile> Results { get; } = [];
    public ObservableCollection<TagChoice> Tags { get; } = [];
    public ObservableCollection<ChapterRow> Chapters { get; } = [];

    [ObservableProperty] private SourceInfo? _selectedSource;
    [ObservableProperty] private bool _hasSources;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _statusText = "";
    [ObservableProperty] private string _searchQuery = "";
    [ObservableProperty] private bool _showTags;
    [ObservableProperty] private BrowseSection? _featured;
    [ObservableProperty] private string _resultsTitle = "";
    [ObservableProperty] private bool _canLoadMore;
    [ObservableProperty] private BrowseTile? _detail;
    [ObservableProperty] private string _detailMeta = "";
    [ObservableProperty] private string _detailDescription = "";
    [ObservableProperty] private string _detailTags = "";
    [ObservableProperty] private string _jobText = "";

    private enum Screen { Home, Results, Details }
    private Screen _screen, _backTo;
    public bool IsHomeShown => HasSources && _screen == Screen.Home;
    public bool IsResultsShown => _screen == Screen.Results;
    public bool IsDetailsShown => _screen == Screen.Details;
    public bool CanGoBack => _screen != Screen.Home;

    /// <summary>The list shown in Results and the token of its next page (null: no more).</summary>
    private Func<IMangaSource, object?, Task<PagedResults>>? _pager;
    private object? _nextPage;
    private IMangaSource? _detailSource;

    public BrowseViewModel(SourceManager sources, DownloadService downloads, DownloadQueueService queue, HttpClient http)
    {
        _sources = sources;
        _downloads = downloads;
        _queue = queue;
        _http = http;
        // Rows of the open title are re-read from disk as each of its chapters resolves.
        _queue.ChapterCompleted += (sourceId, mangaId, chapterId, _) =>
        {
            if (_detailSource?.Info.Id != sourceId || Detail?.MangaId != mangaId) return;
            foreach (var row in Chapters.Where(r => r.Chapter.Id == chapterId))
                row.IsDownloaded = _downloads.IsChapterDownloaded(sourceId, mangaId, chapterId);
        };
        _queue.Changed += UpdateJobText;
    }

    /// <summary>
    /// Reloads the installed sources. The picked source stays picked while it is installed;
    /// otherwise the screen goes back to an empty home.
    /// </summary>
    public void RefreshSources()
    {
        Sources.Clear();
        foreach (var info in _sources.GetAllSourceInfo().OrderBy(i => i.Name)) Sources.Add(info);
        HasSources = Sources.Count > 0;
        if (SelectedSource is not null && _sources.GetSource(SelectedSource.Id) is null) ClearHome(null);
        if (SelectedSource is null) StatusText = HasSources ? "Pick a source" : "";
    }

    [RelayCommand]
    private async Task SelectSourceAsync(SourceInfo? info)
    {
        if (info is null) return;
        ClearHome(info);
        await RunAsync(async source =>
        {
            // Featured sections come first (the sort is stable); the first one is the big row.
            var sections = (await source.GetHomePageSectionsAsync())
                .OrderBy(s => s.Type == HomeSectionType.Featured ? 0 : 1).ToList();
            foreach (var s in sections)
            {
                var section = new BrowseSection(s.Id, s.Title, s.ContainsMoreItems, s.Items.Select(NewTile).ToList());
                if (Featured is null && s.Type == HomeSectionType.Featured) Featured = section;
                else Sections.Add(section);
            }
            foreach (var group in await source.GetSearchTagsAsync())
                foreach (var tag in group.Tags) Tags.Add(new TagChoice(tag));
            if (sections.Count == 0) StatusText = "This source has no home sections";
        });
    }

    [RelayCommand]
    private Task ViewMoreAsync(BrowseSection? section) => section is null ? Task.CompletedTask
        : ShowPagedAsync(section.Title, (source, page) => source.GetViewMoreItemsAsync(section.Id, page));

    /// <summary>
    /// Searches by the typed title and the picked tags. With neither, nothing is asked of the
    /// source and a hint shows instead.
    /// </summary>
    [RelayCommand]
    private Task SearchAsync()
    {
        var request = new SearchRequest
        {
            Title = string.IsNullOrWhiteSpace(SearchQuery) ? null : SearchQuery.Trim(),
            IncludedTags = Tags.Where(t => t.IsSelected).Select(t => t.Tag).ToList(),
        };
        if (request.Title is null && request.IncludedTags.Count == 0)
        {
            StatusText = "Type a title or pick a tag to search";
            return Task.CompletedTask;
        }
        var label = string.Join(" + ", request.IncludedTags.Select(t => t.Label).Prepend(request.Title).OfType<string>());
        return ShowPagedAsync(label, (source, page) => source.GetSearchResultsAsync(request, page));
    }

    private Task ShowPagedAsync(string title, Func<IMangaSource, object?, Task<PagedResults>> pager)
    {
        _pager = pager;
        _nextPage = null;
        Results.Clear();
        ResultsTitle = title;
        CanLoadMore = true;
        Show(Screen.Results);
        return LoadMoreAsync();
    }

    [RelayCommand]
    private async Task LoadMoreAsync()
    {
        if (_pager is null || !CanLoadMore) return;
        var pager = _pager;
        await RunAsync(async source =>
        {
            var page = await pager(source, _nextPage);
            foreach (var item in page.Results) Results.Add(NewTile(item));
            _nextPage = page.Metadata;
            CanLoadMore = page.Metadata is not null;
            if (Results.Count == 0) StatusText = "No results";
        });
    }

    [RelayCommand]
    private async Task OpenTitleAsync(BrowseTile? tile)
    {
        if (tile is null) return;
        if (_screen != Screen.Details) _backTo = _screen;
        Detail = tile;
        DetailMeta = DetailDescription = DetailTags = JobText = "";
        Chapters.Clear();
        Show(Screen.Details);
        await RunAsync(async source =>
        {
            _detailSource = source;
            var info = (await source.GetMangaDetailsAsync(tile.MangaId)).MangaInfo;
            var detail = NewTile(new PartialSourceManga { MangaId = tile.MangaId, Title = info.Title, Image = info.Image ?? tile.Image });
            Detail = detail;
            DetailMeta = string.Join("  ·  ", new[] { info.Author, info.Status.ToString() }.Where(s => !string.IsNullOrEmpty(s)));
            DetailDescription = info.Description ?? "";
            DetailTags = string.Join(", ", info.Tags.Select(t => t.Label));
            var sourceId = source.Info.Id;
            foreach (var ch in await source.GetChaptersAsync(tile.MangaId))
                Chapters.Add(new ChapterRow(ch) { IsDownloaded = _downloads.IsChapterDownloaded(sourceId, tile.MangaId, ch.Id) });
            UpdateJobText();
            if (Chapters.Count == 0) StatusText = "No chapters";
        });
    }

    [RelayCommand]
    private void DownloadAll() => Enqueue(Chapters.Where(r => !r.IsDownloaded));

    [RelayCommand]
    private void DownloadSelected() => Enqueue(Chapters.Where(r => r.IsSelected));

    /// <summary>
    /// Queues the given chapters of the open title, then sends the user to the library, which
    /// shows the queued job.
    /// </summary>
    private void Enqueue(IEnumerable<ChapterRow> rows)
    {
        var pending = rows.Select(r => r.Chapter).ToList();
        if (_detailSource is null || Detail is null || pending.Count == 0)
        {
            StatusText = "Nothing to download";
            return;
        }
        // Normalises the base URL to exactly one trailing slash, as the library's update does.
        var referer = _detailSource.Info.WebsiteBaseUrl?.TrimEnd('/') + "/";
        _queue.Enqueue(_detailSource.Info.Id, Detail.MangaId, Detail.Title, Detail.Image ?? "", referer, pending);
        foreach (var row in Chapters) row.IsSelected = false;
        StatusText = "";
        UpdateJobText();
        DownloadsChanged?.Invoke();
        NavigateHomeRequested?.Invoke();
    }

    [RelayCommand]
    private void ReadChapter(ChapterRow? row)
    {
        if (row is null || _detailSource is null || Detail is null) return;
        ReadChapterRequested?.Invoke(_detailSource.Info.Id, Detail.MangaId, row.Chapter.Id);
    }

    [RelayCommand]
    private void Back()
    {
        StatusText = "";
        Show(_screen == Screen.Details ? _backTo : Screen.Home);
    }

    private void ClearHome(SourceInfo? source)
    {
        SelectedSource = source;
        Sections.Clear();
        Featured = null;
        Tags.Clear();
        Show(Screen.Home);
    }

    private void Show(Screen screen)
    {
        _screen = screen;
        OnPropertyChanged(nameof(IsHomeShown));
        OnPropertyChanged(nameof(IsResultsShown));
        OnPropertyChanged(nameof(IsDetailsShown));
        OnPropertyChanged(nameof(CanGoBack));
    }

    partial void OnHasSourcesChanged(bool value) => OnPropertyChanged(nameof(IsHomeShown));

    private void UpdateJobText()
    {
        var job = _detailSource is null || Detail is null ? null : _queue.GetActiveJob(_detailSource.Info.Id, Detail.MangaId);
        JobText = job is null ? ""
            : job.State == DownloadJobState.Running ? $"Downloading {job.Completed}/{job.Total}" : $"Queued: {job.Total} chapter(s)";
    }

    /// <summary>
    /// Runs one call against the picked source with the spinner showing. A failure becomes the
    /// status text and is not thrown.
    /// </summary>
    private async Task RunAsync(Func<IMangaSource, Task> call)
    {
        var source = SelectedSource is null ? null : _sources.GetSource(SelectedSource.Id);
        if (source is null)
        {
            StatusText = "Pick a source";
            return;
        }
        IsBusy = true;
        StatusText = "";
        try
        {
            await call(source);
        }
        catch (Exception ex)
        {
            StatusText = $"Error: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private BrowseTile NewTile(PartialSourceManga item)
    {
        var tile = new BrowseTile(item.MangaId, item.Title, item.Subtitle, item.Image);
        _ = LoadCoverAsync(tile);
        return tile;
    }

    /// <summary>
    /// Covers come from CoverCache when present, otherwise from the web, and are then cached.
    /// Any failure leaves the tile without a cover. Decoding at 280 px wide bounds memory.
    /// </summary>
    private async Task LoadCoverAsync(BrowseTile tile)
    {
        if (string.IsNullOrEmpty(tile.Image)) return;
        try
        {
            var bytes = CoverCache.TryRead(tile.Image);
            if (bytes is null)
            {
                bytes = await _http.GetByteArrayAsync(tile.Image);
                CoverCache.Write(tile.Image, bytes);
            }
            tile.Cover = await Task.Run(() =>
            {
                using var ms = new MemoryStream(bytes);
                return Bitmap.DecodeToWidth(ms, 280, BitmapInterpolationMode.MediumQuality);
            });
        }
        catch
        {
        }
    }
}

public sealed partial class BrowseTile(string mangaId, string title, string? subtitle, string? image) : ObservableObject
{
    public string MangaId { get; } = mangaId;
    public string Title { get; } = title;
    public string? Subtitle { get; } = subtitle;
    public string? Image { get; } = image;
    [ObservableProperty] private Bitmap? _cover;
}

public sealed record BrowseSection(string Id, string Title, bool HasMore, List<BrowseTile> Items);

public sealed partial class TagChoice(Tag tag) : ObservableObject
{
    public Tag Tag { get; } = tag;
    [ObservableProperty] private bool _isSelected;
}

public sealed partial class ChapterRow(Chapter chapter) : ObservableObject
{
    public Chapter Chapter { get; } = chapter;
    /// <summary>For example "Ch. 10.5 · Side Story" or "Vol. 2 Ch. 12".</summary>
    public string Label { get; } = (chapter.VolumeNumber is { } v ? $"Vol. {v} " : "") + $"Ch. {chapter.ChapterNumber}"
        + (string.IsNullOrEmpty(chapter.Name) ? "" : $" · {chapter.Name}");
    public string Meta { get; } = string.Join("  ·  ", new[] { chapter.ScanlationGroup, chapter.PublishedAt?.ToString("yyyy-MM-dd") }
        .Where(s => !string.IsNullOrEmpty(s)));
    [ObservableProperty] private bool _isDownloaded;
    [ObservableProperty] private bool _isSelected;
}
