/*
 * Serves archive.org newspaper scans through IMangaSource, with each archive item as one manga
 * holding a single chapter. Search, homepage rows and view-more paging all build a query from
 * BaseFilter, send it to the advancedsearch JSON endpoint through BuildSearchUrl and GetJsonAsync,
 * and turn the docs array into tiles with ParseSearchDocs. Details, chapters and pages instead
 * read the item's metadata JSON from ArchiveMetadataCache. Pages come from ArchivePageHelper's
 * BookReader URLs, or else from the derivative images or page count that ParseFilesAndPageCount
 * finds. The next page number travels back to the caller in PagedResults.Metadata.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Linq;
using System.Text;
using Tanuki.Models;
using Tanuki.Services.Extensions;

namespace Tanuki.Services.Sources;

/// <summary>
/// Tanuki source for the Internet Archive's digitized historical newspapers.
/// Uses archive.org's JSON/image APIs.
/// </summary>
public sealed class ArchiveNewspapersSource : IMangaSource
{
    // Broad filter: digitized texts (not live web/news pages) with the
    // "newspaper" subject. The subject facet distinguishes actual newspaper
    // scans from other collection material in the broad items set.
    private const string BaseFilter =
        "collection:(newspapers OR newspaper_archive OR americana) " +
        "AND mediatype:texts AND subject:(newspaper)";
    /// <summary>
    /// Builds one fl[] parameter per field, e.g. "&amp;fl[]=identifier&amp;fl[]=title...", so
    /// search responses carry just the fields ParseSearchDocs reads; it is appended unescaped after
    /// the encoded query.
    /// </summary>
    private static readonly string FieldParams = string.Join("",
        new[] { "identifier", "title", "creator", "description", "subject", "downloads", "date" }
        .Select(f => "&fl[]=" + f));
    private readonly HttpClient _http;
    public SourceInfo Info { get; } = new()
    {
        Id = "archive-newspapers",
        Name = "Archive Newspapers",
        Version = "1.0.0",
        Author = "Tanuki",
        Description = "Digitized historical newspapers from the Internet Archive",
        WebsiteBaseUrl = BaseUrl,
        Intents = SourceIntents.MangaChapters | SourceIntents.HomepageSections,
        ContentType = SourceContentType.Manga
    };
    private const string BaseUrl = "https://archive.org";
    public ArchiveNewspapersSource(HttpClient http) => _http = http;

    // ── IMangaSource ──

    public async Task<SourceManga> GetMangaDetailsAsync(string mangaId)
    {
        var json = await ArchiveMetadataCache.GetAsync(_http, mangaId);

        // Unlike ParseFilesAndPageCount, this requires the metadata object, and GetProperty throws
        // when it is absent.
        var meta = json.GetProperty("metadata");

        var title = GetStringOrFirst(meta, "title") ?? "Unknown";
        // Publisher is used only when creator is missing or holds no non-empty string.
        var creator = GetStringOrFirst(meta, "creator")
                   ?? GetStringOrFirst(meta, "publisher");
        var description = GetStringOrFirst(meta, "description");
        var date = GetStringOrFirst(meta, "date");

        // The cover is built from the identifier alone, in the same form the search tiles use,
        // without reading the files list.
        var image = "https://archive.org/services/img/" + mangaId;

        var tags = new List<Tag>();
        // subject arrives either as an array of strings or as one string. The string form is split
        // on semicolons, so "war; politics;; crime" yields war, politics and crime, with the empty
        // entry dropped and spaces trimmed.
        if (meta.TryGetProperty("subject", out var subjects))
        {
            if (subjects.ValueKind == JsonValueKind.Array)
            {
                foreach (var s in subjects.EnumerateArray())
                {
                    var val = s.GetString();
                    if (!string.IsNullOrEmpty(val))
                        tags.Add(new Tag { Id = val, Label = val });
                }
            }
            else if (subjects.ValueKind == JsonValueKind.String)
            {
                var val = subjects.GetString();
                if (!string.IsNullOrEmpty(val))
                    foreach (var part in val.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                        tags.Add(new Tag { Id = part, Label = part });
            }
        }

        // Strip HTML from description
        if (!string.IsNullOrEmpty(description))
            description = Regex.Replace(description, @"<[^>]+>", "");

        // Prepend published date if available
        if (!string.IsNullOrEmpty(date))
            description = "Published: " + date + "\n\n" + description;

        // With a date but no description the text becomes "Published: <date>\n\n", and the Trim
        // below cuts it to the date line. Status is fixed to Completed for every item.
        return new SourceManga
        {
            Id = mangaId,
            MangaInfo = new MangaInfo
            {
                Title = title,
                Author = creator,
                Description = description?.Trim(),
                Image = image,
                Status = MangaStatus.Completed,
                Tags = tags
            }
        };
    }

    /// <summary>
    /// Returns exactly one chapter. It is either the readable issue with id "read-pages", or, when
    /// no page count is found, a placeholder whose id ends in "-web", which GetChapterDetailsAsync
    /// answers without pages.
    /// </summary>
    public async Task<List<Chapter>> GetChaptersAsync(string mangaId)
    {
        // Each item is one "chapter" — the whole newspaper issue as pages.
        var json = await ArchiveMetadataCache.GetAsync(_http, mangaId);
        var chapters = new List<Chapter>();

        // Derivative image pages, or the page count from metadata / jp2.zip.
        var (derivativePages, derivativeCount) = ParseFilesAndPageCount(json);

        // The label prefers the number of derivative images and falls back to the imagecount or
        // jp2.zip filecount only when there are none; e.g. no derivatives and imagecount 12 gives
        // "Read (12 pages)".
        var pageCount = derivativePages.Count > 0 ? derivativePages.Count : derivativeCount;
        var idx = 0;
        if (pageCount > 0)
        {
            chapters.Add(new Chapter
            {
                Id = "read-pages",
                MangaId = mangaId,
                ChapterNumber = 1,
                Name = $"Read ({pageCount} pages)",
                SortingIndex = idx++
            });
        }

        // Reached only when pageCount is zero because no count was present or none could be
        // parsed.
        if (chapters.Count == 0)
        {
            chapters.Add(new Chapter
            {
                Id = mangaId + "-web",
                MangaId = mangaId,
                ChapterNumber = 1,
                Name = "View on Internet Archive",
                SortingIndex = 0
            });
        }

        return chapters;
    }

    public async Task<ChapterDetails> GetChapterDetailsAsync(string mangaId, string chapterId)
    {
        // The placeholder chapter returns no Pages and skips the metadata fetch. "read-pages" does
        // not end in "-web", so it always goes on to the lookup below.
        if (chapterId.EndsWith("-web"))
            return new ChapterDetails { Id = chapterId, MangaId = mangaId };

        var json = await ArchiveMetadataCache.GetAsync(_http, mangaId);

        // Primary: jp2.zip BookReader pages
        var pages = ArchivePageHelper.BuildItemPages(json, mangaId);

        // Fallback: derivative images from metadata
        if (pages.Count == 0)
        {
            // Reached when ArchivePageHelper found no jp2.zip, or found one whose filecount,
            // server or dir was missing or unusable.
            var (derivatives, pc) = ParseFilesAndPageCount(json);
            if (derivatives.Count > 0)
            {
                // Each derivative name is escaped as one path segment. The sort below is ordinal
                // and case-insensitive, so the order is alphabetical, not numeric.
                pages = derivatives.Select(name => $"{BaseUrl}/download/{mangaId}/{Uri.EscapeDataString(name)}").ToList();
                pages.Sort(StringComparer.OrdinalIgnoreCase);
            }
            else if (pc > 0)
            {
                // With no derivatives, a count of 3 yields zero-based URLs ending page/n0, page/n1
                // and page/n2.
                pages = Enumerable.Range(0, pc)
                    .Select(n => $"{BaseUrl}/download/{mangaId}/page/n{n}")
                    .ToList();
            }
        }

        return new ChapterDetails
        {
            Id = chapterId,
            MangaId = mangaId,
            Pages = pages
        };
    }

    /// <summary>
    /// Reads derivative image pages + page count from metadata (imagecount)
    /// or from the jp2.zip file count. Only files with source "derivative"
    /// are kept. Returns (derivativeNames, pageCount).
    /// </summary>
    private static (List<string> Derivatives, int PageCount) ParseFilesAndPageCount(JsonElement json)
    {
        // imagecount is read first. If it is missing or unparsable, pageCount stays 0, since
        // TryParse writes 0 on failure, and that lets a jp2.zip filecount in the loop take over.
        var derivatives = new List<string>();
        var pageCount = 0;

        // Prefer metadata.imagecount when present
        if (json.TryGetProperty("metadata", out var meta) &&
            meta.TryGetProperty("imagecount", out var ic))
        {
            // imagecount may be a JSON string or a number. ToString on a number element gives its
            // raw text, so both forms parse the same way.
            int.TryParse(ic.ValueKind == JsonValueKind.String ? ic.GetString() : ic.ToString(), out pageCount);
        }

        if (!json.TryGetProperty("files", out var files))
            return (derivatives, pageCount);

        foreach (var f in files.EnumerateArray())
        {
            var name = f.TryGetProperty("name", out var fn) ? fn.GetString() : null;
            if (string.IsNullOrEmpty(name)) continue;

            var lower = name.ToLowerInvariant();
            if (lower.EndsWith(".jpg") || lower.EndsWith(".jpeg") || lower.EndsWith(".png"))
            {
                // Only images whose source field is exactly "derivative" are kept; any other
                // source is ignored.
                if ((f.TryGetProperty("source", out var src2) ? src2.GetString() : null) == "derivative")
                    derivatives.Add(name);
            }
            else if (pageCount == 0 && lower.EndsWith("_jp2.zip"))
            {
                // This is consulted only while pageCount is still 0, so a parsed imagecount wins.
                // The first jp2.zip with a parsable filecount fixes the count, and later zips are
                // skipped.
                var fc = f.TryGetProperty("filecount", out var fcVal) ? fcVal.GetString() : null;
                if (!string.IsNullOrEmpty(fc))
                    int.TryParse(fc, out pageCount);
            }
        }

        derivatives.Sort(StringComparer.OrdinalIgnoreCase);
        return (derivatives, pageCount);
    }

    // ── Search & Discovery ──

    public async Task<PagedResults> GetSearchResultsAsync(SearchRequest query, object? metadata = null)
    {
        // metadata is the next page number from a previous call. Anything else, including null on
        // the first call, starts at page 1.
        var page = metadata is int p ? p : 1;

        var q = BaseFilter;
        if (!string.IsNullOrWhiteSpace(query.Title))
            q = $"({query.Title}) AND {q}";

        // Apply subject filter from tag selection
        foreach (var tag in query.IncludedTags)
        {
            // Only ids with the "subject=" prefix from GetSearchTagsAsync are used. Substring(8)
            // drops the prefix, so "subject=local news" appends " AND subject:(local news)"; other
            // tag ids are ignored.
            if (tag.Id.StartsWith("subject="))
                q += " AND subject:(" + tag.Id.Substring(8) + ")";
        }

        var url = BuildSearchUrl(q, rows: 20, page: page, sort: "downloads desc");
        var json = await GetJsonAsync(url);
        var response = json.GetProperty("response");
        var total = response.GetProperty("numFound").GetInt32();
        var results = ParseSearchDocs(response);

        // A next page exists while the rows fetched so far are fewer than numFound. With 45 hits,
        // page 2 gives 40 < 45 and returns 3, while page 3 gives 60 and returns null. The factor
        // 20 must match rows above.
        return new PagedResults
        {
            Results = results,
            Metadata = (page * 20 < total) ? (object)(page + 1) : null
        };
    }

    public Task<List<TagSection>> GetSearchTagsAsync()
    {
        var sections = new List<TagSection>
        {
            new()
            {
                Id = "subject",
                Label = "Topic",
                Tags = new List<Tag>
                {
                    new() { Id = "subject=politics", Label = "Politics" },
                    new() { Id = "subject=war", Label = "War" },
                    new() { Id = "subject=crime", Label = "Crime" },
                    new() { Id = "subject=sports", Label = "Sports" },
                    new() { Id = "subject=business", Label = "Business" },
                    new() { Id = "subject=local news", Label = "Local News" },
                    new() { Id = "subject=world news", Label = "World News" },
                    new() { Id = "subject=editorials", Label = "Editorials" },
                }
            }
        };
        return Task.FromResult(sections);
    }

    // ── Homepage ──

    public async Task<List<HomeSection>> GetHomePageSectionsAsync()
    {
        ExtLog.Write("ArchiveNewspapers: loading homepage (parallel)");
        var sw = Stopwatch.StartNew();

        // Fire all API calls in parallel
        var popularTask = GetJsonAsync(BuildSearchUrl(BaseFilter, rows: 20, sort: "downloads desc"));
        var recentTask = GetJsonAsync(BuildSearchUrl(BaseFilter, rows: 20, sort: "addeddate desc"));
        var historicTask = GetJsonAsync(BuildSearchUrl($"date:[1800-01-01 TO 1950-12-31] AND " + BaseFilter, rows: 20, sort: "downloads desc"));
        var modernTask = GetJsonAsync(BuildSearchUrl($"date:[1950-01-01 TO 2025-12-31] AND " + BaseFilter, rows: 20, sort: "downloads desc"));

        // All four requests are already running. Awaiting each one in its own try block means a
        // failed or timed-out request only leaves its value null, and AddSection then skips that
        // section instead of failing the whole homepage.
        JsonElement? popular = null, recent = null, historic = null, modern = null;
        try { popular = await popularTask; } catch (Exception ex) { ExtLog.Write("ArchiveNewspapers popular FAILED: " + ex.Message); }
        try { recent = await recentTask; } catch (Exception ex) { ExtLog.Write("ArchiveNewspapers recent FAILED: " + ex.Message); }
        try { historic = await historicTask; } catch (Exception ex) { ExtLog.Write("ArchiveNewspapers historic FAILED: " + ex.Message); }
        try { modern = await modernTask; } catch (Exception ex) { ExtLog.Write("ArchiveNewspapers modern FAILED: " + ex.Message); }

        ExtLog.Write($"ArchiveNewspapers: API calls done in {sw.ElapsedMilliseconds}ms");

        var sections = new List<HomeSection>();
        // These ids double as the sectionId that GetViewMoreItemsAsync handles. "popular" reaches
        // that switch's default case, which repeats the same filter and sort.
        AddSection(sections, popular, "popular", "Most Popular", type: HomeSectionType.Featured);
        AddSection(sections, recent, "recent", "Recently Added");
        AddSection(sections, historic, "historic", "Historic (pre-1950)");
        AddSection(sections, modern, "modern", "Modern (1950+)");

        ExtLog.Write($"ArchiveNewspapers: homepage done, {sections.Count} sections in {sw.ElapsedMilliseconds}ms");
        return sections;
    }

    public async Task<PagedResults> GetViewMoreItemsAsync(string sectionId, object? metadata = null)
    {
        var page = metadata is int p ? p : 1;

        // Query and sort mirror the homepage request for each id, so view-more continues the same
        // list. Unknown ids get the popular query.
        var (sectionQuery, sectionSort) = sectionId switch
        {
            "recent" => ("", "addeddate desc"),
            "historic" => ("date:[1800-01-01 TO 1950-12-31]", "downloads desc"),
            "modern" => ("date:[1950-01-01 TO 2025-12-31]", "downloads desc"),
            _ => ("", "downloads desc")
        };

        // A section with no extra clause uses the bare filter, which avoids a dangling " AND ".
        var q = string.IsNullOrEmpty(sectionQuery)
            ? BaseFilter
            : sectionQuery + " AND " + BaseFilter;

        var url = BuildSearchUrl(q, rows: 20, page: page, sort: sectionSort);
        var json = await GetJsonAsync(url);
        var response = json.GetProperty("response");
        var total = response.GetProperty("numFound").GetInt32();
        var results = ParseSearchDocs(response);

        return new PagedResults
        {
            Results = results,
            Metadata = (page * 20 < total) ? (object)(page + 1) : null
        };
    }
    // ── Helpers ──

    private string BuildSearchUrl(string query, int rows, int page = 1, string sort = "downloads desc")
    {
        // Query and sort are percent-escaped; rows and page are integers and need no escaping.
        // page counts from 1, as every caller passes it.
        return $"{BaseUrl}/advancedsearch.php?q={Uri.EscapeDataString(query)}{FieldParams}&sort[]={Uri.EscapeDataString(sort)}&output=json&rows={rows}&page={page}";
    }

    private async Task<JsonElement> GetJsonAsync(string url)
    {
        // One 20-second timeout covers sending the request, reading the body and parsing it, so a
        // slow stream is cut off as well as a slow response. A timeout surfaces as an exception
        // from this method.
        using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(20));
        using var response = await _http.GetAsync(url, cts.Token);
        response.EnsureSuccessStatusCode();
        using var stream = await response.Content.ReadAsStreamAsync(cts.Token);
        using var doc = await JsonDocument.ParseAsync(stream, default, cts.Token);
        // Clone copies the root out of the document so it stays valid after doc is disposed on
        // return.
        return doc.RootElement.Clone();
    }

    /// <summary>
    /// Parses the archive.org search response "docs" array into tiles.
    /// Returns empty list if no docs found.
    /// </summary>
    private static List<PartialSourceManga> ParseSearchDocs(JsonElement response)
    {
        var results = new List<PartialSourceManga>();
        // A response without docs yields an empty list, and AddSection then adds no section.
        if (!response.TryGetProperty("docs", out var docs))
            return results;

        foreach (var doc in docs.EnumerateArray())
        {
            var id = doc.TryGetProperty("identifier", out var idProp) ? idProp.GetString() : null;
            // Docs without an identifier are skipped, because both the id and the cover URL depend
            // on it.
            if (string.IsNullOrEmpty(id)) continue;

            var title = GetStringOrFirst(doc, "title") ?? "Unknown";
            var creator = GetStringOrFirst(doc, "creator");
            var date = GetStringOrFirst(doc, "date");

            // Subtitle: show creator (publisher) and date
            var subtitle = creator;
            // Only the first four characters of date are shown, as a year. A shorter date leaves
            // the creator as the subtitle, and with neither present Subtitle is null.
            if (!string.IsNullOrEmpty(date) && date.Length >= 4)
            {
                subtitle = string.IsNullOrEmpty(creator)
                    ? date.Substring(0, 4)
                    : creator + " (" + date.Substring(0, 4) + ")";
            }

            results.Add(new PartialSourceManga
            {
                MangaId = id,
                Title = title,
                Image = "https://archive.org/services/img/" + id,
                Subtitle = subtitle
            });
        }

        return results;
    }

    /// <summary>
    /// Archive.org metadata returns creator/title as either
    /// a JSON string or an array of strings.
    /// </summary>
    private static string? GetStringOrFirst(JsonElement element, string property)
    {
        // Returns the string itself, or the first non-empty string of an array. A missing
        // property, an array of empty strings or any other value kind gives null.
        if (!element.TryGetProperty(property, out var val))
            return null;
        if (val.ValueKind == JsonValueKind.String)
            return val.GetString();
        if (val.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in val.EnumerateArray())
            {
                var s = item.GetString();
                if (!string.IsNullOrEmpty(s)) return s;
            }
        }
        return null;
    }

    private static void AddSection(
        List<HomeSection> sections, JsonElement? data, string id, string title,
        HomeSectionType type = HomeSectionType.SingleRowNormal)
    {
        // null here means that request failed in GetHomePageSectionsAsync.
        if (data == null) return;
        if (!data.Value.TryGetProperty("response", out var response)) return;

        var results = ParseSearchDocs(response);

        // An empty result set adds no section, so the homepage may have fewer than four rows.
        // Every added section claims more items, which GetViewMoreItemsAsync serves.
        if (results.Count > 0)
        {
            sections.Add(new HomeSection
            {
                Id = id,
                Title = title,
                Items = results,
                ContainsMoreItems = true,
                Type = type
            });
        }
    }
}
