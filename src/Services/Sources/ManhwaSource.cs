/*
 * Turns MangaDex API responses into the app's source models. Listings are limited to
 * Korean-original titles. Every request goes through GetJsonAsync, which fetches a URL, throws on
 * a non-success status and returns a detached root element. ParseManga, ParseMangaList,
 * GetCoverUrl and GetLocalizedString then map that JSON into manga, chapter and tag objects.
 * Search and view-more paging carry the next integer offset in PagedResults.Metadata and stop once
 * it reaches the reported total. The chapter list is built by paging the whole feed, first
 * filtered to English and then, if that yields nothing, with no language filter.
 */
using System.Globalization;
using System.Text.Json;
using Tanuki.Models;

namespace Tanuki.Services.Sources;

/// <summary>
/// Manhwa source powered by MangaDex API (Korean webtoons/manhwa).
/// Filters listing endpoints to originalLanguage=ko.
/// Chapters are fetched in English first, falling back to all languages.
/// </summary>
public sealed class ManhwaSource : IMangaSource
{
    /// <summary>
    /// Client supplied by the caller and shared by every request in GetJsonAsync; this class never
    /// disposes it.
    /// </summary>
    private readonly HttpClient _http;

    /// <summary>
    /// Root for all API calls; cover images use a fixed uploads host and page images use the host
    /// returned by the at-home endpoint.
    /// </summary>
    private const string ApiBase = "https://api.mangadex.org";
    /// <summary>
    /// Appended to the search, home-section and view-more queries so only titles whose original
    /// language is Korean come back; the chapter feed and detail calls do not use it.
    /// </summary>
    private const string LangFilter = "&originalLanguage[]=ko";

    /// <summary>
    /// The intents are bit flags combined with OR, declaring support for both chapter reading and
    /// homepage sections.
    /// </summary>
    public SourceInfo Info { get; } = new()
    {
        Id = "manhwa",
        Name = "Manhwa",
        Version = "1.0.0",
        Author = "Tanuki",
        Description = "Korean webtoons & manhwa via MangaDex",
        WebsiteBaseUrl = "https://mangadex.org",
        Intents = SourceIntents.MangaChapters | SourceIntents.HomepageSections,
        ContentType = SourceContentType.Manga
    };

    public ManhwaSource(HttpClient http)
    {
        _http = http;
    }

    /// <summary>
    /// The includes ask for cover, author and artist relationships with attributes. ParseManga and
    /// GetCoverUrl skip any relationship that has no attributes, so the includes are what fill in
    /// author, artist and image.
    /// </summary>
    public async Task<SourceManga> GetMangaDetailsAsync(string mangaId)
    {
        var url = $"{ApiBase}/manga/{mangaId}?includes[]=cover_art&includes[]=author&includes[]=artist";
        var json = await GetJsonAsync(url);
        var data = json.GetProperty("data");
        return ParseManga(data);
    }

    public async Task<List<Chapter>> GetChaptersAsync(string mangaId)
    {
        // Prefer English chapters; if none exist, fall back to every available language.
        var chapters = await FetchChapterFeedAsync(mangaId, "&translatedLanguage[]=en");
        // The fallback pass is a full second paging run. Its result can mix languages, and
        // FetchChapterFeedAsync prefixes every non-English chapter name with its language code.
        if (chapters.Count == 0)
            chapters = await FetchChapterFeedAsync(mangaId, "");

        return chapters;
    }

