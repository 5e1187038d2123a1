/*
 * Turns Project Gutenberg's OPDS Atom feeds into the app's source model. Every catalog call goes
 * through GetXmlAsync against the mobile host, and the results are parsed with LINQ to XML into
 * list items or a book detail. Each book is served as a single EPUB chapter. Search and view-more
 * paging pass a 1-based start_index as metadata and advance it by PageSize while the feed has a
 * "next" link. The homepage fires three feed requests at once and drops any section whose request
 * fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Tanuki.Models;
using Tanuki.Services.Extensions;

namespace Tanuki.Services.Sources;

/// <summary>
/// Project Gutenberg — 70,000+ free public domain ebooks. Catalog comes from the
/// host's mobile OPDS feed (Atom XML); reading is a native EPUB. The feed exposes
/// covers and pagination links.
/// </summary>
public sealed partial class GutenbergSource(HttpClient http) : IMangaSource
{
    private readonly HttpClient _http = http;

    /// <summary>
    /// Atom holds the feed, entry and link elements, Dct holds the language, and Xhtml holds the
    /// paragraphs inside an entry's content.
    /// </summary>
    private static readonly XNamespace Atom = "http://www.w3.org/2005/Atom";
    private static readonly XNamespace Dct = "http://purl.org/dc/terms/";
    private static readonly XNamespace Xhtml = "http://www.w3.org/1999/xhtml";

    private const string FeedBase = "https://m.gutenberg.org";   // OPDS (catalog, pagination)
    private const string AssetBase = "https://www.gutenberg.org"; // covers + EPUB files
    /// <summary>
    /// This is the step added to start_index when a next link exists, so start 1 gives 26 and then
    /// 51.
    /// </summary>
    private const int PageSize = 25;

    public SourceInfo Info { get; } = new()
    {
        Id = "gutenberg",
        Name = "Project Gutenberg",
        Version = "2.0.0",
        Author = "Tanuki",
        Description = "70,000+ free public domain ebooks",
        WebsiteBaseUrl = "https://www.gutenberg.org",
        Intents = SourceIntents.HomepageSections | SourceIntents.NovelChapters,
        ContentType = SourceContentType.Novel,
    };

    /// <summary>
    /// Fetches the book's own feed and parses its first entry. HTTP errors and timeouts propagate
    /// to the caller.
    /// </summary>
    public async Task<SourceManga> GetMangaDetailsAsync(string mangaId)
    {
        var doc = await GetXmlAsync($"/ebooks/{mangaId}.opds");
        return ParseBookDetail(doc, mangaId);
    }

    /// <summary>
    /// Always returns exactly one chapter, whose Id is the book id plus "-epub".
    /// GetChapterDetailsAsync only echoes that Id back.
    /// </summary>
    public Task<List<Chapter>> GetChaptersAsync(string mangaId) =>
        Task.FromResult(new List<Chapter>
        {
            new()
            {
                Id = $"{mangaId}-epub",
                MangaId = mangaId,
                ChapterNumber = 1,
                Name = "Full Book (EPUB)",
                SortingIndex = 0
            }
        });

    public async Task<ChapterDetails> GetChapterDetailsAsync(string mangaId, string chapterId)
    {
        string? epubUrl = null;
        // Any fetch or parse failure is swallowed, so the reader still gets a URL.
        try
        {
            var doc = await GetXmlAsync($"/ebooks/{mangaId}.opds");
            epubUrl = FindEpubUrl(doc);
        }
        catch { }
        // Used when the feed failed or had no EPUB acquisition link, and builds the ".epub.images"
        // URL on the asset host.
        epubUrl ??= $"{AssetBase}/ebooks/{mangaId}.epub.images";
        return new ChapterDetails { Id = chapterId, MangaId = mangaId, EpubUrl = epubUrl };
    }

    public async Task<PagedResults> GetSearchResultsAsync(SearchRequest query, object? metadata = null)
    {
        // Metadata is the next start_index from the previous page. Anything that isn't an int,
        // such as null on the first call, starts at 1.
        var start = metadata is int i ? i : 1;
        var terms = new List<string>();
        if (!string.IsNullOrWhiteSpace(query.Title)) terms.Add(query.Title.Trim());
        foreach (var tag in query.IncludedTags)
        {
            var val = tag.Id;
            // A tag id may be "key=value", and only the text after the first '=' is used, so
            // "topic=poetry" becomes "poetry". Ids with no '=', like "fiction", are used whole.
            var eq = val.IndexOf('=');
            if (eq >= 0) val = val[(eq + 1)..];
            if (!string.IsNullOrWhiteSpace(val)) terms.Add(val);
        }

        var search = string.Join(" ", terms);
        // With no title and no tags this falls back to the most-downloaded listing. Otherwise the
        // space-joined terms are escaped into one query, with no sort_order.
        var path = string.IsNullOrWhiteSpace(search)
            ? $"/ebooks/search.opds/?sort_order=downloads&start_index={start}"
            : $"/ebooks/search.opds/?query={Uri.EscapeDataString(search)}&start_index={start}";

        var doc = await GetXmlAsync(path);
        // A null Metadata tells the caller there are no more pages.
        return new PagedResults
        {
            Results = ParseBookList(doc),
            Metadata = HasNext(doc) ? start + PageSize : null
        };
    }

    public Task<List<TagSection>> GetSearchTagsAsync() =>
        Task.FromResult(new List<TagSection>
        {
            new()
            {
                // The tag ids are plain words, so they go straight into the search query.
                Id = "topic",
                Label = "Topic",
                Tags =
                [
                    new() { Id = "children", Label = "Children" },
                    new() { Id = "fiction", Label = "Fiction" },
                    new() { Id = "history", Label = "History" },
                    new() { Id = "philosophy", Label = "Philosophy" },
                    new() { Id = "poetry", Label = "Poetry" },
                    new() { Id = "science", Label = "Science" }
                ]
            }
        });

    public async Task<List<HomeSection>> GetHomePageSectionsAsync()
    {
        ExtLog.Write("Gutenberg: loading homepage sections (parallel)");
        var sw = System.Diagnostics.Stopwatch.StartNew();

        // Fire all 3 requests concurrently — they're independent.
        var popularTask = GetXmlAsync("/ebooks/search.opds/?sort_order=downloads");
        var fictionTask = GetXmlAsync("/ebooks/search.opds/?sort_order=downloads&query=fiction");
        var scienceTask = GetXmlAsync("/ebooks/search.opds/?sort_order=downloads&query=science");

        // The three results are awaited one at a time, each in its own try, so one failed request
        // doesn't discard the others. Sections keep the fixed order popular, fiction, science.
        XDocument? popular = null;
        XDocument? fiction = null;
        XDocument? science = null;
        try { popular = await popularTask; } catch (Exception ex) { ExtLog.Write("Gutenberg popular FAILED: " + ex.Message); }
        try { fiction = await fictionTask; } catch (Exception ex) { ExtLog.Write("Gutenberg fiction FAILED: " + ex.Message); }
        try { science = await scienceTask; } catch (Exception ex) { ExtLog.Write("Gutenberg science FAILED: " + ex.Message); }

        ExtLog.Write($"Gutenberg: OPDS calls done in {sw.ElapsedMilliseconds}ms");

        var sections = new List<HomeSection>();
        if (popular is not null)
        {
            var items = ParseBookList(popular);
            // A feed with no book entries adds no section. These section Ids are the ones
            // GetViewMoreItemsAsync switches on.
            if (items.Count > 0) sections.Add(new HomeSection { Id = "popular", Title = "Most Downloaded", Items = items, ContainsMoreItems = true, Type = HomeSectionType.Featured });
        }
        if (fiction is not null)
        {
            var items = ParseBookList(fiction);
            if (items.Count > 0) sections.Add(new HomeSection { Id = "fiction", Title = "Fiction", Items = items, ContainsMoreItems = true });
        }
        if (science is not null)
        {
            var items = ParseBookList(science);
            if (items.Count > 0) sections.Add(new HomeSection { Id = "science", Title = "Science", Items = items, ContainsMoreItems = true });
        }

        ExtLog.Write($"Gutenberg: homepage done, {sections.Count} sections, {sections.Sum(s => s.Items.Count)} items total in {sw.ElapsedMilliseconds}ms");
        return sections;
    }

    public async Task<PagedResults> GetViewMoreItemsAsync(string sectionId, object? metadata = null)
    {
        var start = metadata is int i ? i : 1;
        // Any other section id, including "popular", gets the unfiltered downloads listing.
        var extra = sectionId switch
        {
            "fiction" => "&query=fiction",
            "science" => "&query=science",
            _ => ""
        };

        var doc = await GetXmlAsync($"/ebooks/search.opds/?sort_order=downloads{extra}&start_index={start}");
        return new PagedResults
        {
            Results = ParseBookList(doc),
            Metadata = HasNext(doc) ? start + PageSize : null
        };
    }

    private async Task<XDocument> GetXmlAsync(string path)
    {
        // The 15-second limit covers the request, the body read and the XML parse, and
        // cancellation reaches the caller as an exception.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        using var response = await _http.GetAsync(FeedBase + path, cts.Token);
        // A non-success status throws here, before any parsing.
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(cts.Token);
        return await XDocument.LoadAsync(stream, LoadOptions.None, cts.Token);
    }

    /// <summary>
    /// Only root-level link elements whose rel is exactly "next" count.
    /// </summary>
    private static bool HasNext(XDocument doc) =>
        doc.Root!.Elements(Atom + "link").Any(l => (string?)l.Attribute("rel") == "next");

    /// <summary>
    /// Builds list items from every root-level entry that has a numeric book id in its Atom id.
    /// Other entries are skipped.
    /// </summary>
    private static List<PartialSourceManga> ParseBookList(XDocument doc)
    {
        var results = new List<PartialSourceManga>();
        foreach (var entry in doc.Root!.Elements(Atom + "entry"))
        {
            var id = entry.Element(Atom + "id")?.Value ?? "";
            // For an id ending in "/ebooks/1342", group 1 is "1342".
            var m = BookIdRegex().Match(id);
            if (!m.Success) continue;
            var bookId = m.Groups[1].Value;
            var title = entry.Element(Atom + "title")?.Value?.Trim() ?? "Unknown";
            // The entry's content text becomes the subtitle, and blank content becomes null.
            var content = entry.Element(Atom + "content")?.Value?.Trim();
            results.Add(new PartialSourceManga
            {
                MangaId = bookId,
                Title = title,
                Image = CoverUrl(bookId),
                Subtitle = string.IsNullOrWhiteSpace(content) ? null : content
            });
        }
        return results;
    }

    /// <summary>
    /// Captures the first run of digits that follows "/ebooks/".
    /// </summary>
    [GeneratedRegex(@"/ebooks/(\d+)")]
    private static partial Regex BookIdRegex();

    /// <summary>
    /// Reads only the first entry. If the feed has none, the result is titled "Unknown", with no
    /// author and no tags, an empty description and language "en". Status is always Completed.
    /// </summary>
    private static SourceManga ParseBookDetail(XDocument doc, string mangaId)
    {
        var entry = doc.Root!.Elements(Atom + "entry").FirstOrDefault();

        var title = entry?.Element(Atom + "title")?.Value?.Trim() ?? "Unknown";
        // Uses the first author name that isn't blank, or null when there is none.
        var author = entry?.Elements(Atom + "author")
            .Select(a => a.Element(Atom + "name")?.Value)
            .FirstOrDefault(n => !string.IsNullOrWhiteSpace(n));

        var tags = new List<Tag>();
        if (entry is not null)
        {
            foreach (var cat in entry.Elements(Atom + "category"))
            {
                var scheme = (string?)cat.Attribute("scheme");
                var term = (string?)cat.Attribute("term");
                if (string.IsNullOrWhiteSpace(term) || scheme is null) continue;
                // Only categories whose scheme contains "LCSH" become tags, with the term used as
                // both Id and Label. Duplicates are not removed.
                if (scheme.Contains("LCSH"))
                    tags.Add(new Tag { Id = term, Label = term });
            }
        }

        // Description lives inside content as an xhtml paragraph starting with "Summary:".
        var summary = ExtractSummary(entry);
        // With no summary paragraph, the description becomes the tag labels, so tags "A" and "B"
        // give "A, B".
        if (string.IsNullOrEmpty(summary) && tags.Count > 0)
            summary = string.Join(", ", tags.Select(t => t.Label));

        // A missing or blank dc:language defaults to "en" below.
        var language = entry?.Element(Dct + "language")?.Value;

        return new SourceManga
        {
            Id = mangaId,
            MangaInfo = new MangaInfo
            {
                Title = title,
                Author = author,
                Description = summary,
                Image = CoverUrl(mangaId),
                Status = MangaStatus.Completed,
                Tags = tags,
                Language = string.IsNullOrWhiteSpace(language) ? "en" : language
            }
        };
    }

    /// <summary>
    /// Returns the text after the "Summary:" label in the first xhtml paragraph that starts with
    /// it, ignoring case. Paragraph Value joins nested text too. Returns "" when there is no
    /// content or no such paragraph.
    /// </summary>
    private static string ExtractSummary(XElement? entry)
    {
        var content = entry?.Element(Atom + "content");
        if (content is null) return "";
        var para = content.Descendants(Xhtml + "p")
            .FirstOrDefault(p => p.Value.TrimStart().StartsWith("Summary:", StringComparison.OrdinalIgnoreCase));
        if (para is null) return "";
        var text = para.Value.Trim();
        // The paragraph was chosen because it starts with the label, so idx is found, and
        // "Summary: A tale." yields "A tale.".
        var idx = text.IndexOf("Summary:", StringComparison.OrdinalIgnoreCase);
        if (idx >= 0) text = text[(idx + "Summary:".Length)..].Trim();
        return text;
    }

    private static string? FindEpubUrl(XDocument doc)
    {
        // Gathers the href of every link, across all entries, whose type is exactly
        // application/epub+zip and whose rel contains "acquisition". Returns null when none has a
        // non-empty href.
        var hrefs = doc.Root!.Elements(Atom + "entry")
            .SelectMany(e => e.Elements(Atom + "link"))
            .Where(l => (string?)l.Attribute("type") == "application/epub+zip"
                        && ((string?)l.Attribute("rel"))?.Contains("acquisition") == true)
            .Select(l => (string?)l.Attribute("href"))
            .Where(h => !string.IsNullOrEmpty(h))
            .ToList();

        // ".epub.images" carries images, TOC, graphics and covers, so prefer it over
        // the plain ".epub" build; fall back to any EPUB link otherwise.
        return hrefs.FirstOrDefault(h => h!.Contains(".images")) ?? hrefs.FirstOrDefault();
    }

    /// <summary>
    /// Builds the cover URL from a fixed pattern without checking it exists, so id "84" gives
    /// ".../cache/epub/84/pg84.cover.medium.jpg".
    /// </summary>
    private static string CoverUrl(string id) =>
        $"{AssetBase}/cache/epub/{id}/pg{id}.cover.medium.jpg";
}
