using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using PDFtoImage;
using SharpCompress.Readers;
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
/// chapter. Ids become folder names by percent-encoding the characters a file name can't hold (see
/// Safe), so the real ids are read back from the names. A series folder holds info.json
/// (MangaInfoCache) and cover.jpg; a chapter folder holds meta.json (ChapterMeta) and the page
/// images 0001.ext, 0002.ext, ..., or book.epub, or audio.ext. Folders starting with "." are the
/// service's own work folders: a chapter is built in one and moved into place when complete.
/// </summary>
public sealed class DownloadService
{
    private const string LocalSource = "local";
    private static readonly string[] ImageExts = [".jpg", ".jpeg", ".png", ".gif", ".webp", ".bmp", ".avif"];
    private static readonly string[] BookExts = [".cbz", ".zip", ".cbr", ".rar", ".epub", ".pdf"];

    private readonly HttpClient _http;

    public DownloadService(HttpClient http) => _http = http;

    public string DownloadsRoot => Path.Combine(AppPaths.DataRoot, "downloads");

    /// <summary>
    /// Chapters already on disk come back as Skipped (and Success). A failed chapter gets an Error
    /// and leaves nothing behind; cancelling throws. Title and cover are saved once a chapter of the
    /// series is on disk, and only when a title is given.
    /// </summary>
    public async Task<List<ChapterDownloadResult>> DownloadChaptersAsync(string sourceId, string mangaId,
        IReadOnlyList<Tanuki.Models.Chapter> chapters, Func<string, CancellationToken, Task<Tanuki.Models.ChapterDetails>> getDetails,
        string? title = null, string? coverUrl = null, string? referer = null,
        IProgress<DownloadBatchProgress>? progress = null, CancellationToken ct = default)
    {
        // Off the UI thread from here, so that each progress report reaches the caller before the
        // method's completion does.
        await Task.CompletedTask.ConfigureAwait(ConfigureAwaitOptions.ForceYielding);
        var results = new List<ChapterDownloadResult>();
        foreach (var ch in chapters)
        {
            ChapterDownloadResult result;
            if (IsChapterDownloaded(sourceId, mangaId, ch.Id))
                result = new() { ChapterId = ch.Id, ChapterNumber = ch.ChapterNumber, Success = true, Skipped = true };
            else
            {
                var tmp = WorkDir();
                try
                {
                    var details = await getDetails(ch.Id, ct);
                    var pages = await StoreChapterAsync(details, tmp, referer, ct);
                    WriteJson(Path.Combine(tmp, "meta.json"), new ChapterMeta { ChapterNumber = ch.ChapterNumber, VolumeNumber = ch.VolumeNumber, PageCount = pages });
                    Directory.CreateDirectory(SeriesDir(sourceId, mangaId));
                    Directory.Move(tmp, ChapterDir(sourceId, mangaId, ch.Id));
                    result = new() { ChapterId = ch.Id, ChapterNumber = ch.ChapterNumber, Success = true };
                }
                catch (Exception ex) when (!ct.IsCancellationRequested)
                {
                    result = new() { ChapterId = ch.Id, ChapterNumber = ch.ChapterNumber, Error = ex.Message };
                }
                finally
                {
                    if (Directory.Exists(tmp)) Directory.Delete(tmp, true);
                }
            }
            results.Add(result);
            progress?.Report(new(results.Count, chapters.Count, ch.Id, ch.ChapterNumber, result.Success && !result.Skipped));
        }

        if (title is not null && Directory.Exists(SeriesDir(sourceId, mangaId)))
        {
            SaveMangaInfoCache(sourceId, mangaId, title, coverUrl);
            var cover = GetCoverCachePath(sourceId, mangaId);
            if (!string.IsNullOrEmpty(coverUrl) && !File.Exists(cover))
            {
                // The cover is best effort: a failed fetch leaves no file, and the library fetches it later.
                try { await FetchAsync(coverUrl, cover, referer, ct); }
                catch { File.Delete(cover); }
            }
        }
        return results;
    }