    /// <summary>
    /// Fetches all chapters from MangaDex for the given language filter.
    /// Excludes External-hosted chapters, paginates through the full feed.
    /// </summary>
    private async Task<List<Chapter>> FetchChapterFeedAsync(string mangaId, string langFilter)
    {
        var allChapters = new List<Chapter>();
        // The set lives across all pages of one run, so a chapter number repeated on a later page
        // is still dropped. The ignore-case comparer only matters for non-numeric numbers.
        var seenChapterNumbers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Together with offset this drives the paging. For total 250 the requests use offsets 0,
        // 100 and 200, then offset 300 is at least 250 and the loop ends.
        const int pageSize = 100;
        int offset = 0;

        while (true)
        {
            // Ascending chapter order means the first-seen copy of a duplicate number is the one
            // kept, and SortingIndex follows that order.
            var url = $"{ApiBase}/manga/{mangaId}/feed?limit={pageSize}&offset={offset}{langFilter}" +
                "&order[chapter]=asc&includes[]=scanlation_group";
            var json = await GetJsonAsync(url);
            var data = json.GetProperty("data");

            foreach (var item in data.EnumerateArray())
            {
                var attributes = item.GetProperty("attributes");

                // Kept as the raw string for deduplication. A missing or non-string value becomes
                // null, and such chapters are never treated as duplicates.
                var chapterNum = attributes.TryGetProperty("chapter", out var cProp)
                    && cProp.ValueKind == JsonValueKind.String
                    ? cProp.GetString() : null;

                // Skip duplicate chapter numbers (prefer first found)
                if (!string.IsNullOrEmpty(chapterNum) && !seenChapterNumbers.Add(chapterNum))
                    continue;

                var chapterNumber = 0d;
                // Invariant culture keeps "." as the decimal separator on any machine locale. For
                // example "10.5" gives 10.5, while a missing number or one like "Extra" stays 0.
                if (!string.IsNullOrEmpty(chapterNum) && double.TryParse(chapterNum, NumberStyles.Float, CultureInfo.InvariantCulture, out var cn))
                    chapterNumber = cn;

                // A missing or non-string language counts as "en", so that chapter gets no prefix.
                var language = attributes.TryGetProperty("translatedLanguage", out var langProp)
                    && langProp.ValueKind == JsonValueKind.String
                    ? langProp.GetString() ?? "en" : "en";

                // Extract scanlation group name
                string groupName = "";
                if (item.TryGetProperty("relationships", out var relsGrp))
                {
                    foreach (var rel in relsGrp.EnumerateArray())
                    {
                        // Takes the first scanlation group relationship that carries attributes
                        // and stops there; chapters with none keep an empty group name.
                        if (rel.GetProperty("type").GetString() == "scanlation_group" &&
                            rel.TryGetProperty("attributes", out var grpAttrs))
                        {
                            groupName = grpAttrs.GetProperty("name").GetString() ?? "";
                            break;
                        }
                    }
                }

                // Build display title (title may be null for chapters without a custom name)
                var title = attributes.TryGetProperty("title", out var titleProp)
                    && titleProp.ValueKind == JsonValueKind.String
                    ? titleProp.GetString() : null;
                // For example, language "ko" with title "Prologue" gives "[KO] Prologue", and with
                // no title gives just "[KO]".
                if (language != "en")
                    title = string.IsNullOrEmpty(title) ? $"[{language.ToUpperInvariant()}]" : $"[{language.ToUpperInvariant()}] {title}";

                // SortingIndex is read before Add, so indices run 0, 1, 2… across all pages with
                // no gaps for skipped duplicates. Volume is null when absent or unparseable,
                // unlike the chapter number, which falls back to 0.
                allChapters.Add(new Chapter
                {
                    Id = item.GetProperty("id").GetString()!,
                    MangaId = mangaId,
                    ChapterNumber = chapterNumber,
                    VolumeNumber = attributes.TryGetProperty("volume", out var volProp)
                        && volProp.ValueKind == JsonValueKind.String
                        && double.TryParse(volProp.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var vol)
                        ? vol : null,
                    Name = title,
                    Language = language,
                    ScanlationGroup = groupName,
                    PageCount = attributes.TryGetProperty("pages", out var pagesProp) ? pagesProp.GetInt32() : 0,
                    PublishedAt = attributes.TryGetProperty("publishAt", out var pubProp)
                        && pubProp.ValueKind == JsonValueKind.String
                        && DateTime.TryParse(pubProp.GetString(), out var pubDate)
                        ? pubDate : null,
                    SortingIndex = allChapters.Count
                });
            }

            // Total is re-read on every page, and the loop stops as soon as the next offset would
            // reach or pass it.
            var total = json.GetProperty("total").GetInt32();
            offset += pageSize;
            if (offset >= total)
                break;
        }

        return allChapters;
    }

