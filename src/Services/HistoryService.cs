/*
 * Keeps a newest-first list of reading positions, one entry per source, manga and chapter, capped
 * at 200 and written to history.json under AppPaths.DataRoot after each change. Because Record
 * puts the latest read at index 0, GetLastRead returns the first match for a manga as its most
 * recent chapter.
 */
namespace Tanuki.Services;

public sealed class HistoryEntry
{
    public string SourceId { get; set; } = "";
    public string MangaId { get; set; } = "";
    public string ChapterId { get; set; } = "";
    public string MangaTitle { get; set; } = "";
    public string ChapterLabel { get; set; } = "";
    public int PageNumber { get; set; }
    public int TotalPages { get; set; }
    public double ScrollOffset { get; set; }
    public DateTime ReadAt { get; set; }
}

public sealed class HistoryService
{
    private readonly string _filePath;
    private List<HistoryEntry> _entries = new();

    public IReadOnlyList<HistoryEntry> Entries => _entries;

    public HistoryService()
    {
        var dir = AppPaths.DataRoot;
        Directory.CreateDirectory(dir);
        _filePath = Path.Combine(dir, "history.json");
        Load();
    }

    public void Record(string sourceId, string mangaId, string chapterId, string mangaTitle, string chapterLabel,
        int pageNumber = 0, int totalPages = 0, double scrollOffset = 0)
    {
        // Remove any existing entry for this exact chapter
        _entries.RemoveAll(e => e.SourceId == sourceId && e.MangaId == mangaId && e.ChapterId == chapterId);
        // Removing the old entry first keeps one entry per chapter and moves a re-read chapter to
        // the front. One entry is added per call, so the cap drops only the oldest: 200 entries
        // plus a new chapter gives 201, and the last is discarded. ReadAt is stored in UTC.
        _entries.Insert(0, new HistoryEntry
        {
            SourceId = sourceId,
            MangaId = mangaId,
            ChapterId = chapterId,
            MangaTitle = mangaTitle,
            ChapterLabel = chapterLabel,
            PageNumber = pageNumber,
            TotalPages = totalPages,
            ScrollOffset = scrollOffset,
            ReadAt = DateTime.UtcNow
        });

        // Cap at 200 entries
        if (_entries.Count > 200)
            _entries = _entries.Take(200).ToList();

        Save();
    }

    public HistoryEntry? GetLastRead(string sourceId, string mangaId)
    {
        return _entries.FirstOrDefault(e => e.SourceId == sourceId && e.MangaId == mangaId);
    }

    public void Delete(string sourceId, string mangaId, string chapterId)
    {
        _entries.RemoveAll(e => e.SourceId == sourceId && e.MangaId == mangaId && e.ChapterId == chapterId);
        Save();
    }

    public void ClearAll()
    {
        _entries.Clear();
        Save();
    }

    public void RemoveWhere(Predicate<HistoryEntry> match)
    {
        // Saves only when at least one entry matched, so a predicate matching nothing causes no
        // rewrite.
        if (_entries.RemoveAll(match) > 0)
            Save();
    }

    private void Load()
    {
        try
        {
            if (File.Exists(_filePath))
            {
                var json = File.ReadAllText(_filePath);
                _entries = System.Text.Json.JsonSerializer.Deserialize<List<HistoryEntry>>(json) ?? new();
            }
        }
        catch { _entries = new(); }
    }

    /// <summary>
    /// Write failures are swallowed, so memory can stay newer than the file until a later Save
    /// succeeds.
    /// </summary>
    private void Save()
    {
        try
        {
            var json = System.Text.Json.JsonSerializer.Serialize(_entries,
                new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(_filePath, json);
        }
        catch { }
    }
}