    /// <summary>
    /// Pages are fetched four at a time with the Referer; an EpubUrl file is stored by its kind
    /// (StoreFile); an AudioUrl file is kept as audio.ext. Returns the page count (0 for a book or
    /// audio file).
    /// </summary>
    private async Task<int> StoreChapterAsync(Tanuki.Models.ChapterDetails details, string dir, string? referer, CancellationToken ct)
    {
        var pages = details.Pages;
        if (pages.Count > 0)
        {
            await Parallel.ForEachAsync(Enumerable.Range(0, pages.Count), new ParallelOptions { MaxDegreeOfParallelism = 4, CancellationToken = ct },
                async (i, t) => await FetchAsync(pages[i], Path.Combine(dir, $"{i + 1:D4}{UrlExt(pages[i], ImageExts, ".jpg")}"), referer, t));
            return pages.Count;
        }
        if (details.EpubUrl is { } fileUrl)
        {
            var file = Path.Combine(dir, "download" + UrlExt(fileUrl, BookExts, ""));
            await FetchAsync(fileUrl, file, referer, ct);
            var count = await Task.Run(() => StoreFile(file, dir), ct);
            File.Delete(file);
            return count;
        }
        if (details.AudioUrl is { } audioUrl)
        {
            var ext = Path.GetExtension(new Uri(audioUrl).AbsolutePath).ToLowerInvariant();
            await FetchAsync(audioUrl, Path.Combine(dir, "audio" + (ext.Length is > 1 and <= 5 ? ext : ".mp3")), referer, ct);
            return 0;
        }
        throw new InvalidDataException("The chapter has no pages or file to download.");
    }

    private async Task FetchAsync(string url, string path, string? referer, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        if (Uri.TryCreate(referer, UriKind.Absolute, out var refererUri)) request.Headers.Referrer = refererUri;
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        await using var fs = File.Create(path);
        await response.Content.CopyToAsync(fs, ct);
    }

    private static string UrlExt(string url, string[] known, string fallback)
    {
        var ext = Uri.TryCreate(url, UriKind.Absolute, out var uri) ? Path.GetExtension(uri.AbsolutePath).ToLowerInvariant() : "";
        return known.Contains(ext) ? ext : fallback;
    }

    /// <summary>
    /// Stores a book or archive file in a chapter folder, by its content: a zip that is an EPUB
    /// (".epub", or a "mimetype" entry of application/epub+zip) is kept as book.epub; another zip
    /// (CBZ) or a RAR (CBR) is unpacked to its page images; a PDF is rendered to PNG pages. Anything
    /// else is an error. Returns the page count (0 for an EPUB).
    /// </summary>
    private static int StoreFile(string file, string dir)
    {
        var head = new byte[4];
        using (var fs = File.OpenRead(file)) fs.ReadAtLeast(head, 4, throwOnEndOfStream: false);
        var magic = System.Text.Encoding.ASCII.GetString(head);
        if (magic.StartsWith("PK") && (Path.GetExtension(file).Equals(".epub", StringComparison.OrdinalIgnoreCase) || IsEpub(file)))
        {
            File.Copy(file, Path.Combine(dir, "book.epub"));
            return 0;
        }
        if (magic.StartsWith("PK") || magic == "Rar!") return Unpack(file, dir);
        if (magic == "%PDF") return RenderPdf(file, dir);
        throw new InvalidDataException($"{Path.GetFileName(file)} is not a comic archive, EPUB or PDF.");
    }

    private static bool IsEpub(string file)
    {
        using var zip = ZipFile.OpenRead(file);
        if (zip.GetEntry("mimetype") is not { } entry) return false;
        using var reader = new StreamReader(entry.Open());
        return reader.ReadToEnd().Trim() == "application/epub+zip";
    }

    /// <summary>
    /// SharpCompress's forward-only reader takes both zip and RAR (solid ones too); image entries are
    /// written out, then numbered in the natural order of their names.
    /// </summary>
    private static int Unpack(string file, string dir)
    {
        var found = new List<(string Name, string Path)>();
        using (var reader = ReaderFactory.Open(file))
            while (reader.MoveToNextEntry())
            {
                var key = reader.Entry.Key ?? "";
                if (reader.Entry.IsDirectory || !IsImage(key) || key.Contains("__MACOSX")) continue;
                var path = Path.Combine(dir, "entry" + found.Count);
                using (var fs = File.Create(path)) reader.WriteEntryTo(fs);
                found.Add((key, path));
            }
        return Number(found.OrderBy(f => NaturalKey(f.Name), StringComparer.OrdinalIgnoreCase), dir, move: true);
    }

    private static int RenderPdf(string file, string dir)
    {
        int n = 0;
        foreach (var bitmap in Conversion.ToImages(File.ReadAllBytes(file), options: new PDFtoImage.RenderOptions(Dpi: 150)))
            using (bitmap)
            using (var png = bitmap.Encode(SKEncodedImageFormat.Png, 100))
            using (var fs = File.Create(Path.Combine(dir, $"{++n:D4}.png")))
                png.SaveTo(fs);
        return n > 0 ? n : throw new InvalidDataException($"{Path.GetFileName(file)} has no pages.");
    }