    /// <summary>
    /// The at-home response gives a server base URL and a chapter hash. Each filename in
    /// chapter.data becomes baseUrl/data/hash/filename, kept in response order. mangaId is only
    /// copied into the result.
    /// </summary>
    public async Task<ChapterDetails> GetChapterDetailsAsync(string mangaId, string chapterId)
    {
        var url = $"{ApiBase}/at-home/server/{chapterId}";
        var json = await GetJsonAsync(url);

        var baseUrl = json.GetProperty("baseUrl").GetString()!;
        var chapterHash = json.GetProperty("chapter").GetProperty("hash").GetString()!;
        var dataFiles = json.GetProperty("chapter").GetProperty("data");

        var pages = new List<string>();
        foreach (var file in dataFiles.EnumerateArray())
        {
            var filename = file.GetString()!;
            pages.Add($"{baseUrl}/data/{chapterHash}/{filename}");
        }

        return new ChapterDetails
        {
            Id = chapterId,
            MangaId = mangaId,
            Pages = pages
        };
    }

    // ==========================================
    // Primary Views (Search)
    // ==========================================
    public async Task<PagedResults> GetSearchResultsAsync(SearchRequest query, object? metadata = null)
    {
        // Metadata holds the next offset as a boxed int from a previous page. Anything else, such
        // as null on the first call, starts at 0.
        var offset = metadata is int o ? o : 0;
        const int limit = 20;

        // Besides the Korean-original filter, results are sorted by relevance and must have
        // chapters with an English translation available.
        var url = $"{ApiBase}/manga?limit={limit}&offset={offset}" +
            "&includes[]=cover_art&order[relevance]=desc" +
            LangFilter +
            "&hasAvailableChapters=true&availableTranslatedLanguage[]=en";

        if (!string.IsNullOrWhiteSpace(query.Title))
            url += $"&title={Uri.EscapeDataString(query.Title)}";

        // Each tag becomes a repeated array parameter; tag IDs are inserted without escaping,
        // unlike the title.
        foreach (var tag in query.IncludedTags)
            url += $"&includedTags[]={tag.Id}";
        foreach (var tag in query.ExcludedTags)
            url += $"&excludedTags[]={tag.Id}";

        var json = await GetJsonAsync(url);
        var results = ParseMangaList(json);
        var total = json.GetProperty("total").GetInt32();
        // For offset 40, limit 20 and total 55, next is 60, which is not below 55, so Metadata is
        // null and paging ends. With total 70 it would be 60.
        var nextOffset = offset + limit;

        return new PagedResults
        {
            Results = results,
            Metadata = nextOffset < total ? nextOffset : null
        };
    }

    public async Task<List<TagSection>> GetSearchTagsAsync()
    {
        var json = await GetJsonAsync($"{ApiBase}/manga/tag");
        var data = json.GetProperty("data");

        // One section per tag group string, created the first time that group appears. For
        // example, group "genre" gets the label "Genre".
        var groups = new Dictionary<string, TagSection>();

        foreach (var item in data.EnumerateArray())
        {
            var attributes = item.GetProperty("attributes");
            // A null group string falls into a section called "Other".
            var group = attributes.GetProperty("group").GetString() ?? "Other";
            var name = GetLocalizedString(attributes.GetProperty("name"));
            var id = item.GetProperty("id").GetString()!;

            if (!groups.TryGetValue(group, out var section))
            {
                section = new TagSection { Id = group, Label = Capitalize(group) };
                groups[group] = section;
            }
            section.Tags.Add(new Tag { Id = id, Label = name });
        }

        return groups.Values.ToList();
    }

