/*
 * Adapts the MangaDex REST API to the IMangaSource contract. Search, homepage and "view more"
 * listings are limited to titles whose original language is Chinese and that have English
 * chapters. Every request goes through GetJsonAsync, which returns a detached root element.
 * ParseMangaList or ParseManga then turn that element into models, using GetCoverUrl and
 * GetLocalizedString for covers and multilingual fields. Paged listings pass an integer offset
 * back to the caller as PagedResults.Metadata and expect it again on the next call. Chapter lists
 * are instead gathered fully in one call by looping over the feed endpoint.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Linq;
using Tanuki.Models;

namespace Tanuki.Services.Sources;

/// <summary>
/// Content source for Toon Comics — a category filter entry using MangaDex
/// with Chinese-language originalLang filters (manhua/webtoon content).
/// </summary>
public sealed class ToonComicsSource : IMangaSource
{
    /// <summary>
    /// Injected client used by every request through GetJsonAsync; it is the only instance state
    /// besides the constant Info.
    /// </summary>
    private readonly HttpClient _http;

    /// <summary>
    /// The Intents flags advertise chapter reading and homepage sections, which GetChaptersAsync
    /// and GetHomePageSectionsAsync serve.
    /// </summary>
    public SourceInfo Info { get; } = new()
    {
        Id = "toon-comics",
        Name = "Toon Comics",
        Version = "1.0.0",
        Author = "Tanuki",
        Description = "Chinese manhua & webtoon comics via MangaDex",
        WebsiteBaseUrl = "https://mangadex.org",
        Intents = SourceIntents.MangaChapters | SourceIntents.HomepageSections,
        ContentType = SourceContentType.Manga,
    };

    // Base API root
    const string ApiBase = "https://api.mangadex.org";

    // Chinese language filter — manhua and webtoon content
    private const string LangFilter =
        "&originalLanguage[]=zh&originalLanguage[]=zh-hk";

    /// <summary>
    /// Stores the client as given; nothing in this class creates or disposes it.
    /// </summary>
    public ToonComicsSource(HttpClient http)
    {
        _http = http;
    }

    public async Task<SourceManga> GetMangaDetailsAsync(string mangaId)
    {
        // The includes[] parameters ask the API to embed author, artist and cover entities under
        // relationships, whose attributes ParseManga and GetCoverUrl read.
        var url = $"{ApiBase}/manga/{mangaId}" +
                  "?includes[]=cover_art&includes[]=author&includes[]=artist";
        var wrapper = await GetJsonAsync(url);
        return ParseManga(wrapper.GetProperty("data"));
    }

    public async Task<List<Chapter>> GetChaptersAsync(string mangaId)
    {
        // Prefer English translations — fallback to all if none found.
        var chapters = await FetchChapterFeedAsync(mangaId, "&translatedLanguage[]=en");
        // The second call passes an empty filter, so it returns chapters in every language; those
        // chapters then receive a language prefix in their names.
        if (chapters.Count == 0)
            chapters = await FetchChapterFeedAsync(mangaId, "");
        return chapters;
    }

    /// <summary>
    /// Collects the whole feed for one manga in ascending chapter order, 100 entries per request,
    /// appending langFilter verbatim to the query.
    /// </summary>
    private async Task<List<Chapter>> FetchChapterFeedAsync(string mangaId, string langFilter)
    {
        var chapters = new List<Chapter>();
        var offset = 0;

        // The loop has no fixed bound; it exits only when the offset reaches the total reported by
        // the latest response.
        while (true)
        {
            var url = $"{ApiBase}/manga/{mangaId}/feed" +
                      $"?limit={100}&offset={offset}" +
                      $"{langFilter}" +
                      $"&order[chapter]=asc" +
                      $"&includes[]=scanlation_group";
            var wrapper = await GetJsonAsync(url);
            var data = wrapper.GetProperty("data");

            foreach (var raw in data.EnumerateArray())
            {
                var attrs = raw.GetProperty("attributes");
                // The chapter number arrives as a string. If it is missing, JSON null or not
                // numeric, the result is null, which is stored as 0 below.
                var chapNum = attrs.TryGetProperty("chapter", out var cEl) &&
                              cEl.ValueKind == JsonValueKind.String &&
                              double.TryParse(cEl.GetString(), out var cVal)
                              ? cVal : (double?)null;

                // A missing or non-string language counts as "en", so such chapters get no prefix.
                var lang = attrs.TryGetProperty("translatedLanguage", out var tEl) &&
                           tEl.ValueKind == JsonValueKind.String
                           ? tEl.GetString() ?? "en"
                           : "en";

                // Extract scanlation group name from relationships
                var scanlationGroup = "";
                // Takes the name of the first scanlation_group relationship that carries embedded
                // attributes and stops there. Without such a relationship the group stays an empty
                // string.
                if (raw.TryGetProperty("relationships", out var rels))
                    foreach (var rel in rels.EnumerateArray())
                        if (rel.GetProperty("type").GetString() == "scanlation_group" &&
                            rel.TryGetProperty("attributes", out var gAttrs))
                        {
                            scanlationGroup = gAttrs.GetProperty("name").GetString() ?? "";
                            break;
                        }

                // The title is null when absent or JSON null, which the prefix step below treats
                // like an empty title.
                var title = attrs.TryGetProperty("title", out var tlEl) &&
                            tlEl.ValueKind == JsonValueKind.String
                            ? tlEl.GetString()
                            : null;

                // Prefix language tag in title for non-English
                if (lang != "en")
                    title = string.IsNullOrEmpty(title)
                            ? $"[{lang.ToUpperInvariant()}]"
                            : $"[{lang.ToUpperInvariant()}] {title}";

                // Example: with lang "zh-hk", a title "Ch 5" becomes "[ZH-HK] Ch 5" and a missing
                // title becomes "[ZH-HK]". SortingIndex is read before Add, so it is a zero-based
                // position running across all pages.
                chapters.Add(new Chapter
                {
                    Id = raw.GetProperty("id").GetString()!,
                    MangaId = mangaId,
                    ChapterNumber = chapNum ?? 0,
                    VolumeNumber = attrs.TryGetProperty("volume", out var vEl) &&
                                   vEl.ValueKind == JsonValueKind.String &&
                                   double.TryParse(vEl.GetString(), out var vVal)
                                   ? vVal : null,
                    Name = title,
                    Language = lang,
                    ScanlationGroup = scanlationGroup,
                    PageCount = attrs.TryGetProperty("pages", out var pgEl) ? pgEl.GetInt32() : 0,
                    PublishedAt = attrs.TryGetProperty("publishAt", out var pubEl) &&
                                  pubEl.ValueKind == JsonValueKind.String &&
                                  DateTime.TryParse(pubEl.GetString(), out var pubVal)
                                  ? pubVal : (DateTime?)null,
                    SortingIndex = chapters.Count,
                });
            }

            // Total is re-read on every page, so the loop follows whatever count the latest
            // response reports.
            var total = wrapper.GetProperty("total").GetInt32();
            // Example: with total 250, requests use offsets 0, 100 and 200. After the third, the
            // offset becomes 300, which is at least 250, so the loop stops.
            offset += 100;
            if (offset >= total) break;
        }

        return chapters;
    }

    /// <summary>
    /// Resolves page image URLs by asking the at-home endpoint for a delivery host and a content
    /// hash for this chapter.
    /// </summary>
    public async Task<ChapterDetails> GetChapterDetailsAsync(string mangaId, string chapterId)
    {
        // /at-home/server/{chapterId} returns direct baseUrl + hash.
        var wrapper = await GetJsonAsync($"{ApiBase}/at-home/server/{chapterId}");
        // baseUrl is the host returned for this request, and hash identifies the chapter's image
        // set on that host.
        var baseUrl = wrapper.GetProperty("baseUrl").GetString()!;
        var hash    = wrapper.GetProperty("chapter").GetProperty("hash").GetString()!;
        var data    = wrapper.GetProperty("chapter").GetProperty("data");

        var pages = new List<string>();
        // Each filename in chapter.data becomes "{baseUrl}/data/{hash}/{filename}", and pages keep
        // the array's order.
        foreach (var page in data.EnumerateArray())
            pages.Add($"{baseUrl}/data/{hash}/{page.GetString()}");

        return new ChapterDetails { Id = chapterId, MangaId = mangaId, Pages = pages };
    }

    public async Task<PagedResults> GetSearchResultsAsync(SearchRequest query, object? metadata = null)
    {
        // Metadata is the offset returned by the previous page. A null first call, or any non-int
        // value, starts at 0.
        var offset = metadata is int i ? i : 0;

        // Results are ordered by relevance and limited to Chinese-original titles that have
        // chapters and an English translation available.
        var url = $"{ApiBase}/manga" +
                  $"?limit={20}&offset={offset}" +
                  $"&includes[]=cover_art&order[relevance]=desc" +
                  $"{LangFilter}" +
                  $"&hasAvailableChapters=true&availableTranslatedLanguage[]=en";

        // The title is percent-escaped so spaces and symbols cannot break the query string.
        if (!string.IsNullOrWhiteSpace(query.Title))
            url += "&title=" + Uri.EscapeDataString(query.Title);

        // Each selected tag adds one repeated array parameter. Included and excluded tags are sent
        // only by id.
        foreach (var tag in query.IncludedTags) url += $"&includedTags[]={tag.Id}";
        foreach (var tag in query.ExcludedTags) url += $"&excludedTags[]={tag.Id}";

        var json    = await GetJsonAsync(url);
        var results = ParseMangaList(json);
        var total   = json.GetProperty("total").GetInt32();
        // Example: with total 45, calls at offsets 0 and 20 return next values 20 and 40. The call
        // at 40 computes 60, which is not below 45, so Metadata is null and paging ends.
        var next    = offset + 20;

        return new PagedResults
        {
            Results  = results,
            Metadata = next < total ? next : null,
        };
    }

    public async Task<List<TagSection>> GetSearchTagsAsync()
    {
        // Builds one TagSection per tag group and adds each tag to the section for its group.
        var json     = await GetJsonAsync("https://api.mangadex.org/manga/tag");
        var sections = new Dictionary<string, TagSection>();

        foreach (var tag in json.GetProperty("data").EnumerateArray())
        {
            var attrs = tag.GetProperty("attributes");
            // A group that is JSON null is filed under "Other".
            var group = attrs.GetProperty("group").GetString() ?? "Other";
            var label = GetLocalizedString(attrs.GetProperty("name"));
            var tagId = tag.GetProperty("id").GetString()!;

            // The first tag seen in a group creates that group's section; later tags in the same
            // group reuse it.
            if (!sections.TryGetValue(group, out var section))
            {
                section = new TagSection { Id = group, Label = Capitalize(group) };
                sections[group] = section;
            }
            section.Tags.Add(new Tag { Id = tagId, Label = label });
        }

        return sections.Values.ToList();
    }

    public async Task<List<HomeSection>> GetHomePageSectionsAsync()
    {
        // baseFilter and tailFilter are shared by all four sections, which differ only in their
        // order parameter.
        var baseFilter = $"?limit={20}&includes[]=cover_art";
        var tailFilter = $"{LangFilter}" +
                         $"&hasAvailableChapters=true&availableTranslatedLanguage[]=en";

        // The four tasks start immediately and are not awaited one by one, so the requests run
        // concurrently.
        var popularTask = FetchSectionAsync(
            $"{ApiBase}/manga{baseFilter}&order[followedCount]=desc{tailFilter}",
            id: "popular", title: "Popular Manhua");
        var latestTask = FetchSectionAsync(
            $"{ApiBase}/manga{baseFilter}&order[latestUploadedChapter]=desc{tailFilter}",
            id: "latest", title: "Latest Updates");
        var recentTask = FetchSectionAsync(
            $"{ApiBase}/manga{baseFilter}&order[createdAt]=desc{tailFilter}",
            id: "recently_added", title: "Recently Added");
        var topRatedTask = FetchSectionAsync(
            $"{ApiBase}/manga{baseFilter}&order[rating]=desc{tailFilter}",
            id: "top_rated", title: "Top Rated");

        // WhenAll throws if any section fails. After it completes, reading Result does not block.
        await Task.WhenAll(popularTask, latestTask, recentTask, topRatedTask);

        // The popular section is returned first and retyped as Featured. Its id stays "popular".
        var featured = popularTask.Result;
        featured.Type = HomeSectionType.Featured;

        return new List<HomeSection>(4)
        {
            featured,
            latestTask.Result,
            recentTask.Result,
            topRatedTask.Result,
        };
    }

    public async Task<PagedResults> GetViewMoreItemsAsync(string sectionId, object? metadata = null)
    {
        var offset  = metadata is int i ? i : 0;
        // These keys match the section ids created in GetHomePageSectionsAsync. "popular" and any
        // unrecognised id fall through to follower-count order.
        var orderParam = sectionId switch
        {
            "latest"         => "order[latestUploadedChapter]=desc",
            "recently_added" => "order[createdAt]=desc",
            "top_rated"      => "order[rating]=desc",
            _                => "order[followedCount]=desc",
        };
        // Uses the same filters as the homepage sections plus an offset, so further pages continue
        // the same ordering.
        var url = $"{ApiBase}/manga?limit={20}&offset={offset}" +
                  $"&includes[]=cover_art&{orderParam}" +
                  $"{LangFilter}" +
                  $"&hasAvailableChapters=true&availableTranslatedLanguage[]=en";
        var json    = await GetJsonAsync(url);
        var results = ParseMangaList(json);
        var total   = json.GetProperty("total").GetInt32();
        // Uses the same 20-per-page offset rule as GetSearchResultsAsync.
        var next    = offset + 20;
        return new PagedResults { Results = results, Metadata = next < total ? next : null };
    }

    // ---- Private helpers ----

    private async Task<HomeSection> FetchSectionAsync(string url, string id, string title)
    {
        // ContainsMoreItems is set for every section, so each one can be continued through
        // GetViewMoreItemsAsync with its id.
        var json    = await GetJsonAsync(url);
        var results = ParseMangaList(json);
        return new HomeSection { Id = id, Title = title, Items = results, ContainsMoreItems = true };
    }

    private static List<PartialSourceManga> ParseMangaList(JsonElement json)
    {
        var list = new List<PartialSourceManga>();
        // Expects the list under "data". Each entry's raw status string, such as "ongoing",
        // becomes the subtitle, or null when absent.
        foreach (var item in json.GetProperty("data").EnumerateArray())
        {
            var id    = item.GetProperty("id").GetString()!;
            var attrs = item.GetProperty("attributes");
            var title = GetLocalizedString(attrs.GetProperty("title"));
            // The cover is an empty string when no embedded cover_art relationship is present.
            var cover = GetCoverUrl(item, id);
            list.Add(new PartialSourceManga
            {
                MangaId  = id,
                Title    = title,
                Image    = cover,
                Subtitle = attrs.TryGetProperty("status", out var sEl) ? sEl.GetString() : null,
            });
        }
        return list;
    }

    private async Task<JsonElement> GetJsonAsync(string url)
    {
        // EnsureSuccessStatusCode throws HttpRequestException on any non-2xx status, so callers
        // never parse error bodies.
        using var response = await _http.GetAsync(url);
        response.EnsureSuccessStatusCode();
        using var doc = await JsonDocument.ParseAsync(await response.Content.ReadAsStreamAsync());
        // Clone copies the root so it stays usable after the using statement disposes the
        // JsonDocument when this method returns.
        return doc.RootElement.Clone();
    }

    private static SourceManga ParseManga(JsonElement data)
    {
        var id    = data.GetProperty("id").GetString()!;
        var attrs = data.GetProperty("attributes");
        var title = GetLocalizedString(attrs.GetProperty("title"));
        var image = GetCoverUrl(data, id);

        // The primary title comes first, followed by one entry per altTitles object, each resolved
        // through GetLocalizedString.
        var titles = new List<string> { title };
        if (attrs.TryGetProperty("altTitles", out var alts))
            foreach (var alt in alts.EnumerateArray())
                titles.Add(GetLocalizedString(alt));

        // If several authors or artists are embedded, the last one in the relationships array
        // wins.
        string? author = null, artist = null;
        if (data.TryGetProperty("relationships", out var rels))
            foreach (var rel in rels.EnumerateArray())
            {
                var type = rel.GetProperty("type").GetString();
                if (rel.TryGetProperty("attributes", out var rAttrs))
                {
                    if (type == "author")  author = rAttrs.GetProperty("name").GetString();
                    if (type == "artist")  artist = rAttrs.GetProperty("name").GetString();
                }
            }

        var tags = new List<Tag>();
        if (attrs.TryGetProperty("tags", out var tagsArr))
            foreach (var tag in tagsArr.EnumerateArray())
                tags.Add(new Tag
                {
                    Id    = tag.GetProperty("id").GetString()!,
                    Label = GetLocalizedString(tag.GetProperty("attributes").GetProperty("name")),
                });

        var statusStr = attrs.TryGetProperty("status", out var sEl) ? sEl.GetString() : null;
        // Only these four API strings map to known states. A missing or unrecognised status
        // becomes Unknown.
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
            Id        = id,
            MangaInfo = new MangaInfo
            {
                Title       = title,
                Titles      = titles,
                Author      = author,
                Artist      = artist,
                Description = attrs.TryGetProperty("description", out var dEl)
                              ? GetLocalizedString(dEl) : null,
                Image       = image,
                Status      = status,
                Tags        = tags,
            },
        };
    }

    /// <summary>
    /// Example: fileName "a.jpg" gives ".../covers/{mangaId}/a.jpg.256.jpg", because the suffix is
    /// appended to the full filename.
    /// </summary>
    private static string GetCoverUrl(JsonElement mangaData, string mangaId)
    {
        if (mangaData.TryGetProperty("relationships", out var rels))
            foreach (var rel in rels.EnumerateArray())
                if (rel.GetProperty("type").GetString() == "cover_art" &&
                    rel.TryGetProperty("attributes", out var attrs) &&
                    attrs.TryGetProperty("fileName", out var fEl))
                    return $"https://uploads.mangadex.org/covers/{mangaId}/{fEl.GetString()}.256.jpg";
        return "";
    }

    /// <summary>
    /// Picks text from a language map in the order en, zh, zh-hk, then whichever property comes
    /// first. A plain string is returned as is; any other kind yields "".
    /// </summary>
    private static string GetLocalizedString(JsonElement obj)
    {
        if (obj.ValueKind == JsonValueKind.String)
            return obj.GetString() ?? "";
        if (obj.ValueKind != JsonValueKind.Object)
            return "";
        if (obj.TryGetProperty("en",    out var en))    return en.GetString()    ?? "";
        if (obj.TryGetProperty("zh",    out var zh))    return zh.GetString()    ?? "";
        if (obj.TryGetProperty("zh-hk", out var zhhk))  return zhhk.GetString()  ?? "";
        // Returns the first remaining property's value. An empty object falls through to "".
        foreach (var prop in obj.EnumerateObject())
            return prop.Value.GetString() ?? "";
        return "";
    }

    /// <summary>
    /// Uppercases only the first character: "genre" becomes "Genre". An empty string is returned
    /// unchanged.
    /// </summary>
    private static string Capitalize(string s)
        => string.IsNullOrEmpty(s) ? s : char.ToUpper(s[0]) + s[1..];
}
