/*
 * Implements a manga source over the MangaDex JSON REST API, turning its responses into the app's
 * manga, chapter, search, tag and home-section models. Every request goes through GetJsonAsync,
 * which fetches a URL and returns a detached JSON root that the other methods walk by property
 * name. Paging is driven by integer offsets: list methods hand back the next offset as
 * PagedResults.Metadata and accept it on the following call. Cover images and author names depend
 * on the requests asking for expanded relationships via includes[] parameters, which the helper
 * parsers then read.
 */
using System.Text.Json;
using Tanuki.Models;
using Tanuki.Services.Extensions;

namespace Tanuki.Services.Sources;

public sealed class MangaDexSource : IMangaSource
{
    /// <summary>
    /// Supplied by the caller and never disposed here; all requests share it.
    /// </summary>
    private readonly HttpClient _http;

    // Content rating params: 4 ratings = include all content.
    const string ApiBase = "https://api.mangadex.org";
    /// <summary>
    /// Appended directly after other query parameters, so it must keep its leading ampersand; it is
    /// added to feed, search and listing URLs.
    /// </summary>
    const string ContentRatings = "&contentRating[]=safe&contentRating[]=suggestive&contentRating[]=erotica&contentRating[]=pornographic";

    public SourceInfo Info { get; } = new()
    {
        Id = "mangadex", Name = "MangaDex", Version = "1.0.0", Author = "Tanuki",
        Description = "MangaDex \u2014 free, ad-free manga", WebsiteBaseUrl = "https://mangadex.org",
        Intents = SourceIntents.MangaChapters | SourceIntents.HomepageSections,
    };

    public MangaDexSource(HttpClient http) => _http = http;

    public async Task<SourceManga> GetMangaDetailsAsync(string mangaId)
    {
        // Requests the cover, author and artist relationships with attributes expanded so
        // ParseManga can read names and the cover file name.
        var manga = await GetJsonAsync(
            $"{ApiBase}/manga/{mangaId}?includes[]=cover_art&includes[]=author&includes[]=artist");
        return ParseManga(manga.GetProperty("data"));
    }

    public async Task<List<Chapter>> GetChaptersAsync(string mangaId)
    {
        // Two-stage lookup: if the English feed has, say, 0 chapters, the whole feed is fetched
        // again without a language filter, so the result is either all English chapters or
        // chapters in every language, never a mix.
        ExtLog.Write($"MangaDex.GetChapters: {mangaId} — trying English");

        // Try English first
        var chapters = await FetchChapterFeedAsync(mangaId, "&translatedLanguage[]=en");
        ExtLog.Write($"MangaDex.GetChapters: English returned {chapters.Count} chapters");

        // Fall back to all languages if no English chapters found
        if (chapters.Count == 0)
        {
            ExtLog.Write("MangaDex.GetChapters: no English, trying all languages");
            chapters = await FetchChapterFeedAsync(mangaId, "");
            ExtLog.Write($"MangaDex.GetChapters: all languages returned {chapters.Count} chapters");
        }

        return chapters;
    }

