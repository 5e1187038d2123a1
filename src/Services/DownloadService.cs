using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using PDFtoImage;
using SkiaSharp;

namespace Tanuki.Services;

/// <summary>
/// Folders removed by a cleanup pass, alongside the number of manga scanned.
/// </summary>
public readonly record struct CleanupResult(int RemovedFolders, int ScannedMangas);

public sealed class LibraryEntry
{
    public required string SourceId { get; set; }
    public required string MangaId { get; set; }
    public List<string> ChapterIds { get; set; } = [];
    public int ChapterCount { get; set; }
    public DateTime DownloadedAt { get; set; }
}

public sealed class ChapterMeta
{
    /// <summary>
    /// Double, so fractional chapter numbers such as 10.5 fit.
    /// </summary>
    public double ChapterNumber { get; set; }
    public double? VolumeNumber { get; set; }
    public int PageCount { get; set; }
}

public sealed class ChapterDownloadResult
{
    public required string ChapterId { get; init; }
    public double ChapterNumber { get; init; }
    public bool Success { get; init; }
    public bool Skipped { get; init; }
    public string? Error { get; init; }
}

public readonly record struct DownloadBatchProgress(
    int Completed,
    int Total,
    string ChapterId,
    double ChapterNumber,
    bool Ok);

public sealed class DownloadIncompleteException : Exception
{
    public int Failed { get; }
    public int Total { get; }
}

public sealed class MangaInfoCache
{
    /// <summary>
    /// Title starts empty rather than null; CoverUrl may stay null.
    /// </summary>
    public string Title { get; set; } = "";
    public string? CoverUrl { get; set; }
}

/// <summary>
/// The library on disk under AppPaths.DataRoot/downloads: one folder per source and series, one per
/// chapter. (Skeleton: issue 3 writes the bodies.)
/// </summary>
public sealed class DownloadService
{
    private readonly HttpClient _http;

    public DownloadService(HttpClient http) => _http = http;

    public string DownloadsRoot => Path.Combine(AppPaths.DataRoot, "downloads");

    public Task<List<ChapterDownloadResult>> DownloadChaptersAsync(string sourceId, string mangaId,
        IReadOnlyList<Tanuki.Models.Chapter> chapters, Func<string, CancellationToken, Task<Tanuki.Models.ChapterDetails>> getDetails,
        string? title = null, string? coverUrl = null, string? referer = null,
        IProgress<DownloadBatchProgress>? progress = null, CancellationToken ct = default) => throw new NotImplementedException();

    public List<LibraryEntry> GetLibraryEntries() => throw new NotImplementedException();
    public List<string> GetDownloadedChapters(string sourceId, string mangaId) => throw new NotImplementedException();
    public bool IsChapterDownloaded(string sourceId, string mangaId, string chapterId) => throw new NotImplementedException();
    public List<string> GetLocalPages(string sourceId, string mangaId, string chapterId) => throw new NotImplementedException();
    public string? GetLocalEpub(string sourceId, string mangaId, string chapterId) => throw new NotImplementedException();
    public bool HasChapterMeta(string sourceId, string mangaId, string chapterId) => throw new NotImplementedException();
    public ChapterMeta? GetChapterMeta(string sourceId, string mangaId, string chapterId) => throw new NotImplementedException();
    public void SaveChapterMeta(string sourceId, string mangaId, string chapterId, double chapterNumber, double? volumeNumber, int pageCount) => throw new NotImplementedException();
    public MangaInfoCache? GetCachedMangaInfo(string sourceId, string mangaId) => throw new NotImplementedException();
    public void SaveMangaInfoCache(string sourceId, string mangaId, string title, string? coverUrl) => throw new NotImplementedException();
    public string GetCoverCachePath(string sourceId, string mangaId) => throw new NotImplementedException();
    public void RemoveManga(string sourceId, string mangaId) => throw new NotImplementedException();
    public Task<(string MangaId, int Added)> ImportFilesAsync(IReadOnlyList<string> paths, IProgress<double> progress) => throw new NotImplementedException();
    public Task<(string MangaId, int Added)> ImportMangaFromFolderAsync(string folder, IProgress<double> progress) => throw new NotImplementedException();
    public Task<int> AppendChaptersFromFolderAsync(string sourceId, string mangaId, string folder, IProgress<double> progress) => throw new NotImplementedException();
    public Task<CleanupResult> CleanupDuplicateChaptersAsync() => throw new NotImplementedException();
}
