/*
 * Coordinates the main window: it holds one view model per tab plus the reader, shows a section
 * based on an integer tab index, and routes every tab's read-chapter request to a single
 * reader-opening path. The constructor runs startup in order: it prunes history, loads the
 * wallpaper, icon and theme, wires child events, starts the clock, loads the sources and restores
 * the download queue. Each settings change reloads the wallpaper and icon. Opening the reader
 * resumes at the last read page and writes history only for downloaded chapters.
 */
using System;
using System.IO;
using System.Timers;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Tanuki.Services;

namespace Tanuki.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    [ObservableProperty]
    private HomeViewModel _home;
    [ObservableProperty]
    private BrowseViewModel _browse;
    [ObservableProperty]
    private DownloadsViewModel _downloads;
    [ObservableProperty]
    private HistoryViewModel _history;
    [ObservableProperty]
    private SettingsViewModel _settings;
    [ObservableProperty]
    private ExtensionCatalogViewModel _extensions;
    [ObservableProperty]
    private ReaderViewModel _reader;
    [ObservableProperty]
    private string _windowTitle = "Tanuki";
    [ObservableProperty]
    private string _systemClock = DateTime.Now.ToString("HH:mm");

    [ObservableProperty]
    private Bitmap? _wallpaperImage;
    [ObservableProperty]
    private bool _hasWallpaperImage;
    [ObservableProperty]
    private string? _wallpaperVideoPath;
    [ObservableProperty]
    private bool _hasWallpaperVideo;
    [ObservableProperty]
    private string? _appIconPath;

    /// <summary>
    /// Index 0 to 5 selects the matching IsXVisible flag below, and each change raises
    /// notifications for all six flags so bound views update together. Any other value makes every
    /// flag false.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsHomeVisible))]
    [NotifyPropertyChangedFor(nameof(IsBrowseVisible))]
    [NotifyPropertyChangedFor(nameof(IsDownloadsVisible))]
    [NotifyPropertyChangedFor(nameof(IsHistoryVisible))]
    [NotifyPropertyChangedFor(nameof(IsSettingsVisible))]
    [NotifyPropertyChangedFor(nameof(IsExtensionsVisible))]
    private int _activeTab;

    public bool IsHomeVisible => ActiveTab == 0;
    public bool IsBrowseVisible => ActiveTab == 1;
    public bool IsDownloadsVisible => ActiveTab == 2;
    public bool IsHistoryVisible => ActiveTab == 3;
    public bool IsSettingsVisible => ActiveTab == 4;
    public bool IsExtensionsVisible => ActiveTab == 5;

    private readonly HistoryService _historyService;
    private readonly DownloadService _downloadService;
    private readonly DownloadQueueService _downloadQueue;
    private readonly AppSettingsService _appSettings;
    private readonly System.Timers.Timer _clockTimer;

    public MainWindowViewModel(
        HomeViewModel home,
        BrowseViewModel browse,
        DownloadsViewModel downloads,
        HistoryViewModel history,
        SettingsViewModel settings,
        ExtensionCatalogViewModel extensions,
        ReaderViewModel reader,
        HistoryService historyService,
        DownloadService downloadService,
        DownloadQueueService downloadQueue,
        AppSettingsService appSettings)
    {
        _home = home;
        _browse = browse;
        _downloads = downloads;
        _history = history;
        _settings = settings;
        _extensions = extensions;
        _reader = reader;
        _historyService = historyService;
        _downloadService = downloadService;
        _downloadQueue = downloadQueue;
        _appSettings = appSettings;

        // History is pruned at startup of every entry whose chapter the download service no longer
        // reports as downloaded, so it stays consistent with the downloaded-only recording in
        // OpenReaderAsync.
        _historyService.RemoveWhere(e =>
            !_downloadService.IsChapterDownloaded(e.SourceId, e.MangaId, e.ChapterId));

        // The handler is subscribed before the first refresh, so later settings saves reload the
        // assets without a restart.
        _appSettings.SettingsChanged += RefreshCustomAssets;
        RefreshCustomAssets();

        // An empty color list leaves the current theme as it is.
        if (_appSettings.Current.ThemeColors.Count > 0)
        {
            ThemeService.ApplyThemeColors(_appSettings.Current.ThemeColors);
        }

        _browse.NavigateHomeRequested += () =>
        {
            ActiveTab = 0;
        };
        _browse.DownloadsChanged += () =>
        {
            _home.RefreshCommand.Execute(null);
        };
        _browse.ReadChapterRequested += (sourceId, mangaId, chapterId) =>
        {
            // The task is discarded, but OpenReaderAsync catches its own exceptions, so a failed
            // open never surfaces as an unobserved fault. The home, downloads and history handlers
            // below do the same.
            _ = OpenReaderAsync(sourceId, mangaId, chapterId);
        };

        _home.ReadChapterRequested += (sourceId, mangaId, chapterId) =>
        {
            _ = OpenReaderAsync(sourceId, mangaId, chapterId);
        };

        _downloads.ReadChapterRequested += (sourceId, mangaId, chapterId) =>
        {
            _ = OpenReaderAsync(sourceId, mangaId, chapterId);
        };

        _history.ReadChapterRequested += (sourceId, mangaId, chapterId) =>
        {
            _ = OpenReaderAsync(sourceId, mangaId, chapterId);
        };

        _reader.PropertyChanged += (_, args) =>
        {
            // Once the reader closes, the home hero progress is reloaded so it shows the pages
            // just read.
            if (args.PropertyName == nameof(ReaderViewModel.IsOpen) && !_reader.IsOpen)
            {
                _home.RefreshHeroProgress();
            }
        };

        // The interval is 30000 ms, so the HH:mm display can trail a minute change by up to 30
        // seconds. Elapsed runs on a thread-pool thread because no synchronizing object is set.
        _clockTimer = new System.Timers.Timer(30000);
        _clockTimer.Elapsed += (_, _) => SystemClock = DateTime.Now.ToString("HH:mm");
        _clockTimer.Start();

        // Installed sources are loaded before Browse rebuilds its source list, and the download
        // queue is restored last.
        _extensions.LoadInstalledSources();
        Browse.RefreshSources();
        _downloadQueue.Restore();
    }

    /// <summary>
    /// Every navigation command sets ActiveTab. Home, browse, downloads and history also reload
    /// their data on each visit, while settings and extensions do not.
    /// </summary>
    [RelayCommand]
    private void NavigateHome()
    {
        ActiveTab = 0;
        Home.RefreshCommand.Execute(null);
    }

    [RelayCommand]
    private void NavigateBrowse()
    {
        ActiveTab = 1;
        Browse.RefreshSources();
    }

    [RelayCommand]
    private void NavigateDownloads()
    {
        ActiveTab = 2;
        Downloads.RefreshCommand.Execute(null);
    }

    [RelayCommand]
    private void NavigateHistory()
    {
        ActiveTab = 3;
        History.RefreshCommand.Execute(null);
    }

    [RelayCommand]
    private void NavigateSettings()
    {
        ActiveTab = 4;
    }

    [RelayCommand]
    private void NavigateExtensions()
    {
        ActiveTab = 5;
    }

    // The bitmap a refresh replaces is disposed, so its native image memory is released.
    partial void OnWallpaperImageChanged(Bitmap? oldValue, Bitmap? newValue) => oldValue?.Dispose();

    private void RefreshCustomAssets()
    {
        var wallpaper = _appSettings.Current.WallpaperPath;
        // All four wallpaper properties are cleared first, so a missing, unsupported or
        // undecodable file ends with no wallpaper. Setting the image to null also disposes the
        // previous bitmap.
        WallpaperImage = null;
        HasWallpaperImage = false;
        WallpaperVideoPath = null;
        HasWallpaperVideo = false;

        // Only the extension decides the kind, and the image check comes first. For example,
        // "bg.webm" skips the image branch and becomes the video path.
        if (!string.IsNullOrEmpty(wallpaper) && File.Exists(wallpaper))
        {
            if (IsImageFile(wallpaper))
            {
                // A decode failure is swallowed, so HasWallpaperImage stays false.
                try
                {
                    WallpaperImage = new Bitmap(wallpaper);
                    HasWallpaperImage = true;
                }
                catch
                {
                }
            }
            else if (IsVideoFile(wallpaper))
            {
                WallpaperVideoPath = wallpaper;
                HasWallpaperVideo = true;
            }
        }

        var icon = _appSettings.Current.AppIconPath;
        // The icon path is kept only if the file exists and has an image extension; otherwise it
        // becomes null.
        AppIconPath = !string.IsNullOrEmpty(icon) && File.Exists(icon) && IsImageFile(icon)
            ? icon
            : null;
    }

    private static bool IsImageFile(string path)
    {
        // The extension is lower-cased, so "Cover.JPG" matches ".jpg". Any other extension returns
        // false.
        var ext = Path.GetExtension(path).ToLowerInvariant();
        return ext is ".png" or ".jpg" or ".gif" or ".bmp" or ".ico" or ".jpeg" or ".webp";
    }

    internal static bool IsVideoFile(string path)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        return ext is ".mp4" or ".webm" or ".mkv" or ".avi" or ".mov";
    }

    private async System.Threading.Tasks.Task OpenReaderAsync(string? sourceId, string? mangaId, string? chapterId)
    {
        // Any exception from the open or the history write is swallowed. If the open throws, no
        // history entry is written.
        try
        {
            var downloaded = _downloadService.IsChapterDownloaded(sourceId, mangaId, chapterId);

            // Continue from last page if re-opening the most recently read chapter.
            var startPage = 0;
            // For example, if the last read entry is chapter "c5" at page 12, reopening "c5"
            // starts at 12 while opening "c6" starts at 0. A chapter that is not downloaded always
            // starts at 0.
            if (downloaded)
            {
                var last = _historyService.GetLastRead(sourceId, mangaId);
                if (last is not null && last.ChapterId == chapterId)
                {
                    startPage = last.PageNumber;
                }
            }

            await Reader.OpenChapterAsync(sourceId, mangaId, chapterId, startPage);

            // Only downloaded chapters are recorded in reading history.
            if (downloaded)
            {
                // This runs after the await, so Title, ChapterLabel and TotalPages come from the
                // chapter just opened. The starting page is stored as the page number.
                _historyService.Record(sourceId, mangaId, chapterId, Reader.Title, Reader.ChapterLabel, startPage, Reader.TotalPages, 0);
            }
        }
        catch (Exception)
        {
        }
    }
}