    /// <summary>
    /// Walks every page of the chapter feed and returns chapters in ascending chapter order as
    /// requested from the API; langFilter is appended raw, so it must be empty or start with an
    /// ampersand.
    /// </summary>
    private async Task<List<Chapter>> FetchChapterFeedAsync(string mangaId, string langFilter)
    {
        var chapters = new List<Chapter>();

        // Paginated — 100 per request.
        int offset = 0;
        // With total 250 this requests offsets 0, 100 and 200, then stops when offset reaches 300;
        // with total 0 it makes one request and stops.
        while (true)
        {
            var feed = await GetJsonAsync(
                $"{ApiBase}/manga/{mangaId}/feed?limit=100&offset={offset}{langFilter}{ContentRatings}&order[chapter]=asc&includes[]=scanlation_group");

            var data = feed.GetProperty("data");
            foreach (var ch in data.EnumerateArray())
            {
                var attrs = ch.GetProperty("attributes");

                // The chapter number arrives as a string; a missing, null or unparsable value
                // falls back to 0.
                double chapterNum = attrs.TryGetProperty("chapter", out var ch_num) && ch_num.ValueKind == JsonValueKind.String
                    && double.TryParse(ch_num.GetString(), out var parsed) ? parsed : 0;

                // Missing or non-string languages count as English, so such chapters get no
                // language prefix.
                string language = attrs.TryGetProperty("translatedLanguage", out var lang) && lang.ValueKind == JsonValueKind.String ? lang.GetString() ?? "en" : "en";

                // Extract scanlation group name from inline expanded relationship
                string group = "";
                // The group's attributes are present only because the feed URL asks for the
                // scanlation_group include; the first group found is used.
                if (ch.TryGetProperty("relationships", out var rels))
                {
                    foreach (var rel in rels.EnumerateArray())
                    {
                        if (rel.GetProperty("type").GetString() == "scanlation_group" &&
                            rel.TryGetProperty("attributes", out var groupAttrs))
                        {
                            group = groupAttrs.GetProperty("name").GetString() ?? "";
                            break;
                        }
                    }
                }

                var rawTitle = attrs.TryGetProperty("title", out var title) && title.ValueKind == JsonValueKind.String ? title.GetString() : null!;
                // Show [LANGUAGE] prefix for non-English chapters
                if (language != "en")
                {
                    // For example, language "ja" with title "Intro" becomes "[JA] Intro", and an
                    // empty title becomes just "[JA]".
                    rawTitle = string.IsNullOrEmpty(rawTitle)
                        ? $"[{language.ToUpperInvariant()}]"
                        : $"[{language.ToUpperInvariant()}] {rawTitle}";
                }

                // SortingIndex is the chapter's position in the combined list across all pages,
                // starting at 0 for each call.
                chapters.Add(new Chapter
                {
                    Id = ch.GetProperty("id").GetString()!,
                    MangaId = mangaId,
                    ChapterNumber = chapterNum,
                    VolumeNumber = attrs.TryGetProperty("volume", out var vol) && vol.ValueKind == JsonValueKind.String && double.TryParse(vol.GetString(), out var v) ? v : null,
                    Name = rawTitle,
                    Language = language,
                    ScanlationGroup = group,
                    PageCount = attrs.TryGetProperty("pages", out var pages) ? pages.GetInt32() : 0,
                    PublishedAt = attrs.TryGetProperty("publishAt", out var date) && date.ValueKind == JsonValueKind.String && DateTime.TryParse(date.GetString(), out var dt) ? dt : null,
                    SortingIndex = chapters.Count,
                });
            }

            int total = feed.GetProperty("total").GetInt32();
            offset += 100;
            if (offset >= total) break;
        }

        return chapters;
    }

    public async Task<ChapterDetails> GetChapterDetailsAsync(string mangaId, string chapterId)
    {
        // The at-home endpoint returns the image server base URL plus the chapter hash and page
        // file names needed to build page URLs.
        var atHome = await GetJsonAsync($"{ApiBase}/at-home/server/{chapterId}");
        var baseUrl = atHome.GetProperty("baseUrl").GetString()!;
        var chapter = atHome.GetProperty("chapter");
        var hash = chapter.GetProperty("hash").GetString();
        var pages = new List<string>();
        if (chapter.TryGetProperty("data", out var data))
            foreach (var p in data.EnumerateArray())
                pages.Add($"{baseUrl}/data/{hash}/{p.GetString()}");

        // Data-saver images are used only when the full-quality list is missing or empty, so the
        // two sets are never mixed.
        if (pages.Count == 0 && chapter.TryGetProperty("dataSaver", out var saver))
            foreach (var p in saver.EnumerateArray())
                pages.Add($"{baseUrl}/data-saver/{hash}/{p.GetString()}");

        return new ChapterDetails { Id = chapterId, MangaId = mangaId, Pages = pages };
    }

    public async Task<PagedResults> GetSearchResultsAsync(SearchRequest query, object? metadata = null)
    {
        // Metadata is the next offset returned by a previous call; anything that is not an int
        // starts at offset 0.
        int offset = metadata is int p ? p : 0;

        // Build query URL manually so brackets aren't encoded by EscapeDataString
        var url = $"{ApiBase}/manga?limit=20&offset={offset}&includes[]=cover_art&order[relevance]=desc&hasAvailableChapters=true{ContentRatings}";

        // Only the title is escaped; tag ids are appended as they are.
        if (!string.IsNullOrWhiteSpace(query.Title))
            url += $"&title={Uri.EscapeDataString(query.Title)}";

        foreach (var tag in query.IncludedTags)
            url += $"&includedTags[]={tag.Id}";

        foreach (var tag in query.ExcludedTags)
            url += $"&excludedTags[]={tag.Id}";

        var doc = await GetJsonAsync(url);
        var results = new List<PartialSourceManga>();
        var data = doc.GetProperty("data");
        foreach (var item in data.EnumerateArray())
        {
            var attrs = item.GetProperty("attributes");
            var title = GetLocalizedString(attrs.GetProperty("title"));
            var id = item.GetProperty("id").GetString()!;
            var img = GetCoverUrl(item, id);
            results.Add(new PartialSourceManga
            {
                MangaId = id,
                Title = title,
                Image = img,
                Subtitle = attrs.TryGetProperty("status", out var status) ? status.GetString() : null,
            });
        }

        // With total 45, offsets 0 and 20 return next offsets 20 and 40, and offset 40 returns
        // null because 60 is not below 45, signalling the last page.
        int total = doc.GetProperty("total").GetInt32();
        return new PagedResults
        {
            Results = results,
            Metadata = offset + 20 < total ? offset + 20 : null,
        };
    }

