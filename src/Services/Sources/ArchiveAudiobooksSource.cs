/*
 * Exposes the Internet Archive's audiobook and poetry collection through the IMangaSource
 * interface. Search, genre filters, homepage rows and "view more" pages all build
 * advancedsearch.php URLs with BuildSearchUrl, fetch them with GetJsonAsync and turn the returned
 * docs into items with ParseSearchDocs. Paging passes the next page number back as the result
 * metadata. Item details and the track list both read the item's metadata through
 * ArchiveMetadataCache, and each track's chapter id is its file name, which GetChapterDetailsAsync
 * turns into a download URL. The homepage starts four searches at once and drops any row whose
 * request fails.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using Tanuki.Models;
using Tanuki.Services.Extensions;

namespace Tanuki.Services.Sources;

public sealed class ArchiveAudiobooksSource : IMangaSource
{
    private readonly HttpClient _http;
    private const string BaseUrl = "https://archive.org";
    /// <summary>
    /// Every query ends with this clause, so results stay limited to audio items in this
    /// collection; title and subject clauses are joined to it with AND.
    /// </summary>
    private const string BaseFilter = "mediatype:audio AND collection:(audio_bookspoetry)";
    /// <summary>
    /// Builds "&amp;fl[]=identifier&amp;fl[]=title&amp;…" so searches return only these fields, and
    /// ParseSearchDocs reads identifier, title and creator from them.
    /// </summary>
    private static readonly string FieldParams = string.Join("", new[]
    {
        "identifier", "title", "creator", "description", "subject", "downloads", "date"
    }.Select(f => $"&fl[]={f}"));

    public SourceInfo Info { get; } = new()
    {
        Id = "archive-audiobooks",
        Name = "Archive Audiobooks",
        Version = "1.0.0",
        Author = "Tanuki",
        Description = "Hundreds of thousands of free audiobooks from the Internet Archive",
        WebsiteBaseUrl = BaseUrl,
        Intents = SourceIntents.HomepageSections | SourceIntents.AudiobookTracks,
        ContentType = SourceContentType.Audiobook
    };

    public ArchiveAudiobooksSource(HttpClient http) { _http = http; }

    public async Task<SourceManga> GetMangaDetailsAsync(string mangaId)
    {
        var el = await ArchiveMetadataCache.GetAsync(_http, mangaId);
        // GetProperty throws if the cached JSON has no "metadata" object.
        var metadata = el.GetProperty("metadata");
        string title = GetStringOrFirst(metadata, "title") ?? "Unknown";
        string? author = GetStringOrFirst(metadata, "creator");
        string? description = GetStringOrFirst(metadata, "description");
        string? date = GetStringOrFirst(metadata, "date");
        string? runtime = GetStringOrFirst(metadata, "runtime");
        // The cover URL is built from the identifier alone and is never checked against the
        // metadata.
        string? image = $"{BaseUrl}/services/img/{mangaId}";

        var tags = new List<Tag>();
        // Subjects arrive either as an array or as one semicolon-separated string: "Fiction;
        // Mystery" becomes two tags, "Fiction" and "Mystery", with empty pieces dropped and
        // duplicates kept.
        if (metadata.TryGetProperty("subject", out var subjArr))
        {
            if (subjArr.ValueKind == JsonValueKind.Array)
                foreach (var s in subjArr.EnumerateArray())
                {
                    string? val = s.GetString();
                    if (!string.IsNullOrEmpty(val)) tags.Add(new Tag { Id = val, Label = val });
                }
            else if (subjArr.ValueKind == JsonValueKind.String)
            {
                string? val = subjArr.GetString();
                if (!string.IsNullOrEmpty(val))
                    foreach (var v in val.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                        tags.Add(new Tag { Id = v, Label = v });
            }
        }

        // Strips anything shaped like an HTML tag; entities such as &amp; are left as they are.
        if (!string.IsNullOrEmpty(description))
            description = Regex.Replace(description, "<[^>]+>", "");

        string duration = "";
        if (!string.IsNullOrEmpty(runtime)) duration += $"Duration: {runtime}";
        // With runtime "5:30:00" and date "1900" this builds "Duration: 5:30:00 · Published:
        // 1900", and the separator appears only when both parts are present.
        if (!string.IsNullOrEmpty(date)) duration += $"{(duration.Length > 0 ? " · " : "")}Published: {date}";
        if (duration.Length > 0)
            description = duration + "\n\n" + description;

        return new SourceManga
        {
            Id = mangaId,
            MangaInfo = new MangaInfo
            {
                Title = title, Author = author,
                Description = description?.Trim(),
                Image = image, Status = MangaStatus.Completed, Tags = tags
            }
        };
    }

    public async Task<List<Chapter>> GetChaptersAsync(string mangaId)
    {
        var el = await ArchiveMetadataCache.GetAsync(_http, mangaId);
        var chapters = new List<Chapter>();

        // An item with no "files" property yields an empty chapter list; a "files" value that
        // isn't an array makes EnumerateArray throw.
        if (el.TryGetProperty("files", out var filesArr))
        {
            // Deduplicate by logical name, preferring direct MP3 over derived Ogg
            var entries = new Dictionary<string, (string FileName, string? Title, double? Duration, int Priority)>(
                StringComparer.OrdinalIgnoreCase);

            foreach (var f in filesArr.EnumerateArray())
            {
                string? fileName = f.TryGetProperty("name", out var n) ? n.GetString() : null;
                if (string.IsNullOrEmpty(fileName)) continue;

                string? format = f.TryGetProperty("format", out var fmt) ? fmt.GetString() : null;
                // A file counts as audio by its extension or by its format text, so a file with no
                // audio extension but a format naming MP3 or Ogg Vorbis is still included.
                bool isAudio = fileName.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase)
                    || fileName.EndsWith(".ogg", StringComparison.OrdinalIgnoreCase)
                    || fileName.EndsWith(".m4a", StringComparison.OrdinalIgnoreCase)
                    || format?.Contains("MP3", StringComparison.OrdinalIgnoreCase) == true
                    || format?.Contains("Ogg Vorbis", StringComparison.OrdinalIgnoreCase) == true;
                if (!isAudio) continue;

                // Lower wins: .mp3 is 0, .m4a is 1, and everything else (.ogg or format-only
                // matches) is 2.
                int priority = fileName.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase) ? 0
                    : fileName.EndsWith(".m4a", StringComparison.OrdinalIgnoreCase) ? 1 : 2;

                string? typeStr = f.TryGetProperty("title", out var t) ? t.GetString() : null;
                double? durationSec = null;
                // Length may be a JSON string or a number; a string that doesn't parse as an
                // invariant-culture float leaves the duration null.
                if (f.TryGetProperty("length", out var lenEl))
                {
                    if (lenEl.ValueKind == JsonValueKind.String && double.TryParse(lenEl.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed))
                        durationSec = parsed;
                    else if (lenEl.ValueKind == JsonValueKind.Number)
                        durationSec = lenEl.GetDouble();
                }

                // For example, "part01.mp3" and "part01.ogg" both map to "part01", so the mp3
                // replaces the ogg whichever comes first. The folder stays in the key, so
                // "disc1/part01.mp3" and "disc2/part01.mp3" are two tracks.
                string logicalKey = Path.ChangeExtension(fileName, null);
                if (entries.TryGetValue(logicalKey, out var existing))
                {
                    // Equal priorities keep the file seen first.
                    if (priority < existing.Priority)
                        entries[logicalKey] = (fileName, typeStr, durationSec, priority);
                }
                else
                {
                    entries[logicalKey] = (fileName, typeStr, durationSec, priority);
                }
            }

            // Ordinal, case-insensitive sorting on the full path means "part10.mp3" comes before
            // "part2.mp3", and tracks in "disc1/" come before those in "disc2/".
            var ordered = entries.Values
                .Select(v => (v.FileName, v.Title, v.Duration))
                .OrderBy(v => v.FileName, StringComparer.OrdinalIgnoreCase).ToList();

            for (int idx = 0; idx < ordered.Count; idx++)
            {
                var (fileName, typeStr, durationSec) = ordered[idx];
                // The file's own title field wins; otherwise the name without folder or extension
                // is used.
                string name = typeStr ?? Path.GetFileNameWithoutExtension(fileName);
                if (durationSec.HasValue)
                {
                    var ts = TimeSpan.FromSeconds(durationSec.Value);
                    // For example, a length of 3725.4 seconds appends " (01:02:05)".
                    name += $" ({ts:hh\\:mm\\:ss})";
                }
                chapters.Add(new Chapter
                {
                    Id = fileName,
                    MangaId = mangaId,
                    ChapterNumber = idx + 1,
                    Name = name,
                    SortingIndex = idx
                });
            }
        }

        return chapters;
    }

    public Task<ChapterDetails> GetChapterDetailsAsync(string mangaId, string chapterId)
    {
        // EscapeDataString also escapes "/", so the chapter id "disc1/part01.mp3" becomes
        // "disc1%2Fpart01.mp3" in the URL.
        string audioUrl = $"{BaseUrl}/download/{mangaId}/{Uri.EscapeDataString(chapterId)}";
        return Task.FromResult(new ChapterDetails
        {
            Id = chapterId,
            MangaId = mangaId,
            AudioUrl = audioUrl
        });
    }

    public async Task<PagedResults> GetSearchResultsAsync(SearchRequest query, object? metadata = null)
    {
        // The first call passes no metadata and gets page 1; later calls pass back the page number
        // returned in PagedResults.Metadata.
        int page = metadata is int p ? p : 1;
        string searchFilter = BaseFilter;

        if (!string.IsNullOrWhiteSpace(query.Title))
            searchFilter = "(" + query.Title + ") AND " + searchFilter;

        foreach (var tag in query.IncludedTags)
        {
            // Only tags whose ids carry the "subject=" prefix from GetSearchTagsAsync are used;
            // Substring(8) removes that prefix, so "subject=science fiction" appends " AND
            // subject:(science fiction)". All other included tags are ignored.
            if (tag.Id.StartsWith("subject="))
                searchFilter += " AND subject:(" + tag.Id.Substring(8) + ")";
        }

        const int rows = 20;
        string url = BuildSearchUrl(searchFilter, rows, page, "downloads desc");

        var json = await GetJsonAsync(url);
        var responseEl = json.GetProperty("response");
        // GetInt32 throws if the response has no numFound.
        int numFound = responseEl.GetProperty("numFound").GetInt32();
        var items = ParseSearchDocs(responseEl);

        return new PagedResults
        {
            Results = items,
            Metadata = page * rows < numFound ? page + 1 : null
        };
    }

    public Task<List<TagSection>> GetSearchTagsAsync()
    {
        return Task.FromResult(new List<TagSection>
        {
            new TagSection
            {
                // Each tag id holds the "subject=" prefix that GetSearchResultsAsync looks for
                // before it adds the subject clause.
                Id = "subject",
                Label = "Genre",
                Tags = new List<Tag>
                {
                    new() { Id = "subject=fiction", Label = "Fiction" },
                    new() { Id = "subject=mystery", Label = "Mystery" },
                    new() { Id = "subject=science fiction", Label = "Science Fiction" },
                    new() { Id = "subject=fantasy", Label = "Fantasy" },
                    new() { Id = "subject=romance", Label = "Romance" },
                    new() { Id = "subject=horror", Label = "Horror" },
                    new() { Id = "subject=history", Label = "History" },
                    new() { Id = "subject=biography", Label = "Biography" },
                    new() { Id = "subject=poetry", Label = "Poetry" },
                    new() { Id = "subject=children", Label = "Children" },
                    new() { Id = "subject=philosophy", Label = "Philosophy" },
                    new() { Id = "subject=religion", Label = "Religion" },
                }
            }
        });
    }

    public async Task<List<HomeSection>> GetHomePageSectionsAsync()
    {
        ExtLog.Write("ArchiveAudiobooks: loading homepage (parallel)");
        var sw = System.Diagnostics.Stopwatch.StartNew();

        // All four requests start before any await, so they run at the same time. Each await below
        // has its own try, so one failed request leaves its value null and the other three rows
        // still load.
        var popularTask = GetJsonAsync(BuildSearchUrl(BaseFilter, 20, 1, "downloads desc"));
        var recentTask = GetJsonAsync(BuildSearchUrl(BaseFilter, 20, 1, "addeddate desc"));
        var fictionTask = GetJsonAsync(BuildSearchUrl("subject:(fiction) AND mediatype:audio AND collection:(audio_bookspoetry)", 20, 1, "downloads desc"));
        var scifiTask = GetJsonAsync(BuildSearchUrl("subject:(\"science fiction\") AND mediatype:audio AND collection:(audio_bookspoetry)", 20, 1, "downloads desc"));

        JsonElement? popular = null, recent = null, fiction = null, scifi = null;
        try { popular = await popularTask; } catch (Exception e) { ExtLog.Write($"ArchiveAudiobooks popular FAILED: {e.Message}"); }
        try { recent = await recentTask; } catch (Exception e) { ExtLog.Write($"ArchiveAudiobooks recent FAILED: {e.Message}"); }
        try { fiction = await fictionTask; } catch (Exception e) { ExtLog.Write($"ArchiveAudiobooks fiction FAILED: {e.Message}"); }
        try { scifi = await scifiTask; } catch (Exception e) { ExtLog.Write($"ArchiveAudiobooks scifi FAILED: {e.Message}"); }

        ExtLog.Write($"ArchiveAudiobooks: API calls done in {sw.ElapsedMilliseconds}ms");

        var sections = new List<HomeSection>();
        // Rows are added in this fixed order, and only the first uses the Featured layout;
        // AddSection leaves out rows that failed or came back empty.
        AddSection(sections, popular, "popular", "Most Popular", HomeSectionType.Featured);
        AddSection(sections, recent, "recent", "Recently Added");
        AddSection(sections, fiction, "fiction", "Fiction");
        AddSection(sections, scifi, "scifi", "Science Fiction");

        ExtLog.Write($"ArchiveAudiobooks: homepage done, {sections.Count} sections in {sw.ElapsedMilliseconds}ms");
        return sections;
    }

    public async Task<PagedResults> GetViewMoreItemsAsync(string sectionId, object? metadata = null)
    {
        int page = metadata is int p ? p : 1;
        // "popular" and any unknown id fall to the default, giving BaseFilter sorted by downloads,
        // the same query as the popular row on the homepage.
        string rowQuery = sectionId switch
        {
            "recent" => "",
            "fiction" => "subject:(fiction)",
            "scifi" => "subject:(\"science fiction\")",
            _ => "",
        };

        // Only "recent" sorts by date added; every other section sorts by download count, as on
        // the homepage.
        string sort = sectionId == "recent" ? "addeddate desc" : "downloads desc";

        string fullQuery = string.IsNullOrEmpty(rowQuery)
            ? BaseFilter
            : rowQuery + " AND mediatype:audio AND collection:(audio_bookspoetry)";

        var json = await GetJsonAsync(BuildSearchUrl(fullQuery, 20, page, sort));
        var responseEl = json.GetProperty("response");
        int numFound = responseEl.GetProperty("numFound").GetInt32();
        var items = ParseSearchDocs(responseEl);

        return new PagedResults
        {
            Results = items,
            Metadata = page * 20 < numFound ? page + 1 : null
        };
    }

    private string BuildSearchUrl(string query, int rows, int page, string sort)
    {
        // The query and sort are escaped, while FieldParams is appended as built. The page number
        // is 1-based, and rows sets the page size.
        return $"{BaseUrl}/advancedsearch.php?q={Uri.EscapeDataString(query)}{FieldParams}&sort[]={Uri.EscapeDataString(sort)}&output=json&rows={rows}&page={page}";
    }

    private async Task<JsonElement> GetJsonAsync(string url)
    {
        // The 20-second limit covers the request, reading the body and parsing the JSON together.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        using var response = await _http.GetAsync(url, cts.Token);
        // Any non-success status throws here; homepage rows catch this, but search and view-more
        // calls let it reach the caller.
        response.EnsureSuccessStatusCode();
        var stream = await response.Content.ReadAsStreamAsync(cts.Token);
        using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: cts.Token);
        // The document is disposed when the method returns, so the root is cloned to give the
        // caller an element that no longer depends on it.
        return doc.RootElement.Clone();
    }

    private static List<PartialSourceManga> ParseSearchDocs(JsonElement response)
    {
        var items = new List<PartialSourceManga>();
        // A response with no "docs" gives an empty list instead of an error.
        if (!response.TryGetProperty("docs", out var docs)) return items;

        foreach (var doc in docs.EnumerateArray())
        {
            string? id = doc.TryGetProperty("identifier", out var idEl) ? idEl.GetString() : null;
            // Docs without an identifier are skipped, since both the item id and the cover URL
            // need one.
            if (string.IsNullOrEmpty(id)) continue;

            string title = GetStringOrFirst(doc, "title") ?? "Unknown";
            string? author = GetStringOrFirst(doc, "creator");
            string image = $"{BaseUrl}/services/img/{id}";

            items.Add(new PartialSourceManga
            {
                MangaId = id,
                Title = title,
                Image = image,
                Subtitle = author
            });
        }

        return items;
    }

    /// <summary>
    /// Archive fields may hold a single string or an array. A string is returned as is, an array
    /// gives its first non-empty string, and a missing property or any other kind gives null.
    /// </summary>
    private static string? GetStringOrFirst(JsonElement element, string property)
    {
        if (!element.TryGetProperty(property, out var val)) return null;
        if (val.ValueKind == JsonValueKind.String) return val.GetString();
        if (val.ValueKind == JsonValueKind.Array)
            foreach (var item in val.EnumerateArray())
            {
                string? str = item.GetString();
                if (!string.IsNullOrEmpty(str)) return str;
            }
        return null;
    }

    private static void AddSection(List<HomeSection> sections, JsonElement? data, string id, string title, HomeSectionType type = HomeSectionType.SingleRowNormal)
    {
        // A failed request (null), a body without "response" or an empty result list all leave the
        // row out. Added rows always set ContainsMoreItems, and their ids match the cases in
        // GetViewMoreItemsAsync.
        if (data == null) return;
        if (!data.Value.TryGetProperty("response", out var response)) return;
        var items = ParseSearchDocs(response);
        if (items.Count > 0)
            sections.Add(new HomeSection { Id = id, Title = title, Items = items, ContainsMoreItems = true, Type = type });
    }
}
