/*
 * Presents Internet Archive comic items as manga through an advancedsearch query that limits
 * results to the comic collections and the texts mediatype. Search, tag, homepage and "more"
 * listings build a query string with BuildSearchUrl, fetch it through GetJsonAsync and turn the
 * "docs" array into partial entries with ParseSearchDocs. Details, chapters and pages instead read
 * an item's metadata through ArchiveMetadataCache, and ParseFilesForComics sorts the item's files
 * into reader images, download files and a page count hint. Chapter ids link the listing to page
 * loading: "read-pages" is the image reader, a file name is one download, and an id ending in
 * "-web" is the link to the item page.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;
using Tanuki.Models;
using Tanuki.Services.Extensions;

namespace Tanuki.Services.Sources;

/// <summary>
/// Archive.org Comic Book Collection source.
/// Uses the Internet Archive advancedsearch API to find comic book items,
/// then pulls download URLs and raw image pages.
///
/// Reading flow: each item's files are listed via ArchiveMetadataCache and
/// given extension-driven labels. No single file type is required: derivative
/// JPG/PNG images become the reader chapter, CBR/CBZ/PDF files become
/// download chapters, and items with neither get a web link.
/// </summary>
public sealed class ArchiveComicsSource : IMangaSource
{
    /// <summary>
    /// Shared client used for every search request and passed to ArchiveMetadataCache for item
    /// metadata.
    /// </summary>
    private readonly HttpClient _http;

    private const string BaseUrl = "https://archive.org";

    // Filter for comic book items (books and texts implied — Internet Archive comic
    // items are all cataloged under mediatype:texts regardless of being drawn/scanned)
    private const string BaseFilter = "collection:(comics OR comic_books OR digitalcomics) AND mediatype:texts";

    /// <summary>
    /// Builds the fixed field list appended to every search URL, as
    /// "&amp;fl[]=identifier&amp;fl[]=title&amp;fl[]=creator" and so on for the seven names, so
    /// search docs carry only these fields.
    /// </summary>
    private static readonly string FieldParams = string.Join("",
        new[] { "identifier", "title", "creator", "description", "subject", "downloads", "date" }
            .Select(f => $"&fl[]={f}"));

    public SourceInfo Info { get; } = new()
    {
        Id = "archive-comics",
        Name = "Archive Comics",
        Version = "1.0.0",
        Author = "Tanuki",
        Description = "Massive free comic book archive from the Internet Archive",
        WebsiteBaseUrl = "https://archive.org",
        Intents = SourceIntents.MangaChapters | SourceIntents.HomepageSections,
        ContentType = SourceContentType.Manga
    };

    /// <summary>
    /// The given client is stored as is and used for every request this source makes.
    /// </summary>
    public ArchiveComicsSource(HttpClient http)
    {
        _http = http;
    }

    // ---- Details ----

    public async Task<SourceManga> GetMangaDetailsAsync(string mangaId)
    {
        // The item metadata JSON must contain a "metadata" object, because GetProperty throws when
        // it is missing.
        var data = await ArchiveMetadataCache.GetAsync(_http, mangaId);
        var meta = data.GetProperty("metadata");

        string title = GetStringOrFirst(meta, "title") ?? "Unknown";
        string? author = GetStringOrFirst(meta, "creator");
        string? description = GetStringOrFirst(meta, "description");
        string? date = GetStringOrFirst(meta, "date");
        // The cover is the Internet Archive thumbnail service URL for the identifier, so it is
        // built without checking that any image file exists.
        string image = $"{BaseUrl}/services/img/{mangaId}";

        // Subject tags (superhero, action, comics, etc.)
        var tags = new List<Tag>();
        // Subjects arrive either as a JSON array of strings or as one semicolon separated string.
        // For example, "superhero; action" yields the two tags "superhero" and "action", each with
        // an id equal to its label.
        if (meta.TryGetProperty("subject", out var subjectEl))
        {
            if (subjectEl.ValueKind == JsonValueKind.Array)
            {
                foreach (var s in subjectEl.EnumerateArray())
                {
                    string? val = s.GetString();
                    if (!string.IsNullOrEmpty(val))
                        tags.Add(new Tag { Id = val, Label = val });
                }
            }
            else if (subjectEl.ValueKind == JsonValueKind.String)
            {
                string? val = subjectEl.GetString();
                if (!string.IsNullOrEmpty(val))
                {
                    foreach (var s in val.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                        tags.Add(new Tag { Id = s, Label = s });
                }
            }
        }

        // Strip HTML from description
        if (!string.IsNullOrEmpty(description))
            description = Regex.Replace(description, @"<[^>]+>", "");

        // The date is put in front of the description after the HTML is removed. For example, date
        // "1952" with no description gives "Published: 1952\n\n", which the Trim below reduces to
        // "Published: 1952".
        if (!string.IsNullOrEmpty(date))
            description = $"Published: {date}\n\n{description}";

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
    /// Lists chapters in a fixed order: first a reader row when a page count is known, then one row
    /// per deduplicated download file, and the web link row only when neither of those exists.
    /// SortingIndex and ChapterNumber follow that order.
    /// </summary>
    public async Task<List<Chapter>> GetChaptersAsync(string mangaId)
    {
        var data = await ArchiveMetadataCache.GetAsync(_http, mangaId);
        var chapters = new List<Chapter>();

        var (imageFiles, imageCount, downloadFiles) = ParseFilesForComics(data);

        // Counted derivative images take precedence over the metadata hint. For example, 24
        // derivative JPGs and an imagecount of 26 give "Read (24 pages)", and the hint is used
        // only when no derivative image was found.
        int page = imageFiles.Count > 0 ? imageFiles.Count : imageCount;
        int sortIdx = 0;

        // First chapter is always the image reader
        if (page > 0)
        {
            chapters.Add(new Chapter
            {
                Id = "read-pages",
                MangaId = mangaId,
                ChapterNumber = 1,
                Name = $"Read ({page} pages)",
                SortingIndex = sortIdx++
            });
        }

        // One row per downloadable file. Files sharing a base name (the same
        // scan in several formats) collapse into a single row.
        var dedupedDownloadFiles = downloadFiles
            .GroupBy(d => Path.GetFileNameWithoutExtension(d.Name), StringComparer.OrdinalIgnoreCase)
            // Prefer the format regardless of what the API listed first:
            // cbz > cbr > pdf.
            .Select(g => g.OrderBy(d => d.Label.Contains("CBZ") ? 0 : d.Label.Contains("CBR") ? 1 : 2).First())
            .ToList();
        // A row's label is shared by every file of the same format. When two kept files are both
        // "Download (CBZ)", each name becomes "Download (CBZ) — issue1.cbz" so the rows can be
        // told apart. The file name is the chapter id that GetChapterDetailsAsync later turns into
        // a download URL.
        foreach (var (name, label) in dedupedDownloadFiles)
        {
            chapters.Add(new Chapter
            {
                Id = name,
                MangaId = mangaId,
                ChapterNumber = sortIdx + 1,
                Name = dedupedDownloadFiles.Count(d => d.Label == label) > 1 ? $"{label} — {name}" : label,
                SortingIndex = sortIdx++
            });
        }

        // If nothing found, add a fallback web link
        if (chapters.Count == 0)
        {
            // The "-web" suffix is what GetChapterDetailsAsync checks to return neither pages nor
            // a download URL for this row.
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
    /// Handles the three kinds of chapter id that GetChaptersAsync produces: "read-pages", a file
    /// name, and the id ending in "-web".
    /// </summary>
    public async Task<ChapterDetails> GetChapterDetailsAsync(string mangaId, string chapterId)
    {
        // If showing read-pages: try extracted image URLs from cached files
        if (chapterId == "read-pages")
        {
            var data = await ArchiveMetadataCache.GetAsync(_http, mangaId);
            // ArchivePageHelper is tried first, and the file list and page count below are used
            // only when it returns no pages.
            var pages = ArchivePageHelper.BuildItemPages(data, mangaId);

            // If the helper found nothing, build URLs from the file list or page count
            if (pages.Count == 0)
            {
                var (names, count, _) = ParseFilesForComics(data);
                if (names.Count > 0)
                {
                    // Each derivative image becomes a direct download URL with its name escaped.
                    // Because every URL shares the same prefix, sorting the full URLs orders the
                    // pages by their escaped names.
                    pages = names
                        .Select(name => $"{BaseUrl}/download/{mangaId}/{Uri.EscapeDataString(name)}")
                        .ToList();
                    // Sort by name
                    pages.Sort((a, b) => StringComparer.OrdinalIgnoreCase.Compare(a, b));
                }
                else if (count > 0)
                {
                    // With only a count, pages are addressed by zero based index. For example, a
                    // count of 3 gives ".../page/n0", ".../page/n1" and ".../page/n2".
                    pages = Enumerable.Range(0, count)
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

        // If it ends with -web, it's a fallback
        string? epubUrl = null;
        // The file name is escaped as one path segment, so spaces and similar characters in names
        // stay valid in the URL.
        if (!chapterId.EndsWith("-web"))
        {
            epubUrl = $"{BaseUrl}/download/{mangaId}/{Uri.EscapeDataString(chapterId)}";
        }

        // For a single file (CBZ/CBR/PDF) row, try to produce the raw image
        // pages. Otherwise expose the file's direct link through EpubUrl.
        var filePages = new List<string>();
        if (!chapterId.EndsWith("-web"))
        {
            // Any failure while fetching metadata or building pages leaves filePages empty, and
            // the file's download URL is returned instead.
            try
            {
                var data = await ArchiveMetadataCache.GetAsync(_http, mangaId);
                filePages = ArchivePageHelper.BuildPagesForFile(data, mangaId, chapterId);
            }
            catch { }
        }

        // Pages and EpubUrl are exclusive: when file pages were built, EpubUrl is null. A "-web"
        // chapter gets both empty, because epubUrl was never set.
        return new ChapterDetails
        {
            Id = chapterId,
            MangaId = mangaId,
            Pages = filePages,
            EpubUrl = filePages.Count == 0 ? epubUrl : null
        };
    }

    /// <summary>
    /// Scans a metadata "files" array and splits results into:
    /// - Image files (derivative JPG/PNG → useful for the reader)
    /// - Archive/PDF downloads (CBR/CBZ/PDF → direct download)
    /// - Optional page count hint from metadata "imagecount" or a _jp2.zip file object.
    /// No single extension is mandatory.
    /// </summary>
    private static (List<string> ImageFiles, int ImageCount, List<(string Name, string Label)> DownloadFiles) ParseFilesForComics(JsonElement json)
    {
        var imageFiles = new List<string>();
        var downloadFiles = new List<(string Name, string Label)>();
        int count = 0;

        // Parse imagecount from API response if available
        if (json.TryGetProperty("metadata", out var metaEl) &&
            metaEl.TryGetProperty("imagecount", out var imgCountEl))
        {
            // A hint that cannot be parsed leaves count at 0. String and number JSON values are
            // both accepted, because a number is read through its raw text.
            int.TryParse(
                imgCountEl.ValueKind == JsonValueKind.String
                    ? imgCountEl.GetString()
                    : imgCountEl.ToString(),
                out count);
        }

        // An item without a "files" array still returns the imagecount hint, so GetChaptersAsync
        // can offer a reader by page count.
        if (!json.TryGetProperty("files", out var filesEl))
            return (imageFiles, count, downloadFiles);

        foreach (var f in filesEl.EnumerateArray())
        {
            string? name = f.TryGetProperty("name", out var nameEl) ? nameEl.GetString() : null;
            if (string.IsNullOrEmpty(name)) continue;

            // Extensions are compared in lowercase, so "PAGE01.JPG" and "page01.jpg" are treated
            // alike, while the original name is the one kept.
            string lower = name.ToLowerInvariant();

            // Image files: only derivative images are used for the reader
            if (lower.EndsWith(".jpg") || lower.EndsWith(".jpeg") || lower.EndsWith(".png"))
            {
                string source = f.TryGetProperty("source", out var srcEl) ? srcEl.GetString() ?? "" : "";
                // An image is kept only when its "source" is exactly "derivative". Original
                // images, or images with no source field, are left out of the reader.
                if (source == "derivative")
                    imageFiles.Add(name);
            }
            else if (lower.EndsWith(".cbr") || lower.EndsWith(".cbz") || lower.EndsWith(".pdf"))
            {
                // Downloadable file objects: CBR/CBZ/PDF.
                string downloadLabel = lower.EndsWith(".cbr") ? "Download (CBR)"
                    : lower.EndsWith(".cbz") ? "Download (CBZ)"
                    : "Download (PDF)";
                downloadFiles.Add((name, downloadLabel));
            }

            // Also check jp2 count
            if (count == 0 && lower.EndsWith("_jp2.zip"))
            {
                // The filecount of the first "_jp2.zip" entry is used only when imagecount gave
                // nothing. After a count is set, later archives are not read.
                string fc = f.TryGetProperty("filecount", out var fcEl) ? fcEl.GetString() ?? "" : "";
                if (!string.IsNullOrEmpty(fc))
                    int.TryParse(fc, out count);
            }
        }

        // Images are sorted case-insensitively by name, so page order follows file naming such as
        // "0001.jpg" before "0002.jpg".
        imageFiles.Sort((a, b) => StringComparer.OrdinalIgnoreCase.Compare(a, b));
        return (imageFiles, count, downloadFiles);
    }

    // ---- Search ----

    public async Task<PagedResults?> GetSearchResultsAsync(SearchRequest query, object? metadata = null)
    {
        // The paging token is the next page number returned in the previous Metadata, and the
        // first call starts at page 1.
        int page = metadata is int p ? p : 1;
        string url;

        string searchQuery = BaseFilter;
        if (!string.IsNullOrWhiteSpace(query.Title))
            searchQuery = $"({query.Title}) AND {searchQuery}";

        // Tag filtering
        foreach (var tag in query.IncludedTags)
        {
            // Only tags whose id starts with "subject=" add a filter, and the eight character
            // prefix is removed. For example, "subject=horror" adds "AND subject:(horror)". Tags
            // without the prefix, such as the bare subject ids built in GetMangaDetailsAsync, are
            // ignored.
            if (tag.Id.StartsWith("subject="))
                searchQuery += $" AND subject:({tag.Id.Substring(8)})";
        }

        url = BuildSearchUrl(searchQuery, rows: 20, page: page, sort: "downloads desc");

        var json = await GetJsonAsync(url);
        var response = json.GetProperty("response");
        // Another page is offered while the rows seen so far are fewer than the total. For
        // example, with 45 results, page 2 covers 40 and returns 3, while page 3 covers 60 and
        // returns null.
        int numFound = response.GetProperty("numFound").GetInt32();

        var results = ParseSearchDocs(response);

        return new PagedResults
        {
            Results = results,
            Metadata = page * 20 < numFound ? page + 1 : null
        };
    }

    /// <summary>
    /// Returns a fixed genre list whose ids carry the "subject=" prefix that GetSearchResultsAsync
    /// looks for.
    /// </summary>
    public Task<List<TagSection>> GetSearchTagsAsync()
    {
        var sections = new List<TagSection>();

        sections.Add(new TagSection
        {
            Id = "subject",
            Label = "Genre",
            Tags = new List<Tag>
            {
                new() { Id = "subject=superhero", Label = "Superhero" },
                new() { Id = "subject=action", Label = "Action" },
                new() { Id = "subject=adventure", Label = "Adventure" },
                new() { Id = "subject=horror", Label = "Horror" },
                new() { Id = "subject=science fiction", Label = "Science Fiction" },
                new() { Id = "subject=fantasy", Label = "Fantasy" },
                new() { Id = "subject=romance", Label = "Romance" },
                new() { Id = "subject=comedy", Label = "Comedy" },
                new() { Id = "subject=war", Label = "War" },
                new() { Id = "subject=western", Label = "Western" },
                new() { Id = "subject=crime", Label = "Crime" },
                new() { Id = "subject=mystery", Label = "Mystery" },
            }
        });

        return Task.FromResult(sections);
    }

    // ---- Homepage ----

    public async Task<List<HomeSection>?> GetHomePageSectionsAsync()
    {
        // Each HomeSection id below must match a case in GetViewMoreItemsAsync, so its "more" page
        // repeats the same query and sort.
        ExtLog.Write("ArchiveComics: loading homepage (parallel)");
        var sw = Stopwatch.StartNew();

        // Start all section requests at once; a failing one only drops its section
        var popularTask = GetJsonAsync(BuildSearchUrl(BaseFilter, 20, 1, "downloads desc"));
        // All four requests are started before any is awaited, so they run at the same time.
        // Awaiting them one by one afterwards adds no waiting beyond the slowest one.
        var recentTask = GetJsonAsync(BuildSearchUrl(BaseFilter, 20, 1, "addeddate desc"));
        var superheroTask = GetJsonAsync(BuildSearchUrl($"subject:(superhero) AND {BaseFilter}", 20, 1, "downloads desc"));
        var horrorTask = GetJsonAsync(BuildSearchUrl($"subject:(horror) AND {BaseFilter}", 20, 1, "downloads desc"));

        JsonElement? popular = null;
        JsonElement? recent = null;
        JsonElement? superhero = null;
        JsonElement? horror = null;

        // A failed request leaves its element null, and AddSection then skips that section while
        // the rest still appear.
        try { popular = await popularTask; }
        catch (Exception ex) { ExtLog.Write($"ArchiveComics popular FAILED: {ex.Message}"); }

        try { recent = await recentTask; }
        catch (Exception ex) { ExtLog.Write($"ArchiveComics recent FAILED: {ex.Message}"); }

        try { superhero = await superheroTask; }
        catch (Exception ex) { ExtLog.Write($"ArchiveComics superhero FAILED: {ex.Message}"); }

        try { horror = await horrorTask; }
        catch (Exception ex) { ExtLog.Write($"ArchiveComics horror FAILED: {ex.Message}"); }

        ExtLog.Write($"ArchiveComics: API calls done in {sw.ElapsedMilliseconds}ms");

        var sections = new List<HomeSection>();
        // Sections appear in this order, and only the popular row uses the Featured layout.
        AddSection(sections, popular, "popular", "Most Popular", HomeSectionType.Featured);
        AddSection(sections, recent, "recent", "Recently Added", HomeSectionType.SingleRowNormal);
        AddSection(sections, superhero, "superhero", "Superhero", HomeSectionType.SingleRowNormal);
        AddSection(sections, horror, "horror", "Horror", HomeSectionType.SingleRowNormal);

        ExtLog.Write($"ArchiveComics: homepage done, {sections.Count} sections in {sw.ElapsedMilliseconds}ms");
        return sections;
    }

    /// <summary>
    /// "More" page for a homepage section, using the same query and sort
    /// as the section itself.
    /// </summary>
    public async Task<PagedResults?> GetViewMoreItemsAsync(string sectionId, object? metadata = null)
    {
        int page = metadata is int p ? p : 1;
        const int rows = 20;

        // Every id other than the three listed, including "popular", falls back to the unfiltered
        // query sorted by downloads.
        var (subjectQuery, sort) = sectionId switch
        {
            "recent" => ("", "addeddate desc"),
            "superhero" => ("subject:(superhero)", "downloads desc"),
            "horror" => ("subject:(horror)", "downloads desc"),
            _ => ("", "downloads desc")
        };

        string searchQuery = string.IsNullOrEmpty(subjectQuery) ? BaseFilter : $"{subjectQuery} AND {BaseFilter}";

        var json = await GetJsonAsync(BuildSearchUrl(searchQuery, rows: rows, page: page, sort: sort));
        var response = json.GetProperty("response");
        int total = response.GetProperty("numFound").GetInt32();
        var items = ParseSearchDocs(response);
        return new PagedResults
        {
            Results = items,
            Metadata = page * rows < total ? page + 1 : null
        };
    }

    // ---- Helpers ----

    private string BuildSearchUrl(string query, int rows, int page, string sort)
    {
        // The query and sort are escaped, while the "fl[]" and "sort[]" names are sent with
        // literal brackets.
        return $"{BaseUrl}/advancedsearch.php?q={Uri.EscapeDataString(query)}{FieldParams}" +
            $"&sort[]={Uri.EscapeDataString(sort)}&output=json&rows={rows}&page={page}";
    }

    /// <summary>
    /// Each call gets its own 20 second limit, which covers the response headers, the body stream
    /// and the parsing. When the limit is reached, the awaits throw instead of returning.
    /// </summary>
    private async Task<JsonElement> GetJsonAsync(string url)
    {
        // A slow/unresponsive archive.org request must not hang forever;
        // each call gets up to 20s before failing.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        using var response = await _http.GetAsync(url, cts.Token);
        // Non-success HTTP status codes throw here, so callers only ever parse a successful
        // response.
        response.EnsureSuccessStatusCode();
        var stream = await response.Content.ReadAsStreamAsync(cts.Token);
        using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: cts.Token);
        // Clone is required because the JsonDocument is disposed when this method returns, and an
        // uncloned element would point into freed memory.
        return doc.RootElement.Clone();
    }

    private static List<PartialSourceManga> ParseSearchDocs(JsonElement response)
    {
        var results = new List<PartialSourceManga>();

        // A response with no "docs" gives an empty list and not an error.
        if (!response.TryGetProperty("docs", out var docs))
            return results;

        foreach (var doc in docs.EnumerateArray())
        {
            string? id = doc.TryGetProperty("identifier", out var idEl) ? idEl.GetString() : null;
            // Docs without an identifier are skipped, because the identifier is the manga id and
            // is part of the thumbnail URL.
            if (string.IsNullOrEmpty(id)) continue;

            string title = GetStringOrFirst(doc, "title") ?? "Unknown";
            string? creator = GetStringOrFirst(doc, "creator");

            results.Add(new PartialSourceManga
            {
                MangaId = id,
                Title = title,
                Image = $"{BaseUrl}/services/img/{id}",
                Subtitle = creator
            });
        }

        return results;
    }

    /// <summary>
    /// Internet Archive fields may be a single string or an array. For example, creator ["", "Jack
    /// Kirby"] returns "Jack Kirby", the first non-empty entry. Any other value kind, or a missing
    /// property, returns null.
    /// </summary>
    private static string? GetStringOrFirst(JsonElement element, string property)
    {
        if (!element.TryGetProperty(property, out var val))
            return null;

        if (val.ValueKind == JsonValueKind.String)
            return val.GetString();

        if (val.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in val.EnumerateArray())
            {
                string? s = item.GetString();
                if (!string.IsNullOrEmpty(s))
                    return s;
            }
        }

        return null;
    }

    private static void AddSection(
        List<HomeSection> sections,
        JsonElement? data,
        string id,
        string title,
        HomeSectionType type = HomeSectionType.SingleRowNormal)
    {
        // A section is dropped when its request failed, when there is no "response" object, or
        // when no usable docs came back, so the homepage never shows an empty row.
        if (data == null) return;
        var json = data.Value;
        if (!json.TryGetProperty("response", out var response)) return;

        var items = ParseSearchDocs(response);
        if (items.Count > 0)
        {
            // ContainsMoreItems is always set to true, so every section shown offers a "more" page
            // through GetViewMoreItemsAsync.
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
