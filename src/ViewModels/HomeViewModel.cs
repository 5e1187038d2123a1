/*
 * Drives the library home screen: it loads downloaded series from the download service, merges in
 * download-queue jobs, and exposes a sorted list filtered by folder and search text, plus a "hero"
 * card for the most recently read series. LoadLibraryAsync is the central refresh: it rebuilds
 * LibraryItems, then syncs queue badges, reading-progress badges, the folder filter, folder
 * counts, the hero and the cover window, in that order. Covers load lazily around a window of
 * indices reported by the view, with prefetch and eviction margins, and are cached to disk. Folder
 * selection, search text and the order service together decide what FilteredLibraryItems holds,
 * and most mutating commands end by calling ApplyFolderFilter. Import, append and update tasks
 * share IsImporting and ImportStatus, and the status message clears four seconds later unless a
 * newer clear has been scheduled.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Tanuki.Models;
using Tanuki.Services;

namespace Tanuki.ViewModels
{
    public sealed partial class HomeViewModel : ViewModelBase
    {
        /// <summary>
        /// These services are readonly and set once in the constructor, so the handlers subscribed
        /// to _queue and Localizer there stay attached to the same instances.
        /// </summary>
        private readonly DownloadService _downloadService;
        private readonly DownloadQueueService _queue;
        private readonly SourceManager _sourceManager;
        private readonly HistoryService _historyService;
        private readonly FolderService _folderService;
        private readonly AppSettingsService _appSettings;
        private readonly LibraryOrderService _orderService;
        private readonly System.Net.Http.HttpClient _http;

        [ObservableProperty] private string _statusText = "Library";
        [ObservableProperty] private bool _isEmpty = true;
        [ObservableProperty] private string _heroTitle = "";
        [ObservableProperty] private string _heroSubtitle = "";
        [ObservableProperty] private string _heroMeta = "";
        [ObservableProperty] private string _heroProgress = "";
        [ObservableProperty] private Avalonia.Media.Imaging.Bitmap? _heroCover;
        [ObservableProperty, NotifyPropertyChangedFor(nameof(HeroProgressWidth))]
        private double _heroProgressFraction;
        /// <summary>
        /// Bar width in pixels, the same 280 used as the cover decode width: a fraction of 0.25
        /// gives 70. NotifyPropertyChangedFor on the fraction raises the change for this property.
        /// </summary>
        public double HeroProgressWidth => 280.0 * HeroProgressFraction;
        [ObservableProperty] private string _libraryBadge = "0 SERIES";
        [ObservableProperty] private bool _isImporting;
        [ObservableProperty] private string _importStatus = "";
        [ObservableProperty] private string _folderBadge = "0 FOLDERS";
        [ObservableProperty] private int _totalChapters;
        [ObservableProperty] private bool _isSinglePage;
        [ObservableProperty] private bool _isDoublePage;
        [ObservableProperty] private bool _isLongStrip;
        [ObservableProperty] private string _librarySearchQuery = "";
        [ObservableProperty] private FolderViewModel? _selectedFolder;

        /// <summary>
        /// Keeps the IsSelected flag on the selected folder only. LoadFolders builds new
        /// FolderViewModel instances, so re-selecting the same Id there clears the flag on the old
        /// instance and sets it on the new one.
        /// </summary>
        partial void OnSelectedFolderChanged(FolderViewModel? oldValue, FolderViewModel? newValue)
        {
            if (oldValue is not null) oldValue.IsSelected = false;
            if (newValue is not null) newValue.IsSelected = true;
        }

        /// <summary>
        /// Re-filters on every change of the query, which also restarts the cover window at the top
        /// of the list.
        /// </summary>
        partial void OnLibrarySearchQueryChanged(string value)
        {
            ApplyFolderFilter();
        }

        /// <summary>
        /// LibraryItems holds every known series, including placeholders for queued jobs.
        /// FilteredLibraryItems is what the view shows, rebuilt from LibraryItems by
        /// ApplyFolderFilter, and the cover-window indices refer to its positions.
        /// </summary>
        public ObservableCollection<LibraryItem> LibraryItems { get; } = new();
        public ObservableCollection<LibraryItem> FilteredLibraryItems { get; } = new();
        public ObservableCollection<FolderViewModel> FolderList { get; } = new();
        public static IReadOnlyList<string> FolderColorPalette { get; } =
        [
            "#ECECEF", "#C9C9D0", "#A6A6AE", "#84848C", "#6A6A72", "#525258", "#3A3A40", "#26262B",
        ];

        /// <summary>
        /// Set by SetContextItem. MoveMangaToFolder does nothing while it is null.
        /// </summary>
        [ObservableProperty] private LibraryItem? _contextMenuItem;

        /// <summary>
        /// Raised by OpenMangaAsync once a chapter to open has been chosen.
        /// </summary>
        public event Action<string, string, string>? ReadChapterRequested; // sourceId, mangaId, chapterId

        /// <summary>
        /// Series shown on the hero card. Its PropertyChanged is subscribed, so every replacement
        /// must unsubscribe the previous item first. RefreshCoverWindowAsync never evicts its
        /// cover.
        /// </summary>
        private LibraryItem? _heroItem;
        /// <summary>
        /// Queue signature from the last SyncQueueState call. Comparing against it tells whether
        /// the set or order of jobs changed.
        /// </summary>
        private string _activeSignature = "";

        /// <summary>
        /// Window margins around the visible range: covers load from first-6 to last+18 and are
        /// kept from first-40 to last+40. For visible 10..25 that loads 4..43 and keeps 0..65,
        /// clamped to the list.
        /// </summary>
        private const int PrefetchAhead = 18;
        private const int PrefetchBehind = 6;
        private const int KeepMargin = 40;
        /// <summary>
        /// Current visible range, which starts as 0..29 before the view reports anything.
        /// ResetCoverWindow and ApplyFolderFilter return it to these values.
        /// </summary>
        private int _winFirst = 0;
        private int _winLast = 29;
        /// <summary>
        /// Token source for in-flight cover loads. ResetCoverWindow cancels it and replaces it.
        /// </summary>
        private CancellationTokenSource? _coverCts;

        public HomeViewModel(DownloadService downloadService, DownloadQueueService queue, SourceManager sourceManager, HistoryService historyService, FolderService folderService, AppSettingsService appSettings, LibraryOrderService orderService, System.Net.Http.HttpClient http)
        {
            _downloadService = downloadService;
            _queue = queue;
            _sourceManager = sourceManager;
            _historyService = historyService;
            _folderService = folderService;
            _appSettings = appSettings;
            _orderService = orderService;
            _http = http;
            // Badge text is refreshed on every queue change, but the list is only re-filtered and
            // re-sorted when the jobs or their positions changed. Progress ticks therefore update
            // badges without rebuilding the list.
            _queue.Changed += () =>
            {
                if (SyncQueueState())
                {
                    ApplyFolderFilter();
                }
            };
            // A finished job triggers a full reload so chapter counts come from the download
            // service. The task is discarded, not awaited.
            _queue.JobFinished += job => _ = LoadLibraryAsync();
            // LoadFolders runs before the library load, so SelectedFolder is already set when the
            // first filter runs.
            UpdateModeFlags();
            LoadFolders();
            _ = LoadLibraryAsync();
            Localizer.Instance.LanguageChanged += OnLanguageChanged;
        }

        /// <summary>
        /// LoadFolders recreates the folder view models with MangaCount unset, so the counts are
        /// recomputed right after. The hero text is rebuilt with the new localized strings.
        /// </summary>
        private void OnLanguageChanged()
        {
            LoadFolders();
            UpdateFolderCounts();
            ComputeHeroProgress();
        }

        /// <summary>
        /// Exactly one flag is true for the three known modes. Any other stored value leaves all
        /// three false.
        /// </summary>
        private void UpdateModeFlags()
        {
            var mode = _appSettings.GetReadingMode();
            IsSinglePage = mode == ReadingMode.SinglePage;
            IsDoublePage = mode == ReadingMode.DoublePage;
            IsLongStrip = mode == ReadingMode.LongStrip;
        }

        [RelayCommand]
        private void SetSinglePage()
        {
            _appSettings.SetReadingMode(ReadingMode.SinglePage);
            UpdateModeFlags();
        }

        [RelayCommand]
        private void SetDoublePage()
        {
            _appSettings.SetReadingMode(ReadingMode.DoublePage);
            UpdateModeFlags();
        }

        [RelayCommand]
        private void SetLongStrip()
        {
            _appSettings.SetReadingMode(ReadingMode.LongStrip);
            UpdateModeFlags();
        }

        [RelayCommand]
        private async Task RefreshAsync()
        {
            // Folders reload before the library so the filter that LoadLibraryAsync runs sees the
            // current folder set.
            LoadFolders();
            await LoadLibraryAsync();
        }

        private async Task LoadLibraryAsync()
        {
            // The entries are read on the thread pool. The code after the await mutates the bound
            // collections, so it relies on resuming on the calling context.
            var entries = await Task.Run(() => _downloadService.GetLibraryEntries());

            // Clearing also drops queue placeholders and all loaded covers. SyncQueueState below
            // re-adds placeholders, and the cover window reloads covers.
            LibraryItems.Clear();
            int totalChapters = 0;
            foreach (var entry in entries)
            {
                var item = new LibraryItem
                {
                    SourceId = entry.SourceId,
                    MangaId = entry.MangaId,
                    Title = entry.MangaId,
                    ChapterCount = entry.ChapterCount,
                    DownloadedAt = entry.DownloadedAt,
                    ChapterIds = entry.ChapterIds,
                };
                totalChapters += entry.ChapterCount;
                LibraryItems.Add(item);
            }

            // Registers series newest-download first with the order service before any sort calls
            // GetLibraryIndex.
            _orderService.RegisterDownloads(LibraryItems
                .OrderByDescending(i => i.DownloadedAt)
                .Select(i => (i.SourceId, i.MangaId)));

            IsEmpty = LibraryItems.Count == 0;
            TotalChapters = totalChapters;
            // Counts downloaded entries only. RemoveManga later adjusts TotalChapters
            // incrementally.
            LibraryBadge = $"{LibraryItems.Count} SERIES · {totalChapters} CHAPTERS";
            // ApplyFolderFilter overwrites this with the filtered count a few lines later.
            StatusText = IsEmpty ? "Library — No downloads yet" : $"Library — {LibraryItems.Count} manga";

            // Queue state must come before the filter so active downloads sort first. Progress
            // badges must also exist before items are shown.
            SyncQueueState();
            PopulateProgressBadges();
            ApplyFolderFilter();
            UpdateFolderCounts();
            UpdateHero();
            // This cancels the token captured by the cover refresh that ApplyFolderFilter just
            // started. The awaited refresh below then runs with a fresh token and the final hero.
            ResetCoverWindow();
            await RefreshCoverWindowAsync();
        }

        /// <summary>
        /// Clears the queue flags on every item, then marks the item of each job and creates a
        /// placeholder (ChapterCount 0, DownloadedAt now, title from the job) for jobs with no
        /// library entry. It returns true when the signature differs from the previous call, for
        /// example when jobs A at 1 and B at 2 give "s/A#1|s/B#2" and B then moves to 1.
        /// </summary>
        private bool SyncQueueState()
        {
            var signature = string.Join("|", _queue.Jobs.Select(j => $"{j.SourceId}/{j.MangaId}#{_queue.QueuePosition(j)}"));

            foreach (var item in LibraryItems)
            {
                item.IsDownloadActive = false;
                item.DownloadBadge = null;
                // QueueOrder is only compared when both items are active, so this reset value
                // never affects sorting by itself.
                item.QueueOrder = int.MaxValue;
            }

            foreach (var job in _queue.Jobs)
            {
                var item = LibraryItems.FirstOrDefault(i => i.SourceId == job.SourceId && i.MangaId == job.MangaId);
                if (item is null)
                {
                    item = new LibraryItem
                    {
                        SourceId = job.SourceId,
                        MangaId = job.MangaId,
                        Title = job.Title,
                        ChapterCount = 0,
                        DownloadedAt = DateTime.UtcNow,
                    };
                    LibraryItems.Add(item);
                }

                int position = _queue.QueuePosition(job);
                item.IsDownloadActive = true;
                item.QueueOrder = position;
                // A running job shows completed/total, such as "DOWNLOADING 3/12". Every other
                // state shows its position, such as "QUEUED #2".
                item.DownloadBadge = job.State == DownloadJobState.Running
                    ? $"DOWNLOADING {job.Completed}/{job.Total}"
                    : $"QUEUED #{position}";
            }

            bool changed = signature != _activeSignature;
            _activeSignature = signature;
            return changed;
        }

        /// <summary>
        /// Builds "P{page}/{pages} · Ch{index}/{count}" from the last history entry. PageNumber is
        /// zero-based: page 4 of 20 in the third of 10 chapters gives "P5/20 · Ch3/10". A total of
        /// 0 pages drops the page part, and a chapter id missing from ChapterIds gives "Ch?/" with
        /// ChapterCount.
        /// </summary>
        private void PopulateProgressBadges()
        {
            foreach (var item in LibraryItems)
            {
                var entry = _historyService.GetLastRead(item.SourceId, item.MangaId);
                if (entry is null)
                {
                    item.ProgressBadge = null;
                    item.HasProgress = false;
                    continue;
                }
                var pageLabel = entry.TotalPages > 0
                    ? $"P{entry.PageNumber + 1}/{entry.TotalPages}"
                    : "";
                var list = item.ChapterIds;
                var idx = list.IndexOf(entry.ChapterId);
                var chLabel = list.Count > 0 && idx >= 0
                    ? $"Ch{idx + 1}/{list.Count}"
                    : $"Ch?/{item.ChapterCount}";
                item.ProgressBadge = string.IsNullOrEmpty(pageLabel)
                    ? chLabel
                    : pageLabel + " · " + chLabel;
                item.HasProgress = true;
            }
        }

        /// <summary>
        /// Picks the most recently read series that is in LibraryItems, falling back to the first
        /// item in LibraryItems rather than the filtered list. An empty library resets every hero
        /// field.
        /// </summary>
        private void UpdateHero()
        {
            if (_heroItem is not null)
                _heroItem.PropertyChanged -= OnHeroItemPropertyChanged;

            if (LibraryItems.Count == 0)
            {
                _heroItem = null;
                HeroTitle = "";
                HeroSubtitle = "";
                HeroMeta = "";
                HeroProgress = "";
                HeroCover = null;
                HeroProgressFraction = 0;
                return;
            }

            _heroItem = FindMostRecentlyRead() ?? LibraryItems[0];

            HeroTitle = _heroItem.Title;
            HeroCover = _heroItem.CoverBitmap;
            _heroItem.PropertyChanged += OnHeroItemPropertyChanged;
            ComputeHeroProgress();
        }

        /// <summary>
        /// Returns the item for the first entry, in the order HistoryService.Entries yields them,
        /// that has a matching library item. It returns null when none match.
        /// </summary>
        private LibraryItem? FindMostRecentlyRead()
        {
            foreach (var entry in _historyService.Entries)
            {
                var item = LibraryItems.FirstOrDefault(i => i.SourceId == entry.SourceId && i.MangaId == entry.MangaId);
                if (item is not null)
                    return item;
            }
            return null;
        }

        /// <summary>
        /// Re-reads history and switches the hero only when a different matching item is found.
        /// When history has no match, the current hero is kept. Badges and the filtered list are
        /// then rebuilt, which also resets the cover window.
        /// </summary>
        public void RefreshHeroProgress()
        {
            var current = FindMostRecentlyRead();
            if (current is not null && current != _heroItem)
            {
                if (_heroItem is not null)
                    _heroItem.PropertyChanged -= OnHeroItemPropertyChanged;
                _heroItem = current;
                HeroTitle = _heroItem.Title;
                HeroCover = _heroItem.CoverBitmap;
                _heroItem.PropertyChanged += OnHeroItemPropertyChanged;
            }
            if (_heroItem is null) return;
            ComputeHeroProgress();
            PopulateProgressBadges();
            ApplyFolderFilter();
        }

        /// <summary>
        /// With a history entry, the fraction is (PageNumber + 1) / totalPages, clamped to 0..1:
        /// page 9 of 40 gives 10/40 = 0.25. If a local EPUB exists for the chapter, "Section" is
        /// shown instead of "Page". Without history, or without any page count, the fraction is 0
        /// and the chapter count is shown instead.
        /// </summary>
        private void ComputeHeroProgress()
        {
            if (_heroItem is null) return;

            var loc = Localizer.Instance;

            var progress = _historyService.GetLastRead(_heroItem.SourceId, _heroItem.MangaId);
            if (progress is not null)
            {
                HeroMeta = string.IsNullOrEmpty(progress.ChapterLabel)
                    ? $"{loc["ContinueReading"]} · {_heroItem.ChapterCount} {loc["ChAbbrev"]}"
                    : loc["ContinueReading"] + " · " + progress.ChapterLabel;
                HeroSubtitle = loc["PickUpWhere"];

                int totalPages = progress.TotalPages;
                // When history recorded no total, the locally downloaded pages of that chapter are
                // counted instead.
                if (totalPages <= 0)
                    totalPages = _downloadService.GetLocalPages(progress.SourceId, progress.MangaId, progress.ChapterId).Count;
                if (totalPages > 0)
                {
                    bool isNovel = _downloadService.GetLocalEpub(progress.SourceId, progress.MangaId, progress.ChapterId) is not null;
                    HeroProgressFraction = Math.Clamp((progress.PageNumber + 1.0) / totalPages, 0, 1);
                    HeroProgress = isNovel
                        ? $"{loc["Section"]} {progress.PageNumber + 1} / {totalPages}"
                        : $"{loc["Page"]} {progress.PageNumber + 1} / {totalPages}";
                }
                else
                {
                    HeroProgressFraction = 0;
                    HeroProgress = $"{_heroItem.ChapterCount} {loc["ChaptersDownloaded"]}";
                }
            }
            else
            {
                HeroMeta = $"{loc["StartReading"]} · {_heroItem.ChapterCount} {loc["ChAbbrev"]}";
                HeroSubtitle = loc["BeginJourney"];
                HeroProgress = $"{_heroItem.ChapterCount} {loc["ChaptersDownloaded"]}";
                HeroProgressFraction = 0;
            }
        }

        /// <summary>
        /// Keeps the hero card in step when LoadMangaInfoAsync replaces the placeholder title or
        /// sets the cover bitmap.
        /// </summary>
        private void OnHeroItemPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (_heroItem is null) return;
            if (e.PropertyName == nameof(LibraryItem.Title))
            {
                HeroTitle = _heroItem.Title;
                ComputeHeroProgress();
            }
            if (e.PropertyName == nameof(LibraryItem.CoverBitmap))
            {
                HeroCover = _heroItem.CoverBitmap;
            }
        }

        /// <summary>
        /// Puts the window back at 0..29 and cancels every cover load still holding the old token.
        /// </summary>
        private void ResetCoverWindow()
        {
            _winFirst = 0;
            _winLast = 29;
            _coverCts?.Cancel();
            _coverCts = new CancellationTokenSource();
        }

        /// <summary>
        /// Called by the view with visible indices. A negative first is raised to 0 and last is
        /// raised to first, so (-3, 12) becomes (0, 12). An unchanged range starts no work.
        /// </summary>
        public void UpdateVisibleRange(int first, int last)
        {
            if (first < 0) first = 0;
            if (last < first) last = first;
            if (first == _winFirst && last == _winLast) return;
            _winFirst = first;
            _winLast = last;
            _ = RefreshCoverWindowAsync();
        }

        /// <summary>
        /// Works on a snapshot, so a concurrent filter cannot shift indices mid-loop. With 100
        /// items and window 50..65, covers load for 44..83 and are kept for 10..99. Covers outside
        /// the keep range are released, except the hero's.
        /// </summary>
        private async Task RefreshCoverWindowAsync()
        {
            var items = FilteredLibraryItems.ToList();
            if (items.Count == 0) return;

            int loadStart = Math.Max(0, _winFirst - PrefetchBehind);
            int loadEnd = Math.Min(items.Count - 1, _winLast + PrefetchAhead);
            int keepStart = Math.Max(0, _winFirst - KeepMargin);
            int keepEnd = Math.Min(items.Count - 1, _winLast + KeepMargin);

            for (int i = 0; i < items.Count; i++)
            {
                if (i < keepStart || i > keepEnd)
                {
                    var item = items[i];
                    if (item.CoverBitmap is not null && item != _heroItem)
                        item.CoverBitmap = null;
                }
            }

            // Creates a token source if none exists yet, so later calls to ResetCoverWindow can
            // cancel these loads.
            var ct = (_coverCts ??= new CancellationTokenSource()).Token;

            // The hero cover is awaited first, so the hero card fills before the grid.
            if (_heroItem is not null && _heroItem.CoverBitmap is null)
                await LoadCoverGuardedAsync(_heroItem, ct);

            // At most 8 covers load at once. The semaphore is disposed when the method returns,
            // after every task has finished.
            using var semaphore = new SemaphoreSlim(8);
            var tasks = new List<Task>();
            for (int i = loadStart; i <= loadEnd; i++)
            {
                var item = items[i];
                // Skips covers that are already loaded or still loading from an overlapping
                // refresh.
                if (item.CoverBitmap is not null || item.LoadingCover) continue;
                tasks.Add(LoadCoverWindowedAsync(item, semaphore, ct));
            }

            try { await Task.WhenAll(tasks); }
            catch (OperationCanceledException) { }
        }

        /// <summary>
        /// If cancellation arrives while waiting for a slot, WaitAsync throws before the inner try,
        /// so no slot is released that was never taken.
        /// </summary>
        private async Task LoadCoverWindowedAsync(LibraryItem item, SemaphoreSlim semaphore, CancellationToken ct)
        {
            try
            {
                await semaphore.WaitAsync(ct);
                try
                {
                    await LoadCoverGuardedAsync(item, ct);
                }
                finally
                {
                    semaphore.Release();
                }
            }
            catch (OperationCanceledException) { }
        }

        /// <summary>
        /// LoadingCover stops two refreshes from loading the same item at once. The token is
        /// checked only before starting: once LoadMangaInfoAsync begins, it runs to completion.
        /// </summary>
        private async Task LoadCoverGuardedAsync(LibraryItem item, CancellationToken ct)
        {
            if (item.LoadingCover || item.CoverBitmap is not null) return;
            item.LoadingCover = true;
            try
            {
                if (ct.IsCancellationRequested) return;
                await LoadMangaInfoAsync(item);
            }
            finally
            {
                item.LoadingCover = false;
            }
        }

        /// <summary>
        /// Tries three paths in turn. First, cached info with a cover file on disk is decoded
        /// locally. Second, cached info with a cover URL is downloaded, written and decoded. Third,
        /// with no cache the source is asked, and its title and image URL are cached before the
        /// image is fetched. Cached info with neither a file nor a URL falls through to the source.
        /// Any exception leaves the item as it was.
        /// </summary>
        private async Task LoadMangaInfoAsync(LibraryItem item)
        {
            try
            {
                var coverPath = _downloadService.GetCoverCachePath(item.SourceId, item.MangaId);

                var cached = _downloadService.GetCachedMangaInfo(item.SourceId, item.MangaId);
                if (cached is not null)
                {
                    item.Title = cached.Title;
                    if (System.IO.File.Exists(coverPath))
                    {
                        item.CoverBitmap = await Task.Run(() =>
                        {
                            using var fs = System.IO.File.OpenRead(coverPath);
                            return Bitmap.DecodeToWidth(fs, 280, BitmapInterpolationMode.MediumQuality);
                        });
                        return;
                    }
                    if (!string.IsNullOrEmpty(cached.CoverUrl))
                    {
                        try
                        {
                            var bytes = await _http.GetByteArrayAsync(cached.CoverUrl);
                            // Responses of 100 bytes or fewer are neither written to disk nor
                            // decoded.
                            if (bytes.Length > 100)
                            {
                                await System.IO.File.WriteAllBytesAsync(coverPath, bytes);
                                item.CoverBitmap = await Task.Run(() =>
                                {
                                    using var ms = new System.IO.MemoryStream(bytes);
                                    return Bitmap.DecodeToWidth(ms, 280, BitmapInterpolationMode.MediumQuality);
                                });
                            }
                        }
                        catch { }
                        // Returns even after a failed download, so this path never falls through
                        // to the source lookup.
                        return;
                    }
                }

                var source = _sourceManager.GetSource(item.SourceId);
                if (source is null) return;

                var details = await source.GetMangaDetailsAsync(item.MangaId);
                item.Title = details.MangaInfo.Title;

                // Saved before the image download, so later calls take a cached path even if this
                // download fails.
                _downloadService.SaveMangaInfoCache(item.SourceId, item.MangaId, details.MangaInfo.Title, details.MangaInfo.Image);

                if (!string.IsNullOrEmpty(details.MangaInfo.Image))
                {
                    var bytes = await _http.GetByteArrayAsync(details.MangaInfo.Image);
                    await System.IO.File.WriteAllBytesAsync(coverPath, bytes);
                    item.CoverBitmap = await Task.Run(() =>
                    {
                        using var ms = new System.IO.MemoryStream(bytes);
                        return Bitmap.DecodeToWidth(ms, 280, BitmapInterpolationMode.MediumQuality);
                    });
                }
            }
            catch { }
        }

        /// <summary>
        /// Requires at least one downloaded chapter. The chapter list is read again after the
        /// backfill, and the last-read chapter is opened if it is still downloaded, otherwise the
        /// first chapter in the list.
        /// </summary>
        [RelayCommand]
        private async Task OpenMangaAsync(LibraryItem? item)
        {
            if (item is null)
                return;

            var chapterIds = _downloadService.GetDownloadedChapters(item.SourceId, item.MangaId);
            if (chapterIds.Count == 0)
                return;

            await BackfillChapterMetaAsync(item.SourceId, item.MangaId, chapterIds);
            chapterIds = _downloadService.GetDownloadedChapters(item.SourceId, item.MangaId);

            var lastRead = _historyService.GetLastRead(item.SourceId, item.MangaId);
            var firstChapterId = lastRead is not null && chapterIds.Contains(lastRead.ChapterId)
                ? lastRead.ChapterId
                : chapterIds[0];

            ReadChapterRequested?.Invoke(item.SourceId, item.MangaId, firstChapterId);
        }

        /// <summary>
        /// Fetches the source's chapter list once and saves the number and volume of each chapter
        /// that lacks metadata. Ids the source no longer returns stay without metadata. Any
        /// failure, including a duplicate chapter id in ToDictionary, ends the backfill quietly.
        /// </summary>
        private async Task BackfillChapterMetaAsync(string sourceId, string mangaId, List<string> chapterIds)
        {
            var missing = chapterIds.Where(id => !_downloadService.HasChapterMeta(sourceId, mangaId, id)).ToList();
            if (missing.Count == 0) return;
            try
            {
                var source = _sourceManager.GetSource(sourceId);
                if (source is null) return;
                var chapters = await source.GetChaptersAsync(mangaId);
                var lookup = chapters.ToDictionary(c => c.Id);
                foreach (var id in missing)
                {
                    if (lookup.TryGetValue(id, out var ch))
                        _downloadService.SaveChapterMeta(sourceId, mangaId, id, ch.ChapterNumber, ch.VolumeNumber, 0);
                }
            }
            catch { }
        }

        /// <summary>
        /// Updates the counts in place instead of reloading. UpdateHero runs last because the
        /// removed item may have been the hero.
        /// </summary>
        [RelayCommand]
        private void RemoveManga(LibraryItem? item)
        {
            if (item is null) return;
            _downloadService.RemoveManga(item.SourceId, item.MangaId);
            _folderService.RemoveMangaAssignment(item.SourceId, item.MangaId);
            LibraryItems.Remove(item);
            TotalChapters -= item.ChapterCount;
            LibraryBadge = $"{LibraryItems.Count} SERIES · {TotalChapters} CHAPTERS";
            ApplyFolderFilter();
            UpdateFolderCounts();
            UpdateHero();
        }

        [RelayCommand]
        private async Task ResumeHeroAsync()
        {
            // Without a hero, the first library item is opened.
            var item = _heroItem ?? (LibraryItems.Count > 0 ? LibraryItems[0] : null);
            if (item is not null)
                await OpenMangaAsync(item);
        }

        /// <summary>
        /// Imported series are filed under source id "local" in the default folder. Progress is a
        /// fraction shown with the P0 format, so 0.42 reads as about 42%. Errors become the status
        /// message, and the clear is scheduled on every outcome.
        /// </summary>
        public async Task ImportMangaAsync(string folderPath)
        {
            IsImporting = true;
            ImportStatus = "Importing...";
            try
            {
                var progress = new Progress<double>(p => ImportStatus = $"Importing... {p:P0}");
                var (mangaId, added) = await _downloadService.ImportMangaFromFolderAsync(folderPath, progress);
                var defaultFolder = _folderService.GetDefaultFolder();
                _folderService.AssignMangaToFolder("local", mangaId, defaultFolder.Id);
                ImportStatus = $"Imported {added} chapter(s)";
                await LoadLibraryAsync();
            }
            catch (Exception ex)
            {
                ImportStatus = $"Error: {ex.Message}";
            }
            finally
            {
                IsImporting = false;
                _ = ScheduleImportStatusClearAsync();
            }
        }

        /// <summary>
        /// Same flow as ImportMangaAsync, with the chapters taken from the given file paths.
        /// </summary>
        public async Task ImportFilesAsync(IReadOnlyList<string> filePaths)
        {
            IsImporting = true;
            ImportStatus = "Importing...";
            try
            {
                var progress = new Progress<double>(p => ImportStatus = $"Importing... {p:P0}");
                var (mangaId, added) = await _downloadService.ImportFilesAsync(filePaths, progress);
                var defaultFolder = _folderService.GetDefaultFolder();
                _folderService.AssignMangaToFolder("local", mangaId, defaultFolder.Id);
                ImportStatus = $"Imported {added} chapter(s)";
                await LoadLibraryAsync();
            }
            catch (Exception ex)
            {
                ImportStatus = $"Error: {ex.Message}";
            }
            finally
            {
                IsImporting = false;
                _ = ScheduleImportStatusClearAsync();
            }
        }

        /// <summary>
        /// Generation counter that lets only the most recently scheduled clear take effect.
        /// </summary>
        private int _importStatusGen;

        /// <summary>
        /// A clear scheduled at 0 s (gen 1) and another at 2 s (gen 2): at 4 s gen 1 no longer
        /// matches and does nothing, and at 6 s gen 2 clears the message.
        /// </summary>
        private async Task ScheduleImportStatusClearAsync()
        {
            int gen = ++_importStatusGen;
            await Task.Delay(TimeSpan.FromSeconds(4));
            if (gen == _importStatusGen)
                ImportStatus = "";
        }

        /// <summary>
        /// Downloads the source chapters whose ids are not already downloaded. The early "Already
        /// up to date" return still passes through finally, which resets IsImporting and schedules
        /// the clear.
        /// </summary>
        public async Task CheckForUpdatesAsync(LibraryItem item)
        {
            var source = _sourceManager.GetSource(item.SourceId);
            if (source is null)
            {
                ImportStatus = "Source not installed";
                _ = ScheduleImportStatusClearAsync();
                return;
            }

            IsImporting = true;
            ImportStatus = "Checking for new chapters...";

            try
            {
                var latest = await source.GetChaptersAsync(item.MangaId);
                var localChapterIds = _downloadService.GetDownloadedChapters(item.SourceId, item.MangaId).ToHashSet();
                var newChapters = latest.Where(ch => !localChapterIds.Contains(ch.Id)).ToList();

                if (newChapters.Count == 0)
                {
                    ImportStatus = "Already up to date";
                    return;
                }

                ImportStatus = $"Downloading {newChapters.Count} new chapter(s)...";

                // The base URL gets exactly one trailing slash. When WebsiteBaseUrl is null, this
                // concatenation yields "/".
                var referer = source.Info.WebsiteBaseUrl?.TrimEnd('/') + "/";
                var progress = new Progress<DownloadBatchProgress>(p =>
                    ImportStatus = $"Downloading {p.Completed}/{p.Total}: Ch. {p.ChapterNumber}");

                var results = await _downloadService.DownloadChaptersAsync(
                    item.SourceId,
                    item.MangaId,
                    newChapters,
                    (id, ct) => source.GetChapterDetailsAsync(item.MangaId, id),
                    referer: referer,
                    progress: progress);

                // Partial failures are reported as counts. Rerunning the check retries them
                // because failed chapters are still not downloaded.
                var ok = results.Count(r => r.Success);
                var bad = results.Count(r => !r.Success);
                ImportStatus = bad == 0
                    ? $"Updated: {ok} new chapter(s)"
                    : $"Updated {ok}/{newChapters.Count} — {bad} failed, run update again to retry.";

                await LoadLibraryAsync();
            }
            catch (Exception ex)
            {
                ImportStatus = $"Error: {ex.Message}";
            }
            finally
            {
                IsImporting = false;
                _ = ScheduleImportStatusClearAsync();
            }
        }

        /// <summary>
        /// Adds chapters from a folder to an existing series and reloads the library so counts and
        /// badges reflect them.
        /// </summary>
        public async Task AppendToMangaAsync(LibraryItem item, string folderPath)
        {
            IsImporting = true;
            ImportStatus = "Appending...";
            try
            {
                var progress = new Progress<double>(p => ImportStatus = $"Appending... {p:P0}");
                var added = await _downloadService.AppendChaptersFromFolderAsync(item.SourceId, item.MangaId, folderPath, progress);
                ImportStatus = $"Added {added} chapter(s)";
                await LoadLibraryAsync();
            }
            catch (Exception ex)
            {
                ImportStatus = $"Error: {ex.Message}";
            }
            finally
            {
                IsImporting = false;
                _ = ScheduleImportStatusClearAsync();
            }
        }

        /// <summary>
        /// Rebuilds the folder view models from the service. The selection is kept by Id when that
        /// folder still exists. Otherwise the saved Id is used, then the default folder, then the
        /// first folder, and it is null when there are no folders.
        /// </summary>
        private void LoadFolders()
        {
            FolderList.Clear();
            foreach (var f in _folderService.Folders)
            {
                FolderList.Add(new FolderViewModel
                {
                    Id = f.Id,
                    Name = f.Name,
                    Color = f.Color,
                    IsDefault = f.IsDefault,
                });
            }
            FolderBadge = $"{FolderList.Count} FOLDERS";

            if (SelectedFolder is null || FolderList.All(f => f.Id != SelectedFolder.Id))
            {
                var savedId = _appSettings.GetSelectedFolderId();
                var saved = !string.IsNullOrEmpty(savedId)
                    ? FolderList.FirstOrDefault(f => f.Id == savedId)
                    : null;
                SelectedFolder = saved
                    ?? FolderList.FirstOrDefault(f => f.IsDefault)
                    ?? FolderList.FirstOrDefault();
            }
            else
            {
                // Rebinds to the new instance with the same Id, so SelectedFolder is always a
                // member of FolderList.
                SelectedFolder = FolderList.First(f => f.Id == SelectedFolder.Id);
            }
        }

        /// <summary>
        /// Counts every item in LibraryItems, queue placeholders included, by asking the folder
        /// service once per folder and item pair.
        /// </summary>
        private void UpdateFolderCounts()
        {
            foreach (var folder in FolderList)
            {
                int count = 0;
                foreach (var item in LibraryItems)
                {
                    if (_folderService.IsMangaInFolder(item.SourceId, item.MangaId, folder.Id))
                        count++;
                }
                folder.MangaCount = count;
            }
        }

        [RelayCommand]
        private void SelectFolder(FolderViewModel? folder)
        {
            if (folder is null) return;
            SelectedFolder = folder;
            _appSettings.SetSelectedFolderId(folder.Id);
            ApplyFolderFilter();
        }

        /// <summary>
        /// Filters by folder (all items when none is selected), then by a trimmed case-insensitive
        /// title match. Active downloads sort first by queue position, then items follow by
        /// order-service index, then newest download first. It resets the window to 0..29 and
        /// starts a cover refresh without cancelling earlier loads.
        /// </summary>
        private void ApplyFolderFilter()
        {
            FilteredLibraryItems.Clear();
            var items = SelectedFolder is null
                ? LibraryItems.ToList()
                : LibraryItems.Where(i => _folderService.IsMangaInFolder(i.SourceId, i.MangaId, SelectedFolder.Id)).ToList();

            if (!string.IsNullOrWhiteSpace(LibrarySearchQuery))
            {
                var q = LibrarySearchQuery.Trim();
                items = items.Where(i => i.Title.Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();
            }

            items.Sort((a, b) =>
            {
                if (a.IsDownloadActive != b.IsDownloadActive)
                    return a.IsDownloadActive ? -1 : 1;
                if (a.IsDownloadActive && b.IsDownloadActive && a.QueueOrder != b.QueueOrder)
                    return a.QueueOrder.CompareTo(b.QueueOrder);
                int aIdx = _orderService.GetLibraryIndex(a.SourceId, a.MangaId);
                int bIdx = _orderService.GetLibraryIndex(b.SourceId, b.MangaId);
                if (aIdx != bIdx)
                    return aIdx.CompareTo(bIdx);
                return b.DownloadedAt.CompareTo(a.DownloadedAt);
            });

            foreach (var item in items)
                FilteredLibraryItems.Add(item);

            IsEmpty = FilteredLibraryItems.Count == 0;
            StatusText = IsEmpty ? "Library — No downloads yet" : $"Library — {FilteredLibraryItems.Count} manga";
            _winFirst = 0;
            _winLast = 29;
            _ = RefreshCoverWindowAsync();
        }

        public void ReorderManga(LibraryItem dragged, LibraryItem target)
        {
            if (ReferenceEquals(dragged, target))
                return;
            // With no stored order yet, the current view is seeded as the order, so the move is
            // relative to what is on screen.
            if (_orderService.LibraryOrder.Count == 0)
            {
                _orderService.SetLibraryOrder(
                    FilteredLibraryItems.Select(i => (i.SourceId, i.MangaId)));
            }
            _orderService.MoveBefore(dragged.SourceId, dragged.MangaId, target.SourceId, target.MangaId);
            ApplyFolderFilter();
        }

        public void MoveMangaToEnd(LibraryItem dragged)
        {
            if (_orderService.LibraryOrder.Count == 0)
            {
                _orderService.SetLibraryOrder(
                    FilteredLibraryItems.Select(i => (i.SourceId, i.MangaId)));
            }
            // Passing the order's Count as the target index places the item after every entry.
            _orderService.ReorderLibraryItem(dragged.SourceId, dragged.MangaId, _orderService.LibraryOrder.Count);
            ApplyFolderFilter();
        }

        /// <summary>
        /// Removes first, then looks up the target in the shortened list. Dragging A after C in
        /// [A,B,C,D] gives [B,C,D], C at 1, after makes it 2, and the result is [B,C,A,D]. A
        /// missing target puts the dragged folder back and skips persisting.
        /// </summary>
        public void ReorderFolder(FolderViewModel dragged, FolderViewModel target, bool after)
        {
            if (ReferenceEquals(dragged, target))
                return;
            int oldIndex = FolderList.IndexOf(dragged);
            if (oldIndex < 0)
                return;
            FolderList.RemoveAt(oldIndex);
            int newIndex = FolderList.IndexOf(target);
            if (newIndex < 0)
            {
                FolderList.Insert(Math.Min(oldIndex, FolderList.Count), dragged);
                return;
            }
            if (after)
                newIndex++;
            if (newIndex > FolderList.Count)
                newIndex = FolderList.Count;
            FolderList.Insert(newIndex, dragged);
            _folderService.ReorderFolders(FolderList.Select(f => f.Id));
        }

        [RelayCommand]
        private void CreateFolder()
        {
            // The new folder starts in rename mode. CommitFolderRename persists whatever name the
            // edit leaves.
            var f = _folderService.CreateFolder("New Folder", "#A6A6AE");
            var item = new FolderViewModel
            {
                Id = f.Id,
                Name = f.Name,
                Color = f.Color,
                IsDefault = f.IsDefault,
                IsEditing = true,
            };
            FolderList.Add(item);
            FolderBadge = $"{FolderList.Count} FOLDERS";
        }

        [RelayCommand]
        private void DeleteFolder(FolderViewModel? folder)
        {
            // When the default folder is deleted, the first remaining folder is marked default
            // locally. If none remain, folders reload from the service. The fallback selection is
            // also persisted.
            if (folder is null) return;
            _folderService.DeleteFolder(folder.Id);
            FolderList.Remove(folder);
            if (folder.IsDefault)
            {
                var newDefault = FolderList.FirstOrDefault();
                if (newDefault is not null)
                    newDefault.IsDefault = true;
                else
                    LoadFolders();
            }
            FolderBadge = $"{FolderList.Count} FOLDERS";
            if (SelectedFolder?.Id == folder.Id)
            {
                SelectedFolder = FolderList.FirstOrDefault(f => f.IsDefault) ?? FolderList.FirstOrDefault();
                _appSettings.SetSelectedFolderId(SelectedFolder?.Id);
            }
            ApplyFolderFilter();
            UpdateFolderCounts();
        }

        [RelayCommand]
        private void RenameFolder(FolderViewModel? folder)
        {
            if (folder is null) return;
            folder.IsEditing = true;
        }

        [RelayCommand]
        private void CommitFolderRename(FolderViewModel? folder)
        {
            if (folder is null) return;
            folder.IsEditing = false;
            // Persists the Name edited through binding while IsEditing was true.
            _folderService.RenameFolder(folder.Id, folder.Name);
        }

        [RelayCommand]
        private void RecolorFolder(string? parameter)
        {
            // Expects "folderId|color", such as "abc|#3A3A40". Any other number of parts is
            // ignored, so neither value may contain '|'.
            if (string.IsNullOrEmpty(parameter)) return;
            var parts = parameter.Split('|');
            if (parts.Length != 2) return;
            string folderId = parts[0];
            string color = parts[1];
            _folderService.RecolorFolder(folderId, color);
            var folder = FolderList.FirstOrDefault(f => f.Id == folderId);
            if (folder is not null)
                folder.Color = color;
        }

        [RelayCommand]
        private void SetContextItem(LibraryItem? item)
        {
            ContextMenuItem = item;
        }

        [RelayCommand]
        private void MoveMangaToFolder(FolderViewModel? folder)
        {
            // Uses the item stored by SetContextItem and refreshes the list and counts, since the
            // item may leave the selected folder.
            if (folder is null || ContextMenuItem is null) return;
            _folderService.AssignMangaToFolder(ContextMenuItem.SourceId, ContextMenuItem.MangaId, folder.Id);
            ApplyFolderFilter();
            UpdateFolderCounts();
        }
    }
}