    public async Task<List<TagSection>> GetSearchTagsAsync()
    {
        // Tags are grouped into sections by their group attribute, creating each section the first
        // time its group appears.
        var doc = await GetJsonAsync($"{ApiBase}/manga/tag");
        var data = doc.GetProperty("data");
        var sections = new Dictionary<string, TagSection>();
        foreach (var item in data.EnumerateArray())
        {
            var attrs = item.GetProperty("attributes");
            var group = attrs.GetProperty("group").GetString() ?? "Other";
            var name = GetLocalizedString(attrs.GetProperty("name"));
            var id = item.GetProperty("id").GetString()!;

            if (!sections.TryGetValue(group, out var section))
            {
                // The raw group string is kept as the section id while the label is capitalised,
                // e.g. "genre" becomes "Genre".
                section = new TagSection { Id = group, Label = Capitalize(group) };
                sections[group] = section;
            }

            section.Tags.Add(new Tag { Id = id, Label = name });
        }

        return sections.Values.ToList();
    }

    public async Task<List<HomeSection>> GetHomePageSectionsAsync()
    {
        // The three listing requests start together and run concurrently; their ids match the
        // cases handled in GetViewMoreItemsAsync.
        var popularTask = FetchSectionAsync(
            $"{ApiBase}/manga?limit=20&includes[]=cover_art&order[relevance]=desc&hasAvailableChapters=true{ContentRatings}", "popular", "Popular");
        var latestTask = FetchSectionAsync(
            $"{ApiBase}/manga?limit=20&includes[]=cover_art&order[latestUploadedChapter]=desc&hasAvailableChapters=true{ContentRatings}", "latest", "Latest Updates");
        var recentTask = FetchSectionAsync(
            $"{ApiBase}/manga?limit=20&includes[]=cover_art&order[createdAt]=desc&hasAvailableChapters=true{ContentRatings}", "recently_added", "Recently Added");

        // Waiting for all three first means the Result reads below return completed values without
        // blocking; a failure in any request faults the whole call.
        await Task.WhenAll(popularTask, latestTask, recentTask);

        var sections = new List<HomeSection>();
        var featured = popularTask.Result;
        // The popular list is the one shown as the featured section; the other two keep their
        // default type.
        featured.Type = HomeSectionType.Featured;
        sections.Add(featured);
        sections.Add(latestTask.Result);
        sections.Add(recentTask.Result);

        return sections;
    }

    public async Task<PagedResults> GetViewMoreItemsAsync(string sectionId, object? metadata = null)
    {
        int offset = metadata is int p ? p : 0;

        // "popular" and any unknown section id fall through to relevance ordering, matching the
        // popular home section.
        var orderParam = sectionId switch
        {
            "latest" => "order[latestUploadedChapter]=desc",
            "recently_added" => "order[createdAt]=desc",
            _ => "order[relevance]=desc",
        };

        var doc = await GetJsonAsync($"{ApiBase}/manga?limit=20&offset={offset}&includes[]=cover_art&{orderParam}&hasAvailableChapters=true{ContentRatings}");
        var results = new List<PartialSourceManga>();
        var data = doc.GetProperty("data");
        foreach (var item in data.EnumerateArray())
        {
            var id = item.GetProperty("id").GetString()!;
            results.Add(new PartialSourceManga
            {
                MangaId = id,
                Title = GetLocalizedString(item.GetProperty("attributes").GetProperty("title")),
                Image = GetCoverUrl(item, id),
            });
        }

        // Uses the same 20-item step as search paging.
        int total = doc.GetProperty("total").GetInt32();
        return new PagedResults
        {
            Results = results,
            Metadata = offset + 20 < total ? offset + 20 : null,
        };
    }

    // ---- Helpers ----

    private async Task<JsonElement> GetJsonAsync(string url)
    {
        // EnsureSuccessStatusCode throws on a non-success status, so callers never parse error
        // bodies.
        using var response = await _http.GetAsync(url);
        response.EnsureSuccessStatusCode();
        using var doc = await JsonDocument.ParseAsync(await response.Content.ReadAsStreamAsync());
        // Clone copies the root out of the document, which is disposed when this method returns;
        // returning RootElement directly would leave callers reading a disposed document.
        return doc.RootElement.Clone();
    }

