/*
 * Adapts the LibriVox JSON feed to the app's IMangaSource contract, presenting audiobooks as manga
 * and their sections as chapters. Each public call builds a query path, fetches it through
 * GetJsonAsync and reads the "books" array with shared helpers for authors and cover images.
 * Details, chapter list and chapter details each fetch the same extended record by id again;
 * nothing is cached between calls. Search, homepage and view-more share one paging scheme in which
 * the next offset travels back to the caller as the metadata object.
 */
using System.Net.Http;
using System.Text.Json;
using Tanuki.Models;
using Tanuki.Services.Extensions;

namespace Tanuki.Services.Sources;

/// <summary>
/// The injected HttpClient serves every request; apart from Info the instance keeps no state, so
/// calls do not depend on each other's order.
/// </summary>
public sealed class LibriVoxSource(HttpClient http) : IMangaSource
{
    public SourceInfo Info { get; } = new()
    {
        Id = "librivox",
        Name = "LibriVox",
        Version = "1.0.0",
        Author = "Tanuki",
        Description = "20,000+ free public domain audiobooks",
        WebsiteBaseUrl = "https://librivox.org",
        Intents = SourceIntents.HomepageSections | SourceIntents.AudiobookTracks,
        ContentType = SourceContentType.Audiobook
    };

    /// <summary>
    /// Request paths are appended to this directly, so each one starts with "/" and carries its
    /// whole query string.
    /// </summary>
    private const string BaseUrl = "https://librivox.org/api/feed";

    public async Task<SourceManga> GetMangaDetailsAsync(string mangaId)
    {
        var json = await GetJsonAsync($"/audiobooks/?id={mangaId}&format=json&extended=1");
        var books = json.GetProperty("books");

        // The loop returns on the first element, so it acts as "first book or throw"; any further
        // books are ignored.
        foreach (var book in books.EnumerateArray())
        {
            return ParseBookDetail(book);
        }

        throw new InvalidOperationException($"Audiobook {mangaId} not found");
    }

    public async Task<List<Chapter>> GetChaptersAsync(string mangaId)
    {
        var json = await GetJsonAsync($"/audiobooks/?id={mangaId}&format=json&extended=1");
        var chapters = new List<Chapter>();

        var books = json.GetProperty("books");
        foreach (var book in books.EnumerateArray())
        {
            // A first book without "sections" ends the loop and yields an empty chapter list
            // rather than an error.
            if (!book.TryGetProperty("sections", out var sections))
                break;

            var index = 0;
            foreach (var section in sections.EnumerateArray())
            {
                // When a section has no "id", its zero-based position stands in as the id, e.g.
                // "2" for the third section.
                var sectionId = section.TryGetProperty("id", out var idEl) ? idEl.GetString() ?? index.ToString() : index.ToString();
                // "section_number" must be a parseable string; otherwise the one-based position is
                // used, so the third section falls back to 3.
                var sectionNumber = section.TryGetProperty("section_number", out var numEl) && int.TryParse(numEl.GetString(), out var num) ? num : index + 1;
                var sectionTitle = section.TryGetProperty("title", out var titleEl) ? titleEl.GetString() : null;
                var playtime = section.TryGetProperty("playtime", out var ptEl) ? ptEl.GetString() : null;

                // With no title and a playtime of "00:12:34", the name becomes "Section 3
                // (00:12:34)".
                if (sectionTitle == null)
                    sectionTitle = $"Section {sectionNumber}";
                if (!string.IsNullOrEmpty(playtime))
                    sectionTitle += $" ({playtime})";

                // index is only incremented here, so SortingIndex follows feed order, and the
                // fallback id and number for the next section move forward with it.
                chapters.Add(new Chapter
                {
                    Id = sectionId,
                    MangaId = mangaId,
                    ChapterNumber = sectionNumber,
                    Name = sectionTitle,
                    SortingIndex = index++
                });
            }

            break; // Only one book per audiobook ID
        }

        return chapters;
    }

    public async Task<ChapterDetails> GetChapterDetailsAsync(string mangaId, string chapterId)
    {
        var json = await GetJsonAsync($"/audiobooks/?id={mangaId}&format=json&extended=1");
        var books = json.GetProperty("books");

        foreach (var book in books.EnumerateArray())
        {
            if (!book.TryGetProperty("sections", out var sections))
                break;

            // Sections are matched by comparing their string "id" with chapterId; the first match
            // is returned.
            foreach (var section in sections.EnumerateArray())
            {
                var sectionId = section.TryGetProperty("id", out var idEl) ? idEl.GetString() : null;
                if (sectionId != chapterId)
                    continue;

                var listenUrl = section.TryGetProperty("listen_url", out var urlEl) ? urlEl.GetString() : null;
                var playtime = section.TryGetProperty("playtime", out var ptEl) ? ptEl.GetString() : null;

                TimeSpan? duration = null;
                // Only a playtime that TimeSpan.TryParse accepts sets a duration, e.g. "00:12:34"
                // gives 12 minutes 34 seconds; anything else leaves it null.
                if (!string.IsNullOrEmpty(playtime) && TimeSpan.TryParse(playtime, out var parsed))
                    duration = parsed;

                return new ChapterDetails
                {
                    Id = chapterId,
                    MangaId = mangaId,
                    AudioUrl = listenUrl,
                    AudioDuration = duration
                };
            }
        }

        // Reached when the feed has no books, the first book has no sections, or no section id
        // equals chapterId.
        throw new InvalidOperationException($"Section {chapterId} not found in audiobook {mangaId}");
    }