    /// <summary>
    /// Moves or copies the images, in the order given, to 0001.ext, 0002.ext, ... in the folder.
    /// </summary>
    private static int Number(IEnumerable<(string Name, string Path)> images, string dir, bool move)
    {
        int n = 0;
        foreach (var (name, path) in images)
        {
            var dest = Path.Combine(dir, $"{++n:D4}{Path.GetExtension(name).ToLowerInvariant()}");
            if (move) File.Move(path, dest); else File.Copy(path, dest);
        }
        return n > 0 ? n : throw new InvalidDataException("No page images found.");
    }

    private static bool IsImage(string path) => ImageExts.Contains(Path.GetExtension(path).ToLowerInvariant());

    // "Chapter 2" sorts before "Chapter 10": digit runs are padded for the comparison.
    private static string NaturalKey(string name) => Regex.Replace(name, @"\d+", m => m.Value.PadLeft(12, '0'));

    public List<LibraryEntry> GetLibraryEntries()
    {
        var entries = new List<LibraryEntry>();
        foreach (var sourceDir in Subdirs(DownloadsRoot))
            foreach (var seriesDir in Subdirs(sourceDir))
            {
                var (sourceId, mangaId) = (Real(sourceDir), Real(seriesDir));
                var ids = GetDownloadedChapters(sourceId, mangaId);
                if (ids.Count > 0)
                    entries.Add(new LibraryEntry { SourceId = sourceId, MangaId = mangaId, ChapterIds = ids, ChapterCount = ids.Count, DownloadedAt = Directory.GetLastWriteTime(seriesDir) });
            }
        return entries;
    }

    /// <summary>
    /// Ordered by the chapter number of ChapterMeta; chapters without one come last, by name.
    /// </summary>
    public List<string> GetDownloadedChapters(string sourceId, string mangaId) =>
        Subdirs(SeriesDir(sourceId, mangaId)).Select(Real)
            .OrderBy(id => GetChapterMeta(sourceId, mangaId, id)?.ChapterNumber ?? double.MaxValue)
            .ThenBy(NaturalKey, StringComparer.OrdinalIgnoreCase).ToList();

    public bool IsChapterDownloaded(string sourceId, string mangaId, string chapterId) => Directory.Exists(ChapterDir(sourceId, mangaId, chapterId));

    public List<string> GetLocalPages(string sourceId, string mangaId, string chapterId)
    {
        var dir = ChapterDir(sourceId, mangaId, chapterId);
        // An audio chapter lists its one track (audio.ext), which the reader plays.
        return Directory.Exists(dir) ? Directory.EnumerateFiles(dir).Where(f => IsImage(f) || Path.GetFileNameWithoutExtension(f) == "audio")
            .Order(StringComparer.Ordinal).ToList() : [];
    }

    public string? GetLocalEpub(string sourceId, string mangaId, string chapterId)
    {
        var dir = ChapterDir(sourceId, mangaId, chapterId);
        return Directory.Exists(dir) ? Directory.EnumerateFiles(dir, "*.epub").FirstOrDefault() : null;
    }

    public bool HasChapterMeta(string sourceId, string mangaId, string chapterId) => File.Exists(Path.Combine(ChapterDir(sourceId, mangaId, chapterId), "meta.json"));

    public ChapterMeta? GetChapterMeta(string sourceId, string mangaId, string chapterId) => ReadJson<ChapterMeta>(Path.Combine(ChapterDir(sourceId, mangaId, chapterId), "meta.json"));

    /// <summary>
    /// Only for a chapter on disk; a page count of 0 keeps the count of the pages stored.
    /// </summary>
    public void SaveChapterMeta(string sourceId, string mangaId, string chapterId, double chapterNumber, double? volumeNumber, int pageCount)
    {
        var dir = ChapterDir(sourceId, mangaId, chapterId);
        if (!Directory.Exists(dir)) return;
        if (pageCount <= 0) pageCount = GetLocalPages(sourceId, mangaId, chapterId).Count;
        WriteJson(Path.Combine(dir, "meta.json"), new ChapterMeta { ChapterNumber = chapterNumber, VolumeNumber = volumeNumber, PageCount = pageCount });
    }

    public MangaInfoCache? GetCachedMangaInfo(string sourceId, string mangaId) => ReadJson<MangaInfoCache>(Path.Combine(SeriesDir(sourceId, mangaId), "info.json"));