    // ==========================================
    // Home Page Sections
    // ==========================================
    public async Task<List<HomeSection>> GetHomePageSectionsAsync()
    {
        // A const can be built here because both parts are compile-time constants.
        const string baseFilter = LangFilter +
            "&hasAvailableChapters=true&availableTranslatedLanguage[]=en";

        // The four tasks start immediately and run at the same time. WhenAll rethrows if any of
        // them fails, so one failed request fails the whole home page.
        var popularTask = FetchSectionAsync(
            $"{ApiBase}/manga?limit=20&includes[]=cover_art&order[followedCount]=desc{baseFilter}",
            "popular", "Popular Manhwa");

        var latestTask = FetchSectionAsync(
            $"{ApiBase}/manga?limit=20&includes[]=cover_art&order[latestUploadedChapter]=desc{baseFilter}",
            "latest", "Latest Updates");

        var recentTask = FetchSectionAsync(
            $"{ApiBase}/manga?limit=20&includes[]=cover_art&order[createdAt]=desc{baseFilter}",
            "recently_added", "Recently Added");

        var topRatedTask = FetchSectionAsync(
            $"{ApiBase}/manga?limit=20&includes[]=cover_art&order[rating]=desc{baseFilter}",
            "top_rated", "Top Rated");

        await Task.WhenAll(popularTask, latestTask, recentTask, topRatedTask);

        // The tasks have all completed after WhenAll, so Result does not block. Only the popular
        // section is marked Featured; the others keep the default type.
        var popular = popularTask.Result;
        popular.Type = HomeSectionType.Featured;

        return [popular, latestTask.Result, recentTask.Result, topRatedTask.Result];
    }

    public async Task<PagedResults> GetViewMoreItemsAsync(string sectionId, object? metadata = null)
    {
        var offset = metadata is int o ? o : 0;
        const int limit = 20;

        // Maps the section IDs used on the home page back to their sort order. Any other ID,
        // including "popular", falls back to follower count.
        var order = sectionId switch
        {
            "latest" => "order[latestUploadedChapter]=desc",
            "recently_added" => "order[createdAt]=desc",
            "top_rated" => "order[rating]=desc",
            _ => "order[followedCount]=desc"
        };

        // Uses the same filters as the home sections, so "view more" continues the same list past
        // its first 20 items.
        var url = $"{ApiBase}/manga?limit={limit}&offset={offset}" +
            $"&includes[]=cover_art&{order}" +
            LangFilter +
            "&hasAvailableChapters=true&availableTranslatedLanguage[]=en";

        var json = await GetJsonAsync(url);
        var results = ParseMangaList(json);
        var total = json.GetProperty("total").GetInt32();
        var nextOffset = offset + limit;

        return new PagedResults
        {
            Results = results,
            Metadata = nextOffset < total ? nextOffset : null
        };
    }

    // ==========================================
    // Helpers
    // ==========================================
    private async Task<HomeSection> FetchSectionAsync(string url, string id, string title)
    {
        var json = await GetJsonAsync(url);
        // ContainsMoreItems is always true, whatever the number of results returned.
        return new HomeSection
        {
            Id = id,
            Title = title,
            Items = ParseMangaList(json),
            ContainsMoreItems = true
        };
    }

    /// <summary>
    /// Used by search, view-more and home sections. The subtitle is the raw status string, not the
    /// mapped MangaStatus.
    /// </summary>
    private static List<PartialSourceManga> ParseMangaList(JsonElement json)
    {
        var results = new List<PartialSourceManga>();
        var data = json.GetProperty("data");

        foreach (var item in data.EnumerateArray())
        {
            var id = item.GetProperty("id").GetString()!;
            var attributes = item.GetProperty("attributes");

            results.Add(new PartialSourceManga
            {
                MangaId = id,
                Title = GetLocalizedString(attributes.GetProperty("title")),
                Image = GetCoverUrl(item, id),
                Subtitle = attributes.TryGetProperty("status", out var statusProp) ? statusProp.GetString() : null
            });
        }

        return results;
    }

    /// <summary>
    /// The JsonDocument is disposed when this method returns, so the root is cloned; the clone
    /// stays valid for the callers that go on reading it.
    /// </summary>
    private async Task<JsonElement> GetJsonAsync(string url)
    {
        using var response = await _http.GetAsync(url);
        response.EnsureSuccessStatusCode();
        var stream = await response.Content.ReadAsStreamAsync();
        using var doc = await JsonDocument.ParseAsync(stream);
        return doc.RootElement.Clone();
    }

