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
