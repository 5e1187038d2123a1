/*
 * Adapts the Open Library and Internet Archive web APIs to the app's IMangaSource contract,
 * treating each work as a title and each of its editions as a chapter. Every request goes through
 * GetJsonAsync, which fetches a URL, parses it and hands back a detached JsonElement. Three
 * private parsers turn the search, trending and subject response shapes into PartialSourceManga
 * lists with the same id, title, cover and subtitle fields. Paging state travels in the metadata
 * object as an int offset, and null metadata on a result tells the caller that no further page
 * exists.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using Tanuki.Models;
using Tanuki.Services.Extensions;

namespace Tanuki.Services.Sources;

/// <summary>Open Library — millions of free books from the Internet Archive.</summary>
public sealed class OpenLibrarySource : IMangaSource
{
    /// <summary>
    /// Page size sent as the limit for search and subject paging; the same value is added to the
    /// offset to compute the next page.
    /// </summary>
    private const int PageSize = 20;

    /// <summary>
    /// Supplied by the constructor and used by GetJsonAsync for every request.
    /// </summary>
    private readonly HttpClient _http;

    public SourceInfo Info { get; } = new()
    {
        Id = "openlibrary",
        Name = "Open Library",
        Version = "1.0.0",
        Author = "Tanuki",
        Description = "Millions of free books from the Internet Archive",
        WebsiteBaseUrl = "https://openlibrary.org",
        Intents = SourceIntents.HomepageSections | SourceIntents.NovelChapters,
        ContentType = SourceContentType.Novel
    };

    public OpenLibrarySource(HttpClient http) => _http = http;

    public async Task<SourceManga> GetMangaDetailsAsync(string mangaId)
    {
        // Accepts either a bare id or a full work key, so "X" and "/works/X" both resolve to
        // "/works/X"; the parsers strip the prefix when building ids, so either form round-trips
        // here.
        var path = mangaId.StartsWith("/works/") ? mangaId : "/works/" + mangaId;
        var json = await GetJsonAsync($"https://openlibrary.org{path}.json");

        var title = json.TryGetProperty("title", out var t) ? t.GetString() ?? "Unknown" : "Unknown";

        // The work's description may be a plain string or an object holding the text under
        // "value"; both shapes are handled, otherwise it stays null.
        string? description = null;
        if (json.TryGetProperty("description", out var descProp))
            description = descProp.ValueKind == JsonValueKind.String
                ? descProp.GetString()
                : descProp.TryGetProperty("value", out var v) ? v.GetString() : null;

        var subjects = new List<Tag>();
        if (json.TryGetProperty("subjects", out var subProp))
        {
            foreach (var sub in subProp.EnumerateArray())
            {
                var s = sub.GetString();
                if (!string.IsNullOrEmpty(s))
                    subjects.Add(new Tag { Id = s, Label = s });
                // Caps tags at 20; empty subject strings are skipped and do not count toward the
                // cap.
                if (subjects.Count >= 20) break;
            }
        }

        string? author = null;
        if (json.TryGetProperty("authors", out var authProp))
        {
            // At most one author is looked up, because every path through the loop body breaks: a
            // missing author reference or a failed request leaves the author null without failing
            // the whole details call.
            foreach (var a in authProp.EnumerateArray())
            {
                if (!a.TryGetProperty("author", out var authRef) || !authRef.TryGetProperty("key", out var key)) break;
                try
                {
                    // The author reference holds a key path, so a second request on that path is
                    // needed to get the display name.
                    var authData = await GetJsonAsync($"https://openlibrary.org{key.GetString()}.json");
                    author = authData.TryGetProperty("name", out var n) ? n.GetString() : null;
                    break;
                }
                catch { break; }
            }
        }

        string? cover = null;
        if (json.TryGetProperty("covers", out var covProp))
        {
            // Only the first cover id is used; this detail view asks for the "-L" image, while the
            // list parsers ask for "-M".
            foreach (var c in covProp.EnumerateArray())
            {
                var coverId = c.GetInt32();
                cover = $"https://covers.openlibrary.org/b/id/{coverId}-L.jpg";
                break;
            }
        }

        return new SourceManga
        {
            Id = mangaId,
            MangaInfo = new MangaInfo
            {
                Title = title,
                Author = author,
                Description = description,
                Image = cover,
                Status = MangaStatus.Completed,
                Tags = subjects
            }
        };
    }

    public async Task<List<Chapter>> GetChaptersAsync(string mangaId)
    {
        var path = mangaId.StartsWith("/works/") ? mangaId : "/works/" + mangaId;
        // Up to 10 editions are requested, and each edition with a key becomes one chapter whose
        // Id is that edition key.
        var data = await GetJsonAsync($"https://openlibrary.org{path}/editions.json?limit=10");
        var chapters = new List<Chapter>();

        if (data.TryGetProperty("entries", out var entries))
        {
            // The counter advances only for entries that were added, so skipped entries leave no
            // gaps: the first kept edition gets ChapterNumber 1 and SortingIndex 0, the next 2 and
            // 1.
            int i = 0;
            foreach (var entry in entries.EnumerateArray())
            {
                var key = entry.TryGetProperty("key", out var k) ? k.GetString() : null;
                if (string.IsNullOrEmpty(key)) continue;

                var title = entry.TryGetProperty("title", out var t) ? t.GetString() : "Edition";
                var publisher = "";
                if (entry.TryGetProperty("publishers", out var pubs))
                    foreach (var p in pubs.EnumerateArray()) { publisher = p.GetString() ?? ""; break; }

                var pubDate = entry.TryGetProperty("publish_date", out var pd) ? pd.GetString() : "";
                // A string "ocaid" marks an edition as downloadable; GetChapterDetailsAsync uses
                // the same check to build the EPUB link.
                var available = entry.TryGetProperty("ocaid", out var ocaid) && ocaid.ValueKind == JsonValueKind.String;

                // Builds labels such as "Title — Publisher (Date) [Available]", leaving out any
                // part that is empty or missing.
                var name = title ?? "Unknown Edition";
                if (!string.IsNullOrEmpty(publisher)) name += $" — {publisher}";
                if (!string.IsNullOrEmpty(pubDate)) name += $" ({pubDate})";
                if (available) name += " [Available]";

                chapters.Add(new Chapter
                {
                    Id = key,
                    MangaId = mangaId,
                    ChapterNumber = i + 1,
                    Name = name,
                    SortingIndex = i++
                });
            }
        }

        return chapters;
    }

    public async Task<ChapterDetails> GetChapterDetailsAsync(string mangaId, string chapterId)
    {
        // Chapter ids are edition keys from GetChaptersAsync; a bare id gets the "/books/" prefix
        // added, mirroring the work-key handling.
        var path = chapterId.StartsWith("/books/") ? chapterId : "/books/" + chapterId;
        var data = await GetJsonAsync($"https://openlibrary.org{path}.json");

        // Check for ocaid (Internet Archive ID) and download URL
        string? epubUrl = null;
        if (data.TryGetProperty("ocaid", out var ocaid) && ocaid.ValueKind == JsonValueKind.String)
        {
            var ocaidStr = ocaid.GetString();
            // The archive download URL repeats the identifier as both folder and file name; when
            // there is no ocaid, EpubUrl stays null.
            epubUrl = $"https://archive.org/download/{ocaidStr}/{ocaidStr}.epub";
        }

        return new ChapterDetails
        {
            Id = chapterId,
            MangaId = mangaId,
            EpubUrl = epubUrl
        };
    }

    public async Task<PagedResults> GetSearchResultsAsync(SearchRequest query, object? metadata = null)
    {
        // A blank title switches to the single trending page instead of a text search.
        if (string.IsNullOrWhiteSpace(query.Title))
            return await GetTrendingPageAsync(metadata);

        // Metadata carries the offset returned by the previous page; anything that is not an int
        // starts at 0.
        var offset = metadata is int o ? o : 0;
        var url = $"https://openlibrary.org/search.json?limit={PageSize}&offset={offset}&q={Uri.EscapeDataString(query.Title)}";
        var data = await GetJsonAsync(url);
        var results = ParseSearchResults(data);
        var total = data.TryGetProperty("numFound", out var tf) ? tf.GetInt32() : 0;
        // With numFound 45, offset 0 gives next 20 and offset 20 gives 40; at offset 40, next is
        // 60, which is not below 45, so Metadata is null and paging ends.
        var next = offset + PageSize;
        return new PagedResults { Results = results, Metadata = next < total ? next : null };
    }

    public Task<List<TagSection>> GetSearchTagsAsync()
    {
        var sections = new List<TagSection>();

        sections.Add(new TagSection { Id = "subject", Label = "Subject", Tags =
        [
            new Tag { Id = "subject=fiction", Label = "Fiction" },
            new Tag { Id = "subject=fantasy", Label = "Fantasy" },
            new Tag { Id = "subject=science_fiction", Label = "Science Fiction" },
            new Tag { Id = "subject=romance", Label = "Romance" },
            new Tag { Id = "subject=mystery", Label = "Mystery" },
            new Tag { Id = "subject=history", Label = "History" },
            new Tag { Id = "subject=biography", Label = "Biography" },
            new Tag { Id = "subject=poetry", Label = "Poetry" },
            new Tag { Id = "subject=philosophy", Label = "Philosophy" },
            new Tag { Id = "subject=science", Label = "Science" },
        ]});

        // The tag list is built in memory, so it is returned as an already completed task.
        return Task.FromResult(sections);
    }

    public async Task<List<HomeSection>> GetHomePageSectionsAsync()
    {
        ExtLog.Write("OpenLibrary: loading homepage sections (parallel)");

        var sw = System.Diagnostics.Stopwatch.StartNew();
        // All three requests are started before any await, so they run at the same time and the
        // total wait is roughly that of the slowest one.
        var trendingTask = GetJsonAsync("https://openlibrary.org/trending/daily.json?limit=20");
        var classicsTask = GetJsonAsync("https://openlibrary.org/subjects/classic_literature.json?limit=20");
        var scifiTask = GetJsonAsync("https://openlibrary.org/subjects/science_fiction.json?limit=20");

        JsonElement? trending = null;
        JsonElement? classics = null;
        JsonElement? scifi = null;

        // Each task is awaited in its own try, so one failed request is logged and only its
        // section is dropped while the others still load.
        try { trending = await trendingTask; }
        catch (Exception ex) { ExtLog.Write($"OpenLibrary trending FAILED: {ex.Message}"); }

        try { classics = await classicsTask; }
        catch (Exception ex) { ExtLog.Write($"OpenLibrary classics FAILED: {ex.Message}"); }

        try { scifi = await scifiTask; }
        catch (Exception ex) { ExtLog.Write($"OpenLibrary scifi FAILED: {ex.Message}"); }

        ExtLog.Write($"OpenLibrary: API calls done in {sw.ElapsedMilliseconds}ms");

        var sections = new List<HomeSection>();

        if (trending != null)
        {
            var items = ParseTrendingResults(trending.Value);
            // Sections whose parse yields no items are omitted. Trending reports no further items,
            // while classics and scifi ids map to their subjects in GetViewMoreItemsAsync.
            if (items.Count > 0)
                sections.Add(new HomeSection { Id = "trending", Title = "Trending Today", Items = items, ContainsMoreItems = false, Type = HomeSectionType.Featured });
        }

        if (classics != null)
        {
            var items = ParseSubjectResults(classics.Value);
            if (items.Count > 0)
                sections.Add(new HomeSection { Id = "classics", Title = "Classic Literature", Items = items, ContainsMoreItems = true });
        }

        if (scifi != null)
        {
            var items = ParseSubjectResults(scifi.Value);
            if (items.Count > 0)
                sections.Add(new HomeSection { Id = "scifi", Title = "Science Fiction", Items = items, ContainsMoreItems = true });
        }

        ExtLog.Write($"OpenLibrary: homepage done, {sections.Count} sections in {sw.ElapsedMilliseconds}ms");
        return sections;
    }

    public async Task<PagedResults> GetViewMoreItemsAsync(string sectionId, object? metadata = null)
    {
        var offset = metadata is int o ? o : 0;
        // Section ids map to subject slugs; any other id falls back to "fiction".
        var subject = sectionId switch
        {
            "classics" => "classic_literature",
            "scifi" => "science_fiction",
            _ => "fiction"
        };
        var url = $"https://openlibrary.org/subjects/{subject}.json?limit={PageSize}&offset={offset}";
        var data = await GetJsonAsync(url);
        var results = ParseSubjectResults(data);
        // Subject responses give their total as "work_count"; the next offset is derived as in
        // search.
        var total = data.TryGetProperty("work_count", out var wc) ? wc.GetInt32() : 0;
        var next = offset + PageSize;
        return new PagedResults { Results = results, Metadata = next < total ? next : null };
    }

    private async Task<PagedResults> GetTrendingPageAsync(object? metadata)
    {
        // Trending is served as one page only: any non-null metadata returns an empty list with
        // null metadata.
        if (metadata is not null)
            return new PagedResults { Results = new List<PartialSourceManga>(), Metadata = null };

        var json = await GetJsonAsync("https://openlibrary.org/trending/daily.json?limit=20");
        var results = ParseTrendingResults(json);
        return new PagedResults { Results = results, Metadata = null };
    }

    private async Task<JsonElement> GetJsonAsync(string url)
    {
        // EnsureSuccessStatusCode throws on a non-success status, and that exception reaches the
        // caller unless it is caught, as the homepage loader does.
        using var response = await _http.GetAsync(url);
        response.EnsureSuccessStatusCode();
        using var doc = await JsonDocument.ParseAsync(await response.Content.ReadAsStreamAsync());
        // Clone copies the root out of the document, which is disposed when this method returns,
        // so callers can keep reading the element afterwards.
        return doc.RootElement.Clone();
    }

    /// <summary>
    /// Reads the "docs" array of a search response; a response without it yields an empty list.
    /// </summary>
    private static List<PartialSourceManga> ParseSearchResults(JsonElement json)
    {
        var results = new List<PartialSourceManga>();
        if (!json.TryGetProperty("docs", out var docs)) return results;

        foreach (var doc in docs.EnumerateArray())
        {
            var key = doc.TryGetProperty("key", out var k) ? k.GetString() : null;
            if (string.IsNullOrEmpty(key)) continue;
            // The "/works/" prefix is stripped to form the id that GetMangaDetailsAsync and
            // GetChaptersAsync accept.
            var bookId = key.Replace("/works/", "");
            var title = doc.TryGetProperty("title", out var t) ? t.GetString() ?? "Unknown" : "Unknown";

            string? author = null;
            if (doc.TryGetProperty("author_name", out var auths))
                foreach (var a in auths.EnumerateArray()) { author = a.GetString(); break; }

            string? cover = null;
            if (doc.TryGetProperty("cover_i", out var ci))
                cover = $"https://covers.openlibrary.org/b/id/{ci.GetInt32()}-M.jpg";

            var year = doc.TryGetProperty("first_publish_year", out var y) ? y.GetInt32().ToString() : null;
            var subtitle = author ?? "";
            // Subtitle is "Author (Year)" when both exist, just the year when there is no author,
            // and just the author when there is no year.
            if (!string.IsNullOrEmpty(year)) subtitle += string.IsNullOrEmpty(subtitle) ? year : $" ({year})";

            results.Add(new PartialSourceManga
            {
                MangaId = bookId,
                Title = title,
                Image = cover,
                Subtitle = subtitle
            });
        }

        return results;
    }

    /// <summary>
    /// Same shape as search parsing but reads the "works" array, and falls back to an edition-key
    /// cover URL when there is no cover id.
    /// </summary>
    private static List<PartialSourceManga> ParseTrendingResults(JsonElement json)
    {
        var results = new List<PartialSourceManga>();
        if (!json.TryGetProperty("works", out var works)) return results;

        foreach (var work in works.EnumerateArray())
        {
            var key = work.TryGetProperty("key", out var k) ? k.GetString() : null;
            if (string.IsNullOrEmpty(key)) continue;
            var bookId = key.Replace("/works/", "");
            var title = work.TryGetProperty("title", out var t) ? t.GetString() ?? "Unknown" : "Unknown";

            string? author = null;
            if (work.TryGetProperty("author_name", out var auths))
                foreach (var a in auths.EnumerateArray()) { author = a.GetString(); break; }

            string? cover = null;
            if (work.TryGetProperty("cover_i", out var ci))
                cover = $"https://covers.openlibrary.org/b/id/{ci.GetInt32()}-M.jpg";
            else if (work.TryGetProperty("cover_edition_key", out var ck))
                cover = $"https://covers.openlibrary.org/b/olid/{ck.GetString()}-M.jpg";

            var year = work.TryGetProperty("first_publish_year", out var y) ? y.GetInt32().ToString() : null;
            var subtitle = author ?? "";
            if (!string.IsNullOrEmpty(year)) subtitle += string.IsNullOrEmpty(subtitle) ? year : $" ({year})";

            results.Add(new PartialSourceManga
            {
                MangaId = bookId,
                Title = title,
                Image = cover,
                Subtitle = subtitle
            });
        }

        return results;
    }

    private static List<PartialSourceManga> ParseSubjectResults(JsonElement json)
    {
        var results = new List<PartialSourceManga>();
        if (!json.TryGetProperty("works", out var works)) return results;

        foreach (var work in works.EnumerateArray())
        {
            var key = work.TryGetProperty("key", out var k) ? k.GetString() : null;
            if (string.IsNullOrEmpty(key)) continue;
            var bookId = key.Replace("/works/", "");
            var title = work.TryGetProperty("title", out var t) ? t.GetString() ?? "Unknown" : "Unknown";

            string? author = null;
            // Subject results list authors as objects; the loop keeps going until it finds a
            // non-null name.
            if (work.TryGetProperty("authors", out var auths))
                foreach (var a in auths.EnumerateArray())
                { author = a.TryGetProperty("name", out var n) ? n.GetString() : null; if (author != null) break; }

            string? cover = null;
            // The ValueKind checks mean a cover_id or cover_edition_key of another JSON kind, such
            // as null, is skipped rather than read, falling through to the next option or no
            // cover.
            if (work.TryGetProperty("cover_id", out var ci) && ci.ValueKind == JsonValueKind.Number)
                cover = $"https://covers.openlibrary.org/b/id/{ci.GetInt32()}-M.jpg";
            else if (work.TryGetProperty("cover_edition_key", out var ck) && ck.ValueKind == JsonValueKind.String)
                cover = $"https://covers.openlibrary.org/b/olid/{ck.GetString()}-M.jpg";

            results.Add(new PartialSourceManga
            {
                MangaId = bookId,
                Title = title,
                Image = cover,
                Subtitle = author
            });
        }

        return results;
    }
}