    public void SaveMangaInfoCache(string sourceId, string mangaId, string title, string? coverUrl)
    {
        Directory.CreateDirectory(SeriesDir(sourceId, mangaId));
        WriteJson(Path.Combine(SeriesDir(sourceId, mangaId), "info.json"), new MangaInfoCache { Title = title, CoverUrl = coverUrl });
    }

    public string GetCoverCachePath(string sourceId, string mangaId) => Path.Combine(SeriesDir(sourceId, mangaId), "cover.jpg");

    public void RemoveManga(string sourceId, string mangaId)
    {
        var dir = SeriesDir(sourceId, mangaId);
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
    }

    /// <summary>
    /// One new series in the source "local", titled after the file (or, for several files, their
    /// folder): a chapter per archive or book, the loose images as one chapter.
    /// </summary>
    public Task<(string MangaId, int Added)> ImportFilesAsync(IReadOnlyList<string> paths, IProgress<double> progress) => Task.Run(() =>
    {
        var title = paths.Count == 1 ? Path.GetFileNameWithoutExtension(paths[0]) : Path.GetFileName(Path.GetDirectoryName(Path.GetFullPath(paths[0]))) ?? "";
        title = title.Length > 0 ? title : "Imported";
        return ImportSeries(title, Units(paths, [], title), progress);
    });

