/*
 * Adapts Internet Archive items tagged as textbooks into the app's manga-source interface,
 * treating each item as a novel. Search, homepage and view-more calls build advancedsearch URLs
 * with BuildSearchUrl, fetch them through GetJsonAsync and map the returned docs with
 * ParseSearchDocs. Details, chapter lists and chapter details read item metadata through
 * ArchiveMetadataCache.GetAsync. Chapters are the item's EPUB and PDF file names, which
 * GetChapterDetailsAsync turns into pages or a download URL. Paging state is the next page number,
 * passed back to the caller as the results' metadata object.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;
using Tanuki.Models;
using Tanuki.Services;
using Tanuki.Services.Extensions;
using Tanuki.Services.Sources;

namespace Tanuki.Services.Sources;

public sealed class ArchiveTextbooksSource : IMangaSource
{
    /// <summary>
    /// Every request this class makes goes through this injected client, either directly or via
    /// ArchiveMetadataCache.
    /// </summary>
    private readonly HttpClient _http;
    private const string BaseUrl = "https://archive.org";
    /// <summary>
    /// Every search query starts from this filter, and the other conditions are ANDed onto it.
    /// </summary>
    private const string BaseFilter = "subject:(textbook) AND mediatype:texts";

    /// <summary>
    /// Built once: each field becomes an "&amp;fl[]=name" fragment, giving
    /// "&amp;fl[]=identifier&amp;fl[]=title...", which is appended unescaped to every search URL.
    /// </summary>
    private static readonly string FieldParams = string.Join("", new[] { "identifier", "title", "creator", "description", "subject", "downloads", "date" }
        .Select(f => "&fl[]=" + f));

    public SourceInfo Info { get; } = new()
    {
        Id = "archive-textbooks",
        Name = "Archive Textbooks",
        Version = "1.0.0",
        Author = "Tanuki",
        Description = "Thousands of free college & university textbooks from the Internet Archive",
        WebsiteBaseUrl = "https://archive.org",
        Intents = SourceIntents.HomepageSections | SourceIntents.NovelChapters,
        ContentType = SourceContentType.Novel
    };

    public ArchiveTextbooksSource(HttpClient http)
    {
        _http = http;
    }

    /// <summary>
    /// GetProperty throws if the item has no "metadata" object; a missing title falls back to
    /// "Unknown".
    /// </summary>
    public async Task<SourceManga> GetMangaDetailsAsync(string mangaId)
    {
        var metadata = await ArchiveMetadataCache.GetAsync(_http, mangaId);
        var meta = metadata.GetProperty("metadata");
        var title = GetStringOrFirst(meta, "title") ?? "Unknown";
        var author = GetStringOrFirst(meta, "creator");
        var description = GetStringOrFirst(meta, "description");
        var date = GetStringOrFirst(meta, "date");
        // The cover comes from the archive thumbnail service keyed by identifier, not from a
        // metadata field.
        var image = $"https://archive.org/services/img/{mangaId}";

        var tags = new List<Tag>();
        // The subject field may be an array or a single string; a string is split on semicolons,
        // so "Math; Algebra" becomes the tags "Math" and "Algebra". Any other JSON kind yields no
        // tags.
        if (meta.TryGetProperty("subject", out var subjects))
        {
            if (subjects.ValueKind == JsonValueKind.Array)
            {
                foreach (var s in subjects.EnumerateArray())
                {
                    var txt = s.GetString();
                    if (!string.IsNullOrEmpty(txt))
                        tags.Add(new Tag { Id = txt, Label = txt });
                }
            }
            else if (subjects.ValueKind == JsonValueKind.String)
            {
                var txt = subjects.GetString();
                if (!string.IsNullOrEmpty(txt))
                {
                    foreach (var part in txt.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                        tags.Add(new Tag { Id = part, Label = part });
                }
            }
        }

        if (!string.IsNullOrEmpty(description))
        {
            // This simple regex removes markup tags only, so entities such as &amp; are left as
            // they are.
            description = Regex.Replace(description, "<[^>]+>", "");
        }

        if (!string.IsNullOrEmpty(date))
        {
            // A null description interpolates as empty, giving "Published: 1999\n\n", which the
            // later Trim reduces to "Published: 1999".
            description = $"Published: {date}\n\n{description}";
        }

        return new SourceManga
        {
            Id = mangaId,
            MangaInfo = new MangaInfo
            {
                Title = title,
                Author = author,
                Description = description?.Trim(),
                Image = image,
                Status = MangaStatus.Completed,
                Tags = tags
            }
        };
    }

    /// <summary>
    /// Only file names ending in .epub or .pdf, compared case-insensitively, become chapters, and
    /// each chapter id is the file name.
    /// </summary>
    public async Task<List<Chapter>> GetChaptersAsync(string mangaId)
    {
        var metadata = await ArchiveMetadataCache.GetAsync(_http, mangaId);
        var chapters = new List<Chapter>();

        var epubNames = new List<string>();
        var pdfNames = new List<string>();

        // Without a files property no names are collected, and the web fallback below is added.
        if (metadata.TryGetProperty("files", out var files))
        {
            // EnumerateArray throws if "files" is present but not an array.
            foreach (var file in files.EnumerateArray())
            {
                var name = file.TryGetProperty("name", out var n) ? n.GetString() : null;
                if (string.IsNullOrEmpty(name))
                    continue;

                if (name.EndsWith(".epub", StringComparison.OrdinalIgnoreCase))
                    epubNames.Add(name);
                else if (name.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                    pdfNames.Add(name);
            }
        }

        // Chapter numbers and sorting indexes follow the order of the list returned by
        // DedupeByStem, starting at 1 and 0.
        var orderedNames = ArchivePageHelper.DedupeByStem(epubNames, pdfNames);
        for (var i = 0; i < orderedNames.Count; i++)
        {
            var name = orderedNames[i];
            chapters.Add(new Chapter
            {
                Id = name,
                MangaId = mangaId,
                ChapterNumber = i + 1,
                Name = orderedNames.Count == 1 ? "Read" : Path.GetFileNameWithoutExtension(name),
                SortingIndex = i
            });
        }

        // The "-web" suffix on this fallback id is what GetChapterDetailsAsync checks to skip
        // building a download URL and pages.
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

    /// <summary>
    /// The chapter id is the file name, escaped into the download path, so "my book.pdf" becomes
    /// "my%20book.pdf".
    /// </summary>
    public async Task<ChapterDetails> GetChapterDetailsAsync(string mangaId, string chapterId)
    {
        var epubUrl = chapterId.EndsWith("-web") ? null
            : $"{BaseUrl}/download/{mangaId}/{Uri.EscapeDataString(chapterId)}";

        List<string> filePages = new();
        if (!chapterId.EndsWith("-web"))
        {
            try
            {
                var metadata = await ArchiveMetadataCache.GetAsync(_http, mangaId);
                filePages = ArchivePageHelper.BuildPagesForFile(metadata, mangaId, chapterId);
            }
            catch { /* best-effort; fall back to download URL */ }
        }

        return new ChapterDetails
        {
            Id = chapterId,
            MangaId = mangaId,
            Pages = filePages,
            EpubUrl = filePages.Count == 0 ? epubUrl : null
        };
    }

    /// <summary>
    /// The metadata argument carries the page number from the previous result; anything that is not
    /// an int starts at page 1.
    /// </summary>
    public async Task<PagedResults> GetSearchResultsAsync(SearchRequest query, object? metadata = null)
    {
        var page = metadata is int i ? i : 1;
        var q = BaseFilter;

        if (!string.IsNullOrWhiteSpace(query.Title))
            q = $"({query.Title}) AND {q}";

        // Only tags whose id starts with "subject=" are used; [8..] drops that 8-character prefix,
        // so "subject=law" adds " AND subject:(law)".
        foreach (var tag in query.IncludedTags)
            if (tag.Id.StartsWith("subject="))
                q += $" AND subject:({tag.Id[8..]})";

        var url = BuildSearchUrl(q, 20, page, "downloads desc");
        var root = await GetJsonAsync(url);
        var resp = root.GetProperty("response");
        var numFound = resp.GetProperty("numFound").GetInt32();
        var results = ParseSearchDocs(resp);

        return new PagedResults
        {
            Results = results,
            Metadata = page * 20 < numFound ? page + 1 : null
        };
    }

    /// <summary>
    /// The tag ids carry the "subject=" prefix that GetSearchResultsAsync looks for and strips.
    /// </summary>
    public Task<List<TagSection>> GetSearchTagsAsync()
    {
        return Task.FromResult(new List<TagSection>
        {
            new()
            {
                Id = "subject",
                Label = "Subject",
                Tags = new List<Tag>
                {
                    new() { Id = "subject=mathematics", Label = "Mathematics" },
                    new() { Id = "subject=physics", Label = "Physics" },
                    new() { Id = "subject=chemistry", Label = "Chemistry" },
                    new() { Id = "subject=biology", Label = "Biology" },
                    new() { Id = "subject=computer science", Label = "Computer Science" },
                    new() { Id = "subject=engineering", Label = "Engineering" },
                    new() { Id = "subject=economics", Label = "Economics" },
                    new() { Id = "subject=business", Label = "Business" },
                    new() { Id = "subject=psychology", Label = "Psychology" },
                    new() { Id = "subject=history", Label = "History" },
                    new() { Id = "subject=philosophy", Label = "Philosophy" },
                    new() { Id = "subject=law", Label = "Law" },
                    new() { Id = "subject=medicine", Label = "Medicine" },
                    new() { Id = "subject=sociology", Label = "Sociology" },
                    new() { Id = "subject=political science", Label = "Political Science" },
                    new() { Id = "subject=art", Label = "Art" }
                }
            }
        });
    }

    /// <summary>
    /// Query and sort are escaped, but FieldParams is appended as is; page is passed through
    /// unchanged and starts at 1 in every caller here.
    /// </summary>
    private string BuildSearchUrl(string query, int rows, int page, string sort)
    {
        return $"{BaseUrl}/advancedsearch.php" +
               $"?q={Uri.EscapeDataString(query)}" +
               FieldParams +
               $"&sort[]={Uri.EscapeDataString(sort)}" +
               $"&output=json&rows={rows}&page={page}";
    }

    private async Task<JsonElement> GetJsonAsync(string url)
    {
        // One 20-second token bounds the request, the body read and the parse together; a timeout
        // surfaces to the caller as an exception.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        using var response = await _http.GetAsync(url, cts.Token);
        response.EnsureSuccessStatusCode();
        using var stream = await response.Content.ReadAsStreamAsync(cts.Token);
        using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: cts.Token);
        // The root is cloned because the document is disposed when this method returns, and the
        // returned element must outlive it.
        return doc.RootElement.Clone();
    }

    /// <summary>
    /// Returns an empty list when there is no docs array; entries without an identifier are
    /// skipped.
    /// </summary>
    private static List<PartialSourceManga> ParseSearchDocs(JsonElement response)
    {
        var items = new List<PartialSourceManga>();
        if (!response.TryGetProperty("docs", out var docs)) return items;

        foreach (var doc in docs.EnumerateArray())
        {
            var id = doc.TryGetProperty("identifier", out var idEl) ? idEl.GetString() : null;
            if (string.IsNullOrEmpty(id)) continue;

            var title = GetStringOrFirst(doc, "title") ?? "Unknown";
            var creator = GetStringOrFirst(doc, "creator");
            var image = $"https://archive.org/services/img/{id}";

            items.Add(new PartialSourceManga
            {
                MangaId = id,
                Title = title,
                Image = image,
                Subtitle = creator
            });
        }

        return items;
    }

    /// <summary>
    /// Archive fields may be a string or an array, so this returns the string itself or the first
    /// non-empty array entry, and null otherwise. GetString throws on non-string array entries.
    /// </summary>
    private static string? GetStringOrFirst(JsonElement element, string property)
    {
        if (!element.TryGetProperty(property, out var value))
            return null;

        if (value.ValueKind == JsonValueKind.String)
            return value.GetString();

        if (value.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in value.EnumerateArray())
            {
                var text = item.GetString();
                if (!string.IsNullOrEmpty(text))
                    return text;
            }
        }

        return null;
    }

    /// <summary>
    /// A section is added only if its fetch succeeded, has a response and parses to at least one
    /// result, so the homepage can have fewer than five sections.
    /// </summary>
    private static void AddSection(List<HomeSection> sections, JsonElement? data, string id, string title,
        HomeSectionType type = HomeSectionType.SingleRowNormal)
    {
        if (!data.HasValue) return;
        if (!data.Value.TryGetProperty("response", out var resp)) return;
        var results = ParseSearchDocs(resp);
        if (results.Count == 0) return;

        sections.Add(new HomeSection
        {
            Id = id,
            Title = title,
            Items = results,
            ContainsMoreItems = true,
            Type = type
        });
    }

    public async Task<List<HomeSection>> GetHomePageSectionsAsync()
    {
        ExtLog.Write("ArchiveTextbooks: loading homepage (parallel)");
        var sw = Stopwatch.StartNew();

        // All five requests are started before any is awaited, so they run concurrently; the
        // awaits below only collect their results.
        var popularTask = GetJsonAsync(BuildSearchUrl(BaseFilter, 20, 1, "downloads desc"));
        var mathTask = GetJsonAsync(BuildSearchUrl($"subject:(mathematics) AND subject:(textbook) AND mediatype:texts", 20, 1, "downloads desc"));
        var csTask = GetJsonAsync(BuildSearchUrl($"subject:(\"computer science\") AND subject:(textbook) AND mediatype:texts", 20, 1, "downloads desc"));
        var scienceTask = GetJsonAsync(BuildSearchUrl($"subject:(science OR physics OR chemistry OR biology) AND subject:(textbook) AND mediatype:texts", 20, 1, "downloads desc"));
        var engTask = GetJsonAsync(BuildSearchUrl($"subject:(engineering) AND subject:(textbook) AND mediatype:texts", 20, 1, "downloads desc"));

        JsonElement? popular = null, math = null, cs = null, science = null, eng = null;
        // Each await has its own catch, so one failed request is logged and skipped without losing
        // the others.
        try { popular = await popularTask; } catch (Exception ex) { ExtLog.Write("ArchiveTextbooks popular FAILED: " + ex.Message); }
        try { math = await mathTask; } catch (Exception ex) { ExtLog.Write("ArchiveTextbooks math FAILED: " + ex.Message); }
        try { cs = await csTask; } catch (Exception ex) { ExtLog.Write("ArchiveTextbooks cs FAILED: " + ex.Message); }
        try { science = await scienceTask; } catch (Exception ex) { ExtLog.Write("ArchiveTextbooks science FAILED: " + ex.Message); }
        try { eng = await engTask; } catch (Exception ex) { ExtLog.Write("ArchiveTextbooks eng FAILED: " + ex.Message); }

        ExtLog.Write($"ArchiveTextbooks: API calls done in {sw.ElapsedMilliseconds}ms");

        var sections = new List<HomeSection>();
        // The section ids here must match the cases in GetViewMoreItemsAsync for "view more" to
        // run the same query.
        AddSection(sections, popular, "popular", "Popular Textbooks", HomeSectionType.Featured);
        AddSection(sections, math, "math", "Mathematics");
        AddSection(sections, cs, "cs", "Computer Science");
        AddSection(sections, science, "science", "Science");
        AddSection(sections, eng, "engineering", "Engineering");

        ExtLog.Write($"ArchiveTextbooks: homepage done, {sections.Count} sections in {sw.ElapsedMilliseconds}ms");
        return sections;
    }

    public async Task<PagedResults> GetViewMoreItemsAsync(string sectionId, object? metadata = null)
    {
        var page = metadata is int i ? i : 1;
        // Unknown ids, including "popular", map to an empty query, so the plain base filter is
        // used, matching the popular homepage request.
        var query = sectionId switch
        {
            "math" => "subject:(mathematics)",
            "cs" => "subject:(\"computer science\")",
            "science" => "subject:(science OR physics OR chemistry OR biology)",
            "engineering" => "subject:(engineering)",
            _ => ""
        };
        // Known sections get the same textbook and mediatype filter that the homepage queries use.
        var q = string.IsNullOrEmpty(query) ? BaseFilter : $"{query} AND subject:(textbook) AND mediatype:texts";
        var url = BuildSearchUrl(q, 20, page, "downloads desc");
        var root = await GetJsonAsync(url);
        var resp = root.GetProperty("response");
        var numFound = resp.GetProperty("numFound").GetInt32();
        var results = ParseSearchDocs(resp);

        return new PagedResults
        {
            Results = results,
            Metadata = page * 20 < numFound ? page + 1 : null
        };
    }
}
