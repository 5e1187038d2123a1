/*
 * Drives the reader overlay: OpenChapterAsync decides where a chapter comes from and how it is
 * presented, and Close tears everything down again. A downloaded chapter is read from disk as an
 * EPUB, a lone audio file or a list of page files; otherwise the installed source is asked, and
 * its audio URL, pages or EPUB URL are used in that order. Page images load in the background
 * under a CancellationTokenSource that Close cancels, and remote bytes pass through PageCache.
 * Every page move goes through GoTo and OnPageIndexChanged, which refresh the visible pages, the
 * label and, for downloaded chapters, reading history. Audio uses one shared LibVLC instance and a
 * MediaPlayer whose events are applied on the UI thread.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Net.Http;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LibVLCSharp.Shared;
using Tanuki.Services;

namespace Tanuki.ViewModels;

/// <summary>
/// The full-window reader: page images (SinglePage, DoublePage, LongStrip), EPUB text section by
/// section, or an audio track. Page indexes are zero-based, as HistoryEntry.PageNumber is.
/// </summary>
public sealed partial class ReaderViewModel : ViewModelBase
{
    /// <summary>
    /// Shared by every reader instance and created lazily by Vlc() on the first audio chapter.
    /// </summary>
    private static LibVLC? _vlc;

    private readonly AppSettingsService _settings;
    private readonly HistoryService _history;
    private readonly DownloadService _downloads;
    private readonly SourceManager _sources;
    private readonly HttpClient _http;

    /// <summary>
    /// Identify the open chapter; history, settings and source calls read them instead of taking
    /// parameters.
    /// </summary>
    private string _sourceId = "", _mangaId = "", _chapterId = "";
    /// <summary>
    /// Sent as Referer by FetchAsync; set only when a chapter is opened from its source.
    /// </summary>
    private string? _referer;
    /// <summary>
    /// Whether the chapter is on disk; RecordProgress writes history only when it is.
    /// </summary>
    private bool _downloaded;
    /// <summary>
    /// One per open. Close cancels it, which stops page loading and makes an online load that
    /// finishes late show nothing.
    /// </summary>
    private CancellationTokenSource? _loads;
    private MediaPlayer? _player;
    /// <summary>
    /// True while FromPlayer applies a player-driven update, so OnAudioPositionChanged does not
    /// seek the player to where it already is.
    /// </summary>
    private bool _fromPlayer;

    [ObservableProperty] private bool _isOpen;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string? _errorText;
    [ObservableProperty] private string _title = "";
    [ObservableProperty] private string _chapterLabel = "";
    [ObservableProperty] private int _totalPages;
    [ObservableProperty] private string _pageLabel = "";
    /// <summary>The page shown (the left one of a spread), or the section in an EPUB.</summary>
    [ObservableProperty] private int _pageIndex;
    /// <summary>LongStrip's vertical scroll offset, kept by the view and written to history.</summary>
    [ObservableProperty] private double _scrollOffset;
    [ObservableProperty] private IReadOnlyList<ReaderPage> _visiblePages = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPaged), nameof(IsStrip))]
    private ReadingMode _mode;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPaged), nameof(IsStrip))]
    private bool _isImages;

    [ObservableProperty] private bool _isEpub;
    [ObservableProperty] private EpubChapter? _currentSection;

    [ObservableProperty] private bool _isAudio;
    [ObservableProperty] private bool _isPlaying;
    /// <summary>Seconds. Set by the player; a change from the view (the slider) seeks.</summary>
    [ObservableProperty] private double _audioPosition;
    [ObservableProperty] private double _audioLength;
    [ObservableProperty] private string _audioTimeLabel = "";
    [ObservableProperty] private double _skipOffset;
    [ObservableProperty] private double _skipDuration;

    [ObservableProperty] private Bitmap? _wallpaperImage;
    /// <summary>A video ReaderWallpaperPath, for the view's VideoWallpaper.</summary>
    [ObservableProperty] private string? _wallpaperVideoPath;

    public ObservableCollection<ReaderPage> Pages { get; } = [];
    public List<EpubChapter> Sections { get; private set; } = [];

    public bool IsPaged => IsImages && Mode != ReadingMode.LongStrip;
    public bool IsStrip => IsImages && Mode == ReadingMode.LongStrip;

    public ReaderViewModel(AppSettingsService settings, HistoryService history, DownloadService downloads,
        SourceManager sources, HttpClient http)
    {
        _settings = settings;
        _history = history;
        _downloads = downloads;
        _sources = sources;
        _http = http;
    }

    public async Task OpenChapterAsync(string? sourceId, string? mangaId, string? chapterId, int startPage = 0)
    {
        // Opening over an open chapter closes it first, which records its progress and cancels its
        // loads.
        if (IsOpen) Close();
        if (sourceId is null || mangaId is null || chapterId is null) return;
        (_sourceId, _mangaId, _chapterId) = (sourceId, mangaId, chapterId);
        _loads = new CancellationTokenSource();
        (Title, ChapterLabel, PageLabel, ErrorText, TotalPages, ScrollOffset) = ("", "", "", null, 0, 0);
        IsOpen = IsLoading = true;

        _settings.EnsureBookReadingMode(sourceId, mangaId);
        Mode = _settings.GetReadingMode(sourceId, mangaId);
        LoadWallpaper();
        // A LongStrip resume also restores the scroll offset saved with the page.
        var last = _history.GetLastRead(sourceId, mangaId);
        // Example: history says page 4 of this chapter and startPage is 4, so the saved offset is
        // reused; a different chapter or page starts the strip at the page itself.
        if (last is not null && last.ChapterId == chapterId && last.PageNumber == startPage)
            ScrollOffset = last.ScrollOffset;

        try
        {
            _downloaded = _downloads.IsChapterDownloaded(sourceId, mangaId, chapterId);
            Title = _downloads.GetCachedMangaInfo(sourceId, mangaId)?.Title ?? "";
            // A local EPUB wins: page files are listed only for a downloaded chapter without one,
            // otherwise files is empty.
            var epub = _downloaded ? _downloads.GetLocalEpub(sourceId, mangaId, chapterId) : null;
            var files = _downloaded && epub is null ? _downloads.GetLocalPages(sourceId, mangaId, chapterId) : [];
            if (_downloaded && _downloads.GetChapterMeta(sourceId, mangaId, chapterId) is { } meta)
                ChapterLabel = LabelFor(meta.ChapterNumber);
            // Order of preference is local EPUB, a single audio file, page files, then the source;
            // two or more files always go to ShowPages.
            if (epub is not null) ShowEpub(epub, startPage);
            else if (files.Count == 1 && IsAudioFile(files[0])) PlayAudio(new Media(Vlc(), files[0]));
            else if (files.Count > 0) ShowPages(files, startPage);
            // Not downloaded, or stored as nothing the reader can list (an audio track): from the source.
            else await OpenOnlineAsync(startPage, _loads.Token);
        }
        catch (Exception ex) when (!_loads.Token.IsCancellationRequested)
        {
            // Failures of a load that is still wanted are shown; once Close has cancelled the
            // token, the next catch drops them silently.
            ErrorText = ex.Message;
        }
        catch (Exception) { }
        finally
        {
            // Cleared on every outcome, including cancellation.
            IsLoading = false;
        }
    }

    private async Task OpenOnlineAsync(int startPage, CancellationToken ct)
    {
        // A source id with no installed source fails the open, and OpenChapterAsync shows this
        // message.
        var source = _sources.GetSource(_sourceId)
            ?? throw new InvalidOperationException($"Source {_sourceId} is not installed");
        // One trailing slash whatever the base URL ends with; a null base gives just "/", which is
        // not absolute, so FetchAsync then sends no Referer.
        _referer = source.Info.WebsiteBaseUrl?.TrimEnd('/') + "/";
        // Unlike the title and label below, a failure here propagates and becomes ErrorText.
        var details = await source.GetChapterDetailsAsync(_mangaId, _chapterId);
        // Title and label are niceties: a failure to get them leaves them empty.
        try
        {
            // Fetched only when the download cache supplied no title.
            if (Title.Length == 0) Title = (await source.GetMangaDetailsAsync(_mangaId)).MangaInfo.Title;
            // The whole chapter list is fetched just to find this chapter's number for the label.
            var chapter = (await source.GetChaptersAsync(_mangaId)).FirstOrDefault(c => c.Id == _chapterId);
            if (chapter is not null) ChapterLabel = LabelFor(chapter.ChapterNumber);
        }
        catch { }
        // Closed while loading: nothing is shown or played.
        if (ct.IsCancellationRequested) return;

        // Audio takes priority over pages and EPUB when a source returns more than one.
        if (!string.IsNullOrEmpty(details.AudioUrl))
        {
            PlayAudio(new Media(Vlc(), new Uri(WebStandIn.Rewrite(details.AudioUrl))));
            // PlayAudio has just reset AudioLength to 0; the source's duration fills it until the
            // player reports its own.
            if (details.AudioDuration is { } d) AudioLength = d.TotalSeconds;
        }
        else if (details.Pages.Count > 0)
            ShowPages(details.Pages, startPage);
        else if (!string.IsNullOrEmpty(details.EpubUrl))
        {
            // EpubParser reads a file: the book is written to a temporary one and parsed whole.
            var file = Path.GetTempFileName();
            try
            {
                // The EPUB goes through FetchAsync, so it may be served from PageCache and is
                // stored there on a miss.
                await File.WriteAllBytesAsync(file, await FetchAsync(details.EpubUrl, ct), ct);
                // ShowEpub parses the whole file before the finally deletes it.
                ShowEpub(file, startPage);
            }
            finally { File.Delete(file); }
        }
        else
            throw new InvalidOperationException("This chapter has no pages");
    }

    /// <summary>
    /// Invariant culture keeps a decimal point whatever the UI locale, e.g. 10.5 gives "Chapter
    /// 10.5".
    /// </summary>
    private static string LabelFor(double number) => "Chapter " + number.ToString(CultureInfo.InvariantCulture);

    private void LoadWallpaper()
    {
        var path = _settings.Current.ReaderWallpaperPath;
        // Both are cleared first, so a removed or missing file leaves no wallpaper from an earlier
        // open.
        WallpaperImage = null;
        WallpaperVideoPath = null;
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;
        // A video path is handed to the view; anything else is tried as an image, and a file that
        // fails to decode leaves no wallpaper.
        if (MainWindowViewModel.IsVideoFile(path))
            WallpaperVideoPath = path;
        else
            try { WallpaperImage = new Bitmap(path); } catch { }
    }

    // ---- Page images ----

    private void ShowPages(IReadOnlyList<string> paths, int startPage)
    {
        // Each page's Index is its position in the list; Close empties Pages, so numbering starts
        // at 0.
        foreach (var path in paths) Pages.Add(new ReaderPage(Pages.Count, path));
        TotalPages = Pages.Count;
        IsImages = true;
        // force makes OnPageIndexChanged run even when the clamped start equals the current index
        // (0 after Close), so VisiblePages and the label are set.
        GoTo(startPage, force: true);
        // Not awaited: pages fill in while the first ones are already shown.
        _ = LoadPagesAsync(_loads!.Token);
    }

    /// <summary>Loads every page, nearest to the current one first. A page that fails is marked, not fatal.</summary>
    private async Task LoadPagesAsync(CancellationToken ct)
    {
        // The order is fixed from the page at start; later turns do not reorder it. With 6 pages
        // and start 3 the order is 3, 2, 4, 1, 5, 0, since OrderBy keeps ties in list order.
        var start = PageIndex;
        foreach (var page in Pages.OrderBy(p => Math.Abs(p.Index - start)).ToList())
        {
            // Cancellation ends the whole loop; any other failure only marks that page and moves
            // on.
            try
            {
                // A path that exists on disk is read locally, an absolute URL is fetched, and
                // anything else throws so the page is marked failed.
                var bytes = File.Exists(page.Path) ? await File.ReadAllBytesAsync(page.Path, ct)
                    : Uri.IsWellFormedUriString(page.Path, UriKind.Absolute) ? await FetchAsync(page.Path, ct)
                    : throw new FileNotFoundException(page.Path);
                // Decoding runs on the thread pool rather than the calling thread.
                page.Image = await Task.Run(() => new Bitmap(new MemoryStream(bytes)), ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
            catch { page.IsFailed = true; }
        }
    }

    /// <summary>PageCache first; on a miss the app's HttpClient with the source's referer, then cached.</summary>
    private async Task<byte[]> FetchAsync(string url, CancellationToken ct)
    {
        // A cache hit returns without any request, so the referer and network are not used.
        if (PageCache.TryRead(url) is { } cached) return cached;
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        if (Uri.TryCreate(_referer, UriKind.Absolute, out var referer)) request.Headers.Referrer = referer;
        using var response = await _http.SendAsync(request, ct);
        // A non-success status throws HttpRequestException: a page is then marked failed, an EPUB
        // fails the open.
        response.EnsureSuccessStatusCode();
        var bytes = await response.Content.ReadAsByteArrayAsync(ct);
        // Only bodies of successful responses are cached.
        PageCache.Write(url, bytes);
        return bytes;
    }

    [RelayCommand]
    private void NextPage() => GoTo(PageIndex + Step);

    [RelayCommand]
    private void PreviousPage() => GoTo(PageIndex - Step);

    /// <summary>
    /// DoublePage turns two pages at a time, e.g. 4 to 6; every other mode, EPUB and audio turn
    /// one.
    /// </summary>
    private int Step => IsImages && Mode == ReadingMode.DoublePage ? 2 : 1;

    private void GoTo(int index, bool force = false)
    {
        // Kept in 0..TotalPages-1, and 0..0 when there are none. With 10 pages in DoublePage, next
        // from 8 asks for 10 and lands on 9.
        index = Math.Clamp(index, 0, Math.Max(TotalPages - 1, 0));
        // With force and an unchanged index the generated setter raises nothing, so the handler is
        // called directly.
        if (index == PageIndex && !force) return;
        PageIndex = index;
        if (force) OnPageIndexChanged(index);
    }

    partial void OnPageIndexChanged(int value)
    {
        // Past the end ElementAtOrDefault gives null, e.g. index 0 of an EPUB with no sections.
        if (IsEpub) CurrentSection = Sections.ElementAtOrDefault(value);
        if (IsImages)
            VisiblePages = Pages.Skip(value).Take(Mode == ReadingMode.DoublePage ? 2 : 1).ToList();
        var loc = Localizer.Instance;
        // Numbers shown are one-based, e.g. index 0 of 12 gives "Page 1 / 12", with "Section" from
        // Localizer for an EPUB.
        PageLabel = TotalPages > 0 ? $"{loc[IsEpub ? "Section" : "Page"]} {value + 1} / {TotalPages}" : "";
        // Every page move, including the forced ones, writes history.
        RecordProgress();
    }

    [RelayCommand]
    private void SetMode(ReadingMode mode)
    {
        Mode = mode;
        // A strip entered now starts at the current page, not at an offset saved earlier.
        ScrollOffset = 0;
        // The mode is saved per title, so the next open of this title reads it back.
        _settings.SetReadingMode(_sourceId, _mangaId, mode);
        // Forced so VisiblePages is rebuilt for the new mode even though the index has not moved.
        GoTo(PageIndex, force: true);
    }

    /// <summary>History keeps only downloaded chapters, as MainWindowViewModel does.</summary>
    private void RecordProgress()
    {
        // IsOpen is checked too, so the resets Close makes after IsOpen = false write no history.
        if (IsOpen && _downloaded)
            _history.Record(_sourceId, _mangaId, _chapterId, Title, ChapterLabel, PageIndex, TotalPages,
                IsStrip ? ScrollOffset : 0);
    }

    // ---- EPUB ----

    private void ShowEpub(string path, int startSection)
    {
        Sections = new EpubParser().Parse(path);
        // One section counts as one page, so navigation, the label and history need no
        // EPUB-specific paths.
        TotalPages = Sections.Count;
        IsEpub = true;
        GoTo(startSection, force: true);
    }

    // ---- Audio ----

    private static bool IsAudioFile(string path) =>
        Path.GetExtension(path).ToLowerInvariant() is ".mp3" or ".m4a" or ".m4b" or ".ogg" or ".opus" or ".wav" or ".flac";

    private static LibVLC Vlc()
    {
        if (_vlc is null)
        {
            // The runtime is configured once, before the first LibVLC is built.
            LibVlcRuntime.Configure();
            _vlc = new LibVLC("--no-video");
        }
        return _vlc;
    }

    private void PlayAudio(Media media)
    {
        // A title with no saved skip gets offset and duration 0, which turns skipping off.
        var skip = _settings.GetAudioSkip(_sourceId, _mangaId);
        (SkipOffset, SkipDuration) = (skip?.OffsetSeconds ?? 0, skip?.SkipDurationSeconds ?? 0);
        (AudioPosition, AudioLength) = (0, 0);
        IsAudio = true;
        var player = _player = new MediaPlayer(media);
        // Disposed as soon as the player has been built from it.
        media.Dispose();
        player.TimeChanged += (_, e) =>
        {
            // LibVLC must not be called back from its own event thread, so the jump runs apart.
            double seconds = e.Time / 1000.0, offset = SkipOffset, end = SkipOffset + SkipDuration;
            // With offset 30 and duration 90, any time in [30, 120) jumps to 120 s; at 120 or
            // later, or with duration 0, playback is left alone.
            if (SkipDuration > 0 && seconds >= offset && seconds < end)
                ThreadPool.QueueUserWorkItem(_ => { lock (player) if (_player == player) player.Time = (long)(end * 1000); });
            FromPlayer(() => AudioPosition = seconds);
        };
        // LibVLC reports milliseconds; the view model holds seconds.
        player.LengthChanged += (_, e) => FromPlayer(() => AudioLength = e.Length / 1000.0);
        player.Playing += (_, _) => FromPlayer(() => IsPlaying = true);
        player.Paused += (_, _) => FromPlayer(() => IsPlaying = false);
        player.EndReached += (_, _) => FromPlayer(() => IsPlaying = false);
        player.Play();
        RecordProgress();
    }

    /// <summary>
    /// Player events arrive off the UI thread and are applied here; the label is rebuilt after
    /// each, e.g. 75 s of 3600 gives "0:01:15 / 1:00:00".
    /// </summary>
    private void FromPlayer(Action update) => Dispatcher.UIThread.Post(() =>
    {
        _fromPlayer = true;
        update();
        _fromPlayer = false;
        AudioTimeLabel = $"{TimeSpan.FromSeconds(AudioPosition):h\\:mm\\:ss} / {TimeSpan.FromSeconds(AudioLength):h\\:mm\\:ss}";
    });

    partial void OnAudioPositionChanged(double value)
    {
        // A position set by the view seeks in milliseconds, e.g. 90.5 becomes 90500.
        if (!_fromPlayer && _player is not null) _player.Time = (long)(value * 1000);
    }

    [RelayCommand]
    private void PlayPause()
    {
        if (_player is null) return;
        if (_player.IsPlaying) _player.Pause();
        else
        {
            // A track that has ended starts again from the beginning.
            if (_player.State == VLCState.Ended) _player.Stop();
            _player.Play();
        }
    }

    /// <summary>Saves the title's skip; a duration of 0 removes it.</summary>
    [RelayCommand]
    private void SaveSkip() => _settings.SetAudioSkip(_sourceId, _mangaId, SkipOffset, SkipDuration);

    [RelayCommand]
    private void Close()
    {
        // Closing an already closed reader does nothing.
        if (!IsOpen) return;
        // Recorded while IsOpen is still true; after the next line RecordProgress writes nothing.
        RecordProgress();
        IsOpen = false;
        _loads?.Cancel();
        var player = _player;
        _player = null;
        if (player is not null)
            ThreadPool.QueueUserWorkItem(_ => { lock (player) { player.Stop(); player.Dispose(); } });
        Pages.Clear();
        VisiblePages = [];
        (Sections, CurrentSection, IsImages, IsEpub, IsAudio, IsPlaying) = ([], null, false, false, false, false);
        // Reset after IsOpen is false, so the index change handler records no history.
        PageIndex = 0;
        // The video background stops with the reader.
        WallpaperVideoPath = null;
    }
}

/// <summary>One page image of the open chapter: a local file or a source URL.</summary>
public sealed partial class ReaderPage(int index, string path) : ObservableObject
{
    /// <summary>
    /// Position within the chapter, used for load order and the strip's page lookup.
    /// </summary>
    public int Index { get; } = index;
    public string Path { get; } = path;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsLoading))]
    private Bitmap? _image;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsLoading))]
    private bool _isFailed;

    /// <summary>
    /// True until an image arrives or loading fails; both setters notify it.
    /// </summary>
    public bool IsLoading => Image is null && !IsFailed;
}