    /// <summary>
    /// Titles holds the main title first, then each altTitles entry reduced to one language by
    /// GetLocalizedString, so duplicates can appear.
    /// </summary>
    private static SourceManga ParseManga(JsonElement data)
    {
        var attributes = data.GetProperty("attributes");
        var id = data.GetProperty("id").GetString()!;
        var titles = new List<string>();

        var title = GetLocalizedString(attributes.GetProperty("title"));
        titles.Add(title);

        if (attributes.TryGetProperty("altTitles", out var altTitles))
        {
            foreach (var alt in altTitles.EnumerateArray())
            {
                titles.Add(GetLocalizedString(alt));
            }
        }

        // The loop does not break, so if several author or artist relationships carry attributes,
        // the last one wins.
        string? author = null, artist = null;
        if (data.TryGetProperty("relationships", out var rels))
        {
            foreach (var rel in rels.EnumerateArray())
            {
                var type = rel.GetProperty("type").GetString();
                if (rel.TryGetProperty("attributes", out var relAttrs))
                {
                    if (type == "author")
                        author = relAttrs.GetProperty("name").GetString();
                    if (type == "artist")
                        artist = relAttrs.GetProperty("name").GetString();
                }
            }
        }

        var tags = new List<Tag>();
        if (attributes.TryGetProperty("tags", out var tagsProp))
        {
            foreach (var tag in tagsProp.EnumerateArray())
            {
                tags.Add(new Tag
                {
                    Id = tag.GetProperty("id").GetString()!,
                    Label = GetLocalizedString(tag.GetProperty("attributes").GetProperty("name"))
                });
            }
        }

        var statusStr = attributes.TryGetProperty("status", out var statusProp) ? statusProp.GetString() : null;

        // Any status string other than the four listed, including a missing one, maps to Unknown.
        var status = statusStr switch
        {
            "ongoing" => MangaStatus.Ongoing,
            "completed" => MangaStatus.Completed,
            "hiatus" => MangaStatus.Hiatus,
            "cancelled" => MangaStatus.Cancelled,
            _ => MangaStatus.Unknown
        };

        return new SourceManga
        {
            Id = id,
            MangaInfo = new MangaInfo
            {
                Title = title,
                Titles = titles,
                Author = author,
                Artist = artist,
                Description = attributes.TryGetProperty("description", out var descProp)
                    ? GetLocalizedString(descProp) : null,
                Image = GetCoverUrl(data, id),
                Status = status,
                Tags = tags
            }
        };
    }

    /// <summary>
    /// Builds the 256-pixel thumbnail URL from the first cover_art relationship that has a
    /// fileName. It returns an empty string when none exists, for example when cover_art was not
    /// included.
    /// </summary>
    private static string GetCoverUrl(JsonElement mangaData, string mangaId)
    {
        if (mangaData.TryGetProperty("relationships", out var rels))
        {
            foreach (var rel in rels.EnumerateArray())
            {
                if (rel.GetProperty("type").GetString() == "cover_art" &&
                    rel.TryGetProperty("attributes", out var coverAttrs) &&
                    coverAttrs.TryGetProperty("fileName", out var fileName))
                {
                    return $"https://uploads.mangadex.org/covers/{mangaId}/{fileName.GetString()}.256.jpg";
                }
            }
        }

        return "";
    }

    /// <summary>
    /// Extracts localized string from MangaDex's language-keyed object.
    /// Example: {"en": "Title", "ko": "제목"} -> "Title"
    /// </summary>
    private static string GetLocalizedString(JsonElement obj)
    {
        // Order of preference: a plain string as is, then "en", then "ko", then the first property
        // of any other language, and otherwise an empty string.
        if (obj.ValueKind == JsonValueKind.String)
            return obj.GetString() ?? "";

        if (obj.ValueKind != JsonValueKind.Object)
            return "";

        if (obj.TryGetProperty("en", out var en))
            return en.GetString() ?? "";
        if (obj.TryGetProperty("ko", out var ko))
            return ko.GetString() ?? "";

        // This loop returns on its first iteration, so it yields the first property in document
        // order.
        foreach (var prop in obj.EnumerateObject())
        {
            return prop.Value.GetString() ?? "";
        }

        return "";
    }

    /// <summary>
    /// Uppercases only the first character, using the current culture. Null or empty input is
    /// returned unchanged.
    /// </summary>
    private static string Capitalize(string s) =>
        string.IsNullOrEmpty(s) ? s : char.ToUpper(s[0]) + s[1..];
}