    private async Task<HomeSection> FetchSectionAsync(string url, string id, string title)
    {
        var doc = await GetJsonAsync(url);
        var items = new List<PartialSourceManga>();
        var data = doc.GetProperty("data");
        foreach (var item in data.EnumerateArray())
        {
            var mangaId = item.GetProperty("id").GetString()!;
            items.Add(new PartialSourceManga
            {
                MangaId = mangaId,
                Title = GetLocalizedString(item.GetProperty("attributes").GetProperty("title")),
                Image = GetCoverUrl(item, mangaId),
            });
        }

        // ContainsMoreItems is set regardless of how many results came back.
        return new HomeSection { Id = id, Title = title, Items = items, ContainsMoreItems = true };
    }

    private static SourceManga ParseManga(JsonElement data)
    {
        var attrs = data.GetProperty("attributes");
        var mangaId = data.GetProperty("id").GetString()!;
        var titles = new List<string>();
        // The list of titles starts with the main title, followed by each alternative title
        // reduced to a single string.
        var title = GetLocalizedString(attrs.GetProperty("title"));
        titles.Add(title);

        if (attrs.TryGetProperty("altTitles", out var alts))
            foreach (var alt in alts.EnumerateArray())
                titles.Add(GetLocalizedString(alt));

        string? author = null, artist = null;
        // Names are read only from relationships with expanded attributes; if several authors or
        // artists appear, the last one wins.
        if (data.TryGetProperty("relationships", out var rels))
            foreach (var rel in rels.EnumerateArray())
            {
                var type = rel.GetProperty("type").GetString();
                if (rel.TryGetProperty("attributes", out var relAttrs))
                {
                    if (type == "author") author = relAttrs.GetProperty("name").GetString();
                    if (type == "artist") artist = relAttrs.GetProperty("name").GetString();
                }
            }

        var tags = new List<Tag>();
        if (attrs.TryGetProperty("tags", out var tagsArr))
            foreach (var tag in tagsArr.EnumerateArray())
                tags.Add(new Tag
                {
                    Id = tag.GetProperty("id").GetString()!,
                    Label = GetLocalizedString(tag.GetProperty("attributes").GetProperty("name")),
                });

        var statusStr = attrs.TryGetProperty("status", out var st) ? st.GetString() : null;
        // Any status outside the four known strings, including a missing one, maps to Unknown.
        var status = statusStr switch
        {
            "ongoing"   => MangaStatus.Ongoing,
            "completed" => MangaStatus.Completed,
            "hiatus"    => MangaStatus.Hiatus,
            "cancelled" => MangaStatus.Cancelled,
            _           => MangaStatus.Unknown,
        };

        return new SourceManga
        {
            Id = mangaId,
            MangaInfo = new MangaInfo
            {
                Title = title, Titles = titles, Author = author, Artist = artist,
                Description = attrs.TryGetProperty("description", out var desc) ? GetLocalizedString(desc) : null,
                Image = GetCoverUrl(data, mangaId), Status = status, Tags = tags,
            }
        };
    }

    /// <summary>
    /// Returns the first cover_art relationship that carries a file name, as a cover URL with
    /// ".256.jpg" appended; the request must have asked for the cover_art include for this to find
    /// anything.
    /// </summary>
    private static string GetCoverUrl(JsonElement mangaData, string mangaId)
    {
        if (mangaData.TryGetProperty("relationships", out var rels))
            foreach (var rel in rels.EnumerateArray())
                if (rel.GetProperty("type").GetString() == "cover_art" && rel.TryGetProperty("attributes", out var coverAttrs))
                    if (coverAttrs.TryGetProperty("fileName", out var fileName))
                        return $"https://uploads.mangadex.org/covers/{mangaId}/{fileName.GetString()}.256.jpg";
        // No cover_art data included — return empty so Avalonia doesn't try to parse garbage
        return "";
    }

    /// <summary>
    /// Resolves a localized value: a plain string is used as is, an object prefers its "en" entry
    /// and otherwise takes its first entry, e.g. {"ja":"X"} gives "X"; anything else gives an empty
    /// string.
    /// </summary>
    private static string GetLocalizedString(JsonElement obj)
    {
        if (obj.ValueKind == JsonValueKind.String) return obj.GetString() ?? "";
        if (obj.ValueKind != JsonValueKind.Object) return "";
        if (obj.TryGetProperty("en", out var en)) return en.GetString() ?? "";
        foreach (var prop in obj.EnumerateObject()) return prop.Value.GetString() ?? "";
        return "";
    }

    /// <summary>
    /// Upper-cases only the first character and leaves null or empty input unchanged.
    /// </summary>
    private static string Capitalize(string s)
        => string.IsNullOrEmpty(s) ? s : char.ToUpper(s[0]) + s[1..];
}