    public async Task<PagedResults?> GetSearchResultsAsync(SearchRequest query, object? metadata = null)
    {
        // Only a boxed int is accepted as a cursor; null or any other type starts again at offset
        // 0.
        var offset = (metadata as int?) ?? 0;
        var path = $"/audiobooks/?format=json&limit={20}&offset={offset}";

        // The title is URL-escaped and sent after a "^" prefix; a blank title leaves the query
        // unfiltered.
        if (!string.IsNullOrWhiteSpace(query.Title))
            path += $"&title=^{Uri.EscapeDataString(query.Title)}";

        var json = await GetJsonAsync(path);
        var items = ParseBookList(json);
        // Page size is fixed at 20: offset 40 with 20 results gives 60 as the next cursor, while a
        // shorter page returns null and ends paging.
        object? nextOffset = items.Count >= 20 ? offset + 20 : null;

        return new PagedResults { Results = items, Metadata = nextOffset };
    }

    public Task<List<TagSection>> GetSearchTagsAsync()
    {
        // Built in memory without a request; each tag id is written in "genre=value" form.
        return Task.FromResult(new List<TagSection>
        {
            new()
            {
                Id = "genre",
                Label = "Genre",
                Tags =
                [
                    new() { Id = "genre=fiction", Label = "Fiction" },
                    new() { Id = "genre=nonfiction", Label = "Non-Fiction" },
                    new() { Id = "genre=poetry", Label = "Poetry" },
                    new() { Id = "genre=drama", Label = "Drama" },
                    new() { Id = "genre=history", Label = "History" },
                    new() { Id = "genre=philosophy", Label = "Philosophy" },
                    new() { Id = "genre=science", Label = "Science" },
                    new() { Id = "genre=religion", Label = "Religion" }
                ]
            }
        });
    }

    public async Task<List<HomeSection>> GetHomePageSectionsAsync()
    {
        ExtLog.Write("LibriVox: loading homepage");
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // Fetches the same first page of 20 that an untitled search returns.
        var json = await GetJsonAsync("/audiobooks/?format=json&limit=20&offset=0");
        var items = ParseBookList(json);
        // Logs the elapsed time, the item count and how many items received a non-empty cover URL.
        ExtLog.Write($"LibriVox: API done in {sw.ElapsedMilliseconds}ms, {items.Count} items, covers: {items.Count(i => !string.IsNullOrEmpty(i.Image))}");

        var sections = new List<HomeSection>();
        // An empty feed produces no sections at all rather than an empty "latest" section.
        if (items.Count > 0)
        {
            sections.Add(new HomeSection
            {
                Id = "latest",
                Title = "Latest Audiobooks",
                Items = items,
                ContainsMoreItems = true,
                Type = HomeSectionType.Featured
            });
        }

        return sections;
    }

    public async Task<PagedResults?> GetViewMoreItemsAsync(string sectionId, object? metadata = null)
    {
        var offset = (metadata as int?) ?? 0;
        // sectionId is not used; every section pages through the same unfiltered feed with the
        // same 20-item cursor rule as search.
        var json = await GetJsonAsync($"/audiobooks/?format=json&limit={20}&offset={offset}");
        var items = ParseBookList(json);
        object? nextOffset = items.Count >= 20 ? offset + 20 : null;

        return new PagedResults { Results = items, Metadata = nextOffset };
    }

    // --- Helpers ---

    private async Task<JsonElement> GetJsonAsync(string path)
    {
        using var response = await http.GetAsync(BaseUrl + path);
        // Any non-success status throws here before the body is read.
        response.EnsureSuccessStatusCode();
        var stream = await response.Content.ReadAsStreamAsync();
        using var doc = await JsonDocument.ParseAsync(stream);
        // Cloning is needed because the JsonDocument is disposed when the method returns; the
        // clone remains readable afterwards.
        return doc.RootElement.Clone();
    }

