/*
 * Turns Internet Archive search results and item metadata into manga-style entries for scanned
 * magazine issues. Search, homepage and view-more calls build an advancedsearch.php URL with
 * BuildSearchUrl, fetch it through GetJsonAsync and map the returned "docs" with ParseSearchDocs.
 * Details, chapters and page lists all start from ArchiveMetadataCache.GetAsync for the item
 * identifier. Each issue is exposed as a single "read-pages" chapter, or as a "-web" chapter when
 * no page images or page count are found. Paging metadata is a 1-based int page number, and a next
 * page is offered while page * 20 is below numFound.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Tanuki.Models;
using Tanuki.Services.Extensions;

namespace Tanuki.Services.Sources;

/// <summary>
/// Archive.org Scanned Magazines source.
/// Fetches magazine scans from the "magazine_rack" and "magazines" collections on Archive.org.
/// Each item is a magazine issue with individual page images.
/// </summary>
public sealed class ArchiveScannedMagazinesSource : IMangaSource
{
    /// <summary>
    /// Supplied by the caller and used for every request here, including the metadata lookups
    /// passed to ArchiveMetadataCache.
    /// </summary>
    private readonly HttpClient _http;
    private const string BaseUrl = "https://archive.org";
    /// <summary>
    /// Limits every query to the two collections and to texts items; the subject queries in the
    /// homepage and view-more code repeat this clause inline rather than using this constant.
    /// </summary>
    private const string BaseFilter = "collection:(magazine_rack OR magazines) AND mediatype:texts";

    // All fields we need from the advanced search API
    private static readonly string FieldParams = string.Join("", new[] {
        "identifier", "title", "creator", "description", "subject", "downloads", "date"
    }.Select(f => $"&fl[]={f}"));

    /// <summary>
    /// The intents declare chapter reading and homepage sections, which match the chapter and home
    /// section methods below.
    /// </summary>
    public Models.SourceInfo Info { get; } = new()
    {
        Id = "scanned-magazines",
        Name = "Scanned Magazines",
        Version = "1.0.0",
        Author = "Tanuki",
        Description = "Browse scanned magazine pages with full images — fashion, science, tech & more",
        WebsiteBaseUrl = BaseUrl,
        Intents = SourceIntents.MangaChapters | SourceIntents.HomepageSections,
        ContentType = SourceContentType.Manga,
    };

    public ArchiveScannedMagazinesSource(HttpClient http)
    {
        _http = http;
    }

    public async Task<SourceManga> GetMangaDetailsAsync(string mangaId)
    {
        // GetChaptersAsync and GetChapterDetailsAsync fetch item metadata through the same call;
        // GetProperty throws KeyNotFoundException if the response has no "metadata" object.
        var json = await ArchiveMetadataCache.GetAsync(_http, mangaId);
        var metadata = json.GetProperty("metadata");

        // Archive fields can be a string or an array, so GetStringOrFirst is used throughout; the
        // author falls back to "publisher" when "creator" is absent.
        var title = GetStringOrFirst(metadata, "title") ?? "Unknown";
        var creator = GetStringOrFirst(metadata, "creator") 
            ?? GetStringOrFirst(metadata, "publisher");
        var description = GetStringOrFirst(metadata, "description");
        var date = GetStringOrFirst(metadata, "date");
        // The cover is the Archive thumbnail endpoint for the identifier rather than a file listed
        // in the metadata.
        var imageUrl = $"{BaseUrl}/services/img/{mangaId}";

        var tags = new List<Tag>();
        // A subject array gives one tag per non-empty entry, while a single string is treated as a
        // semicolon-separated list.
        if (metadata.TryGetProperty("subject", out var subjects))
        {
            if (subjects.ValueKind == JsonValueKind.Array)
            {
                foreach (var s in subjects.EnumerateArray())
                {
                    var tag = s.GetString();
                    if (!string.IsNullOrEmpty(tag))
                        tags.Add(new Tag { Id = tag, Label = tag });
                }
            }
            else if (subjects.ValueKind == JsonValueKind.String)
            {
                var tag = subjects.GetString();
                if (!string.IsNullOrEmpty(tag))
                {
                    // For example "Fashion; Vogue ;" yields the tags "Fashion" and "Vogue", with
                    // Id and Label both set to the text.
                    foreach (var part in tag.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                        tags.Add(new Tag { Id = part, Label = part });
                }
            }
        }

        // Strip HTML tags from description
        if (!string.IsNullOrEmpty(description))
            description = Regex.Replace(description, "<[^>]+>", "");

        // Prepend the publication date to the description
        if (!string.IsNullOrEmpty(date))
            description = "Published: " + date + "\n\n" + description;

        // Status is always Completed. When a date exists but the description is null, the
        // concatenation treats null as empty and Trim leaves just "Published: <date>".
        return new SourceManga
        {
            Id = mangaId,
            MangaInfo = new MangaInfo
            {
                Title = title,
                Author = creator,
                Description = description?.Trim(),
                Image = imageUrl,
                Status = MangaStatus.Completed,
                Tags = tags
            }
        };
    }

    public async Task<List<Chapter>> GetChaptersAsync(string mangaId)
    {
        var json = await ArchiveMetadataCache.GetAsync(_http, mangaId);
        var chapters = new List<Chapter>();
        // Derivative image file names take precedence over the page count when deciding whether
        // the issue has readable pages.
        var (fileNames, pageCount) = ParseFilesAndPageCount(json);

        var totalPages = fileNames.Count > 0 ? fileNames.Count : pageCount;
        int sortIndex = 0;

        // For example 3 derivative images give one chapter named "Read (3 pages)"; with no images
        // and imagecount 120 the name shows 120.
        if (totalPages > 0)
        {
            chapters.Add(new Chapter
            {
                Id = "read-pages",
                MangaId = mangaId,
                ChapterNumber = 1,
                Name = $"Read ({totalPages} pages)",
                SortingIndex = sortIndex++
            });
        }

        // Only reached when totalPages is 0, so an issue always returns exactly one chapter.
        if (chapters.Count == 0)
        {
            // No scan images — offer a link to the web reader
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
        // Any chapter id ending in "-web" returns details with no pages, matching the fallback
        // chapter id built in GetChaptersAsync.
        if (chapterId.EndsWith("-web"))
            return new ChapterDetails { Id = chapterId, MangaId = mangaId };

        var json = await ArchiveMetadataCache.GetAsync(_http, mangaId);

        // Strategy 1: build individual page images for the item
        var pages = ArchivePageHelper.BuildItemPages(json, mangaId);

        // Strategy 2: if no item pages, fall back to derivative image files or the page count
        if (pages.Count == 0)
        {
            // Reached only when BuildItemPages found nothing; image files are preferred, then
            // numbered page URLs from the page count.
            var (fileNames, pageCount) = ParseFilesAndPageCount(json);
            if (fileNames.Count > 0)
            {
                // Names are percent-escaped, so "page 1.jpg" becomes
                // ".../download/<id>/page%201.jpg".
                pages = fileNames.Select(name =>
                    $"{BaseUrl}/download/{mangaId}/{Uri.EscapeDataString(name)}"
                ).ToList();
                // The sort runs on the full escaped URL strings, which share a common prefix.
                pages.Sort(StringComparer.OrdinalIgnoreCase);
            }
            else if (pageCount > 0)
            {
                // For example pageCount 3 gives URLs ending page/n0, page/n1 and page/n2,
                // zero-based.
                pages = Enumerable.Range(0, pageCount)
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
    /// Collects derivative page image file names and the page count from the item metadata.
    /// </summary>
    private static (List<string> fileNames, int pageCount) ParseFilesAndPageCount(JsonElement json)
    {
        var fileNames = new List<string>();
        var pageCount = 0;

        if (json.TryGetProperty("metadata", out var md))
        {
            // imagecount may arrive as a string or a number; a value that does not parse leaves
            // pageCount at 0 because TryParse writes 0 on failure.
            if (md.TryGetProperty("imagecount", out var ic))
                int.TryParse(ic.ValueKind == JsonValueKind.String ? ic.GetString() : ic.ToString(), out pageCount);
        }

        // Without a "files" array the result is an empty name list and whatever imagecount
        // supplied.
        if (!json.TryGetProperty("files", out var files)) return (fileNames, pageCount);

        foreach (var f in files.EnumerateArray())
        {
            var name = f.TryGetProperty("name", out var n) ? n.GetString() : null;
            if (string.IsNullOrEmpty(name)) continue;
            var lower = name.ToLowerInvariant();

            // Grab individual page images — JPEG/PNG derivatives only
            if ((lower.EndsWith(".jpg") || lower.EndsWith(".jpeg") || lower.EndsWith(".png")))
            {
                // Only files whose source is "derivative" are kept, so original uploads with image
                // extensions are skipped.
                var src = f.TryGetProperty("source", out var s) ? s.GetString() : null;
                if (src == "derivative")
                    fileNames.Add(name);
            }

            // Grab page count from filecount field instead of downloading the zip
            if (pageCount == 0 && lower.EndsWith("_jp2.zip"))
            {
                // The zip's filecount is used only while pageCount is still 0, so imagecount wins,
                // and the first zip that parses to a non-zero count stops later ones.
                var fc = f.TryGetProperty("filecount", out var fcEl) ? fcEl.GetString() : null;
                if (!string.IsNullOrEmpty(fc))
                    int.TryParse(fc, out pageCount);
            }
        }

        // Ordinal case-insensitive ordering is textual, so "p10.jpg" sorts before "p2.jpg".
        fileNames.Sort(StringComparer.OrdinalIgnoreCase);
        return (fileNames, pageCount);
    }

    public async Task<PagedResults> GetSearchResultsAsync(SearchRequest query, object? metadata = null)
    {
        // Metadata carries the next page number from a previous call; anything other than an int
        // starts at page 1.
        int page = metadata is int p ? p : 1;

        // Build query
        var searchQuery = BaseFilter;
        // The title text goes into the query unescaped inside parentheses, e.g. "vogue" becomes
        // "(vogue) AND collection:(...) AND mediatype:texts".
        if (!string.IsNullOrWhiteSpace(query.Title))
            searchQuery = $"({query.Title}) AND {searchQuery}";

        // Filter by category if selected
        foreach (var tag in query.IncludedTags)
        {
            // Only tags with the "subject=" prefix filter; [8..] drops those eight characters, so
            // "subject=art" appends " AND subject:(art)".
            if (tag.Id.StartsWith("subject="))
                searchQuery += $" AND subject:({tag.Id[8..]})";
        }

        // Results come 20 per page, most downloaded first.
        var url = BuildSearchUrl(searchQuery, 20, page, "downloads desc");

        var json = await GetJsonAsync(url);
        var response = json.GetProperty("response");
        var numFound = response.GetProperty("numFound").GetInt32();
        var results = ParseSearchDocs(response);

        // With numFound 45, page 2 returns next page 3 (40 < 45) and page 3 returns null (60 is
        // not below 45).
        return new PagedResults
        {
            Results = results,
            Metadata = page * 20 < numFound ? page + 1 : null
        };
    }

    public Task<List<TagSection>> GetSearchTagsAsync()
    {
        var sections = new List<TagSection>();

        // The categories are fixed, so the result is wrapped with Task.FromResult without any
        // request.
        var subjectSection = new TagSection
        {
            Id = "subject",
            Label = "Category",
            Tags = new List<Tag>
            {
                new() { Id = "subject=fashion", Label = "Fashion" },
                new() { Id = "subject=photography", Label = "Photography" },
                new() { Id = "subject=art", Label = "Art" },
                new() { Id = "subject=design", Label = "Design" },
                new() { Id = "subject=architecture", Label = "Architecture" },
                new() { Id = "subject=science", Label = "Science" },
                new() { Id = "subject=technology", Label = "Technology" },
                new() { Id = "subject=nature", Label = "Nature" },
                new() { Id = "subject=travel", Label = "Travel" },
                new() { Id = "subject=sports", Label = "Sports" },
                new() { Id = "subject=music", Label = "Music" },
                new() { Id = "subject=cars", Label = "Cars" },
            }
        };

        sections.Add(subjectSection);
        return Task.FromResult(sections);
    }

    public async Task<List<HomeSection>> GetHomePageSectionsAsync()
    {
        ExtLog.Write("ScannedMagazines: loading homepage (parallel)");
        var sw = System.Diagnostics.Stopwatch.StartNew();

        // All four requests are started before any is awaited, so they run concurrently.
        var popularTask   = GetJsonAsync(BuildSearchUrl(BaseFilter, 20, 1, "downloads desc"));
        var recentTask    = GetJsonAsync(BuildSearchUrl(BaseFilter, 20, 1, "addeddate desc"));
        var fashionTask   = GetJsonAsync(BuildSearchUrl("subject:(fashion OR style OR vogue) AND collection:(magazine_rack OR magazines) AND mediatype:texts", 20, 1, "downloads desc"));
        var scienceTask   = GetJsonAsync(BuildSearchUrl("subject:(science OR nature OR geographic) AND collection:(magazine_rack OR magazines) AND mediatype:texts", 20, 1, "downloads desc"));

        JsonElement? popular = null, recent = null, fashion = null, science = null;

        // Each await has its own catch, so a failed or timed-out request only leaves that
        // section's JsonElement null.
        try { popular = await popularTask; } catch (Exception ex) { ExtLog.Write("ScannedMagazines popular FAILED: " + ex.Message); }
        try { recent = await recentTask; } catch (Exception ex) { ExtLog.Write("ScannedMagazines recent FAILED: " + ex.Message); }
        try { fashion = await fashionTask; } catch (Exception ex) { ExtLog.Write("ScannedMagazines fashion FAILED: " + ex.Message); }
        try { science = await scienceTask; } catch (Exception ex) { ExtLog.Write("ScannedMagazines science FAILED: " + ex.Message); }

        // The elapsed time covers the whole concurrent batch, not each request.
        ExtLog.Write($"ScannedMagazines: API calls done in {sw.ElapsedMilliseconds}ms");

        var sections = new List<HomeSection>();
        // Sections keep this fixed order; only the popular one is Featured, the others use
        // AddSection's default type.
        AddSection(sections, popular, "popular", "Most Popular", HomeSectionType.Featured);
        AddSection(sections, recent, "recent", "Recently Added");
        AddSection(sections, fashion, "fashion", "Fashion & Style");
        AddSection(sections, science, "science", "Science & Nature");

        ExtLog.Write($"ScannedMagazines: homepage done, {sections.Count} sections in {sw.ElapsedMilliseconds}ms");

        return sections;
    }

    public async Task<PagedResults> GetViewMoreItemsAsync(string sectionId, object? metadata = null)
    {
        int page = metadata is int p ? p : 1;
        string? extraQuery = null;
        string sort = "downloads desc";

        // The ids match the homepage section ids; "popular" and any unknown id fall through to the
        // base filter sorted by downloads.
        switch (sectionId)
        {
            case "recent":
                sort = "addeddate desc";
                break;
            case "fashion":
                extraQuery = "subject:(fashion OR style OR vogue)";
                break;
            case "science":
                extraQuery = "subject:(science OR nature OR geographic)";
                break;
        }

        // These subject clauses repeat the homepage queries so "view more" continues the same
        // result set.
        var q = string.IsNullOrEmpty(extraQuery)
            ? BaseFilter
            : extraQuery + " AND collection:(magazine_rack OR magazines) AND mediatype:texts";

        var url = BuildSearchUrl(q, 20, page, sort);
        var json = await GetJsonAsync(url);
        var response = json.GetProperty("response");
        var numFound = response.GetProperty("numFound").GetInt32();
        var results = ParseSearchDocs(response);

        return new PagedResults
        {
            Results = results,
            Metadata = page * 20 < numFound ? page + 1 : null
        };
    }

    private string BuildSearchUrl(string query, int rows, int page, string sort)
    {
        // Query and sort are percent-escaped, e.g. "downloads desc" becomes "downloads%20desc";
        // FieldParams is appended as already-formed parameters.
        return $"{BaseUrl}/advancedsearch.php?q={Uri.EscapeDataString(query)}{FieldParams}&sort[]={Uri.EscapeDataString(sort)}&output=json&rows={rows}&page={page}";
    }

    private async Task<JsonElement> GetJsonAsync(string url)
    {
        // The 20 second timeout covers sending, reading the body and parsing together.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        using var response = await _http.GetAsync(url, cts.Token);
        // Non-success HTTP statuses throw, which the homepage catches per section while search and
        // view-more let the exception reach the caller.
        response.EnsureSuccessStatusCode();
        var stream = await response.Content.ReadAsStreamAsync(cts.Token);
        using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: cts.Token);
        // The element is cloned because the JsonDocument is disposed when this method returns.
        return doc.RootElement.Clone();
    }

    private static List<PartialSourceManga> ParseSearchDocs(JsonElement response)
    {
        var results = new List<PartialSourceManga>();
        // A response without "docs" yields an empty list rather than an error.
        if (!response.TryGetProperty("docs", out var docs)) return results;

        foreach (var doc in docs.EnumerateArray())
        {
            var identifier = doc.TryGetProperty("identifier", out var id) ? id.GetString() : null;
            // Entries with no identifier are skipped, since the identifier is both the manga id
            // and part of the thumbnail URL.
            if (string.IsNullOrEmpty(identifier)) continue;

            var title = GetStringOrFirst(doc, "title") ?? "Unknown";
            var creator = GetStringOrFirst(doc, "creator");
            var image = $"{BaseUrl}/services/img/{identifier}";

            results.Add(new PartialSourceManga
            {
                MangaId = identifier,
                Title = title,
                Image = image,
                Subtitle = creator
            });
        }

        return results;
    }

    /// <summary>
    /// Safely gets a string from a JSON element that could be a string or array.
    /// </summary>
    private static string? GetStringOrFirst(JsonElement element, string property)
    {
        // Missing properties and values that are neither string nor array give null; for an array
        // the first non-empty entry wins, e.g. ["", "Life"] gives "Life".
        if (!element.TryGetProperty(property, out var prop)) return null;

        if (prop.ValueKind == JsonValueKind.String)
            return prop.GetString();

        if (prop.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in prop.EnumerateArray())
            {
                var s = item.GetString();
                if (!string.IsNullOrEmpty(s)) return s;
            }
        }

        return null;
    }

    private static void AddSection(List<HomeSection> sections, JsonElement? data, string id, string title,
        HomeSectionType type = HomeSectionType.SingleRowNormal)
    {
        // A null value means the request failed; a missing "response" or zero parsed items also
        // adds no section, so the homepage can end up with fewer than four.
        if (!data.HasValue) return;
        if (!data.Value.TryGetProperty("response", out var resp)) return;
        var items = ParseSearchDocs(resp);
        if (items.Count > 0)
        {
            // ContainsMoreItems is always true; the section id is what GetViewMoreItemsAsync later
            // switches on.
            sections.Add(new HomeSection
            {
                Id = id,
                Title = title,
                Items = items,
                ContainsMoreItems = true,
                Type = type
            });
        }
    }
}