    /// <summary>
    /// The folder's chapter subfolders (of images), archives and books, and its loose images as one
    /// chapter, as one new series in "local" titled after the folder.
    /// </summary>
    public Task<(string MangaId, int Added)> ImportMangaFromFolderAsync(string folder, IProgress<double> progress) => Task.Run(() =>
    {
        var title = Path.GetFileName(Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)));
        return ImportSeries(title, FolderUnits(folder, title), progress);
    });

    /// <summary>
    /// Adds the folder's chapters that the series doesn't have yet (by name), numbered after its last one.
    /// </summary>
    public Task<int> AppendChaptersFromFolderAsync(string sourceId, string mangaId, string folder, IProgress<double> progress) =>
        Task.Run(() => AddChapters(sourceId, mangaId, FolderUnits(folder, Path.GetFileName(Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)))), progress));

    /// <summary>
    /// Per series, chapters sharing a chapter number keep the one with the most pages (then the most
    /// bytes); the others' folders are removed.
    /// </summary>
    public Task<CleanupResult> CleanupDuplicateChaptersAsync() => Task.Run(() =>
    {
        int removed = 0, scanned = 0;
        foreach (var e in GetLibraryEntries())
        {
            scanned++;
            var groups = e.ChapterIds.Select(id => (Id: id, Meta: GetChapterMeta(e.SourceId, e.MangaId, id)))
                .Where(c => c.Meta is not null).GroupBy(c => c.Meta!.ChapterNumber).Where(g => g.Count() > 1);
            foreach (var g in groups)
                foreach (var (id, _) in g.OrderByDescending(c => Fullness(e.SourceId, e.MangaId, c.Id)).Skip(1))
                {
                    Directory.Delete(ChapterDir(e.SourceId, e.MangaId, id), true);
                    removed++;
                }
        }
        return new CleanupResult(removed, scanned);
    });

    private (int Pages, long Bytes) Fullness(string sourceId, string mangaId, string chapterId) =>
        (GetLocalPages(sourceId, mangaId, chapterId).Count,
         Directory.EnumerateFiles(ChapterDir(sourceId, mangaId, chapterId)).Sum(f => new FileInfo(f).Length));

    private sealed record ImportUnit(string Id, List<string> Files);

    private static List<ImportUnit> Units(IEnumerable<string> files, IEnumerable<string> subfolders, string looseName)
    {
        var units = files.Where(f => !IsImage(f)).Select(f => new ImportUnit(Path.GetFileNameWithoutExtension(f), [f])).ToList();
        units.AddRange(subfolders.Select(d => new ImportUnit(Path.GetFileName(d), Directory.EnumerateFiles(d).Where(IsImage).ToList())).Where(u => u.Files.Count > 0));
        var loose = files.Where(IsImage).ToList();
        if (loose.Count > 0) units.Add(new ImportUnit(looseName, loose));
        // A book or archive whose name stem another chapter of the import has (x.cbz and x.zip) keeps its whole file name.
        units = units.Select(u => units.Count(o => o.Id == u.Id) > 1 && u.Files is [var f] && !IsImage(f) ? u with { Id = Path.GetFileName(f) } : u).ToList();
        return units.OrderBy(u => NaturalKey(u.Id), StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static List<ImportUnit> FolderUnits(string folder, string looseName) =>
        Units(Directory.EnumerateFiles(folder).Where(f => IsImage(f) || BookExts.Contains(Path.GetExtension(f).ToLowerInvariant())),
            Directory.EnumerateDirectories(folder), looseName);

    private (string MangaId, int Added) ImportSeries(string title, List<ImportUnit> units, IProgress<double> progress)
    {
        if (units.Count == 0) throw new InvalidDataException("Nothing to import: no archives, books or images found.");
        var mangaId = title;
        for (int n = 2; Directory.Exists(SeriesDir(LocalSource, mangaId)); n++) mangaId = $"{title} ({n})";
        var added = AddChapters(LocalSource, mangaId, units, progress);
        SaveMangaInfoCache(LocalSource, mangaId, title, null);
        // The first page of the first chapter becomes the cover; a series of EPUBs has none.
        var first = GetDownloadedChapters(LocalSource, mangaId).Select(c => GetLocalPages(LocalSource, mangaId, c).FirstOrDefault()).FirstOrDefault(p => p is not null);
        if (first is not null) File.Copy(first, GetCoverCachePath(LocalSource, mangaId), true);
        return (mangaId, added);
    }

    /// <summary>
    /// Every chapter is built in a work folder first and the lot moved into the series only when all
    /// were read, so a file that can't be read throws and leaves the series as it was.
    /// </summary>
    private int AddChapters(string sourceId, string mangaId, List<ImportUnit> units, IProgress<double> progress)
    {
        var taken = GetDownloadedChapters(sourceId, mangaId).ToHashSet();
        var next = taken.Select(id => GetChapterMeta(sourceId, mangaId, id)?.ChapterNumber ?? 0).DefaultIfEmpty(0).Max() + 1;
        units = units.Where(u => taken.Add(u.Id)).ToList();
        var tmp = WorkDir();
        try
        {
            for (int i = 0; i < units.Count; i++)
            {
                var dir = Directory.CreateDirectory(Path.Combine(tmp, i.ToString())).FullName;
                var files = units[i].Files;
                var pages = files is [var book] && !IsImage(book)
                    ? StoreFile(book, dir)
                    : Number(files.OrderBy(NaturalKey, StringComparer.OrdinalIgnoreCase).Select(f => (f, f)), dir, move: false);
                WriteJson(Path.Combine(dir, "meta.json"), new ChapterMeta { ChapterNumber = next + i, PageCount = pages });
                progress.Report((i + 1.0) / units.Count);
            }
            if (units.Count > 0) Directory.CreateDirectory(SeriesDir(sourceId, mangaId));
            for (int i = 0; i < units.Count; i++)
                Directory.Move(Path.Combine(tmp, i.ToString()), ChapterDir(sourceId, mangaId, units[i].Id));
            return units.Count;
        }
        finally
        {
            if (Directory.Exists(tmp)) Directory.Delete(tmp, true);
        }
    }

    private string SeriesDir(string sourceId, string mangaId) => Path.Combine(DownloadsRoot, Safe(sourceId), Safe(mangaId));

    private string ChapterDir(string sourceId, string mangaId, string chapterId) => Path.Combine(SeriesDir(sourceId, mangaId), Safe(chapterId));

    private string WorkDir() => Directory.CreateDirectory(Path.Combine(DownloadsRoot, ".work-" + Guid.NewGuid().ToString("N"))).FullName;

    private static IEnumerable<string> Subdirs(string dir) =>
        Directory.Exists(dir) ? Directory.EnumerateDirectories(dir).Where(d => !Path.GetFileName(d).StartsWith('.')) : [];

    /// <summary>
    /// A reversible folder name for an id: "%", the characters file names can't hold, control
    /// characters and a leading or trailing dot or space become %XX ("/books/OL123M" gives
    /// "%2Fbooks%2FOL123M"). So no name starts with ".", and Real gives the id back.
    /// </summary>
    private static string Safe(string id) => string.Concat(id.Select((c, i) =>
        c < 32 || "%/\\:*?\"<>|".Contains(c) || ((i == 0 || i == id.Length - 1) && c is '.' or ' ') ? $"%{(int)c:X2}" : c.ToString()));

    private static string Real(string dir) => Uri.UnescapeDataString(Path.GetFileName(dir));

    private static T? ReadJson<T>(string path) where T : class
    {
        try { return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path)) : null; }
        catch { return null; }
    }

    private static void WriteJson<T>(string path, T value) => File.WriteAllText(path, JsonSerializer.Serialize(value));
}