    private static List<PartialSourceManga> ParseBookList(JsonElement json)
    {
        var items = new List<PartialSourceManga>();
        if (!json.TryGetProperty("books", out var books))
            return items;

        foreach (var book in books.EnumerateArray())
        {
            // "id" is required here, since GetProperty throws when it is missing; a JSON null id
            // becomes an empty string.
            var id = book.GetProperty("id").GetString() ?? "";
            var title = book.TryGetProperty("title", out var titleEl) ? titleEl.GetString() ?? "Unknown" : "Unknown";
            var author = GetFirstAuthor(book);
            var totalTime = book.TryGetProperty("totaltime", out var ttEl) ? ttEl.GetString() : null;

            // Author and total time are joined with " · "; with no author the subtitle is just the
            // time, and with neither it stays empty.
            var subtitle = author ?? "";
            if (!string.IsNullOrEmpty(totalTime))
                subtitle += (string.IsNullOrEmpty(subtitle) ? totalTime : " · " + totalTime);

            var image = GetCoverUrl(book);

            items.Add(new PartialSourceManga
            {
                MangaId = id,
                Title = title,
                Image = image,
                Subtitle = subtitle
            });
        }

        return items;
    }

    private static SourceManga ParseBookDetail(JsonElement book)
    {
        var id = book.GetProperty("id").GetString() ?? "";
        var title = book.TryGetProperty("title", out var titleEl) ? titleEl.GetString() ?? "Unknown" : "Unknown";
        var author = GetFirstAuthor(book);
        var description = book.TryGetProperty("description", out var descEl) ? descEl.GetString() : null;
        var totalTime = book.TryGetProperty("totaltime", out var ttEl) ? ttEl.GetString() : null;
        var numSections = book.TryGetProperty("num_sections", out var nsEl) ? nsEl.GetString() : null;
        var image = GetCoverUrl(book);

        // Total time "5:00:00", num_sections "12" and description "Text" give "Duration: 5:00:00 ·
        // 12 sections" followed by a blank line and "Text"; without total time the description is
        // kept unchanged.
        if (!string.IsNullOrEmpty(totalTime))
            description = "Duration: " + totalTime + (!string.IsNullOrEmpty(numSections) ? " · " + numSections + " sections" : "")
                          + (!string.IsNullOrEmpty(description) ? "\n\n" + description : "");

        // A missing "language" property yields "English", whereas a present but null value falls
        // through to "en" below.
        var language = book.TryGetProperty("language", out var langEl) ? langEl.GetString() : "English";

        return new SourceManga
        {
            Id = id,
            MangaInfo = new MangaInfo
            {
                Title = title,
                Author = author,
                Description = description,
                Image = image,
                Status = MangaStatus.Completed,
                Language = language ?? "en"
            }
        };
    }

    private static string? GetFirstAuthor(JsonElement book)
    {
        if (!book.TryGetProperty("authors", out var authors))
            return null;

        // Authors are tried in order, and the first whose joined, trimmed name is non-empty wins,
        // so an entry with only a last name still counts.
        foreach (var author in authors.EnumerateArray())
        {
            var first = author.TryGetProperty("first_name", out var fn) ? fn.GetString() : "";
            var last = author.TryGetProperty("last_name", out var ln) ? ln.GetString() : "";
            var full = string.Concat(first, " ", last).Trim();
            if (!string.IsNullOrEmpty(full))
                return full;
        }

        return null;
    }

    private static string? GetCoverUrl(JsonElement book)
    {
        // Use archive.org service/img with the item identifier for a real cover image.
        // url_iarchive format: https://archive.org/details/{identifier}
        if (book.TryGetProperty("url_iarchive", out var iaEl))
        {
            var iaUrl = iaEl.GetString();
            if (!string.IsNullOrEmpty(iaUrl))
            {
                // Taking the last non-empty segment also handles a trailing slash, so
                // ".../details/abc/" yields "abc".
                var identifier = iaUrl.Split('/').LastOrDefault(s => !string.IsNullOrEmpty(s));
                if (!string.IsNullOrEmpty(identifier))
                    return "https://archive.org/services/img/" + identifier;
            }
        }

        // Fall back to url_zip_file which is https://archive.org/compress/{identifier}/...zip
        // Identifier is the path segment after /compress/
        if (book.TryGetProperty("url_zip_file", out var zipEl))
        {
            var zipUrl = zipEl.GetString();
            if (!string.IsNullOrEmpty(zipUrl))
            {
                // The search is ordinal and case-sensitive; the identifier is whatever follows the
                // marker up to the next slash, or the whole remainder if there is none.
                var compressIdx = zipUrl.IndexOf("archive.org/compress/", StringComparison.Ordinal);
                if (compressIdx >= 0)
                {
                    var remainder = zipUrl[(compressIdx + "archive.org/compress/".Length)..];
                    var firstSlash = remainder.IndexOf('/');
                    var identifier = firstSlash >= 0 ? remainder[..firstSlash] : remainder;
                    if (!string.IsNullOrEmpty(identifier))
                        return "https://archive.org/services/img/" + identifier;
                }
            }
        }

        // Null when neither archive field yields an identifier; list items then carry no image.
        return null;
    }
}
