/*
 * Runs each built-in source, created by ExtensionManager.CreateSource with a client from
 * WebStandIn.CreateClient, through the calls the app makes. These are home sections, view-more
 * paging, title and tag search, details, chapters and chapter details. Other tests download one
 * chapter per format through DownloadService and read it back. Two smaller checks cover
 * WebStandIn.Rewrite and the track ids of archive-audiobooks.
 */
using Tanuki.Models;
using Tanuki.Services;
using Tanuki.Services.Extensions;
using Xunit;

namespace Tanuki.Tests;

/// <summary>Each built-in source, as ExtensionManager creates it with the app's HttpClient, against the web stand-in.</summary>
public class SourceTests
{
    /// <summary>
    /// The ! suppresses the null warning: an id CreateSource does not know yields null and fails at
    /// its first use.
    /// </summary>
    internal static IMangaSource Create(string id) => new ExtensionManager().CreateSource(id, WebStandIn.CreateClient())!;

    [Theory]
    [InlineData("mangadex")]
    [InlineData("manhwa")]
    [InlineData("toon-comics")]
    [InlineData("archive-comics")]
    [InlineData("scanned-magazines")]
    [InlineData("archive-newspapers")]
    [InlineData("archive-textbooks")]
    [InlineData("archive-audiobooks")]
    [InlineData("gutenberg")]
    [InlineData("openlibrary")]
    [InlineData("librivox")]
    public async Task Browses_searches_and_reads_a_title(string id)
    {
        var source = Create(id);
        var sections = await source.GetHomePageSectionsAsync();
        Assert.NotEmpty(sections);
        Assert.All(sections, s => Assert.NotEmpty(s.Items));

        // Only a section that reports more items is paged, and its first page must not be empty.
        var more = sections.FirstOrDefault(s => s.ContainsMoreItems);
        if (more != null)
            Assert.NotEmpty((await source.GetViewMoreItemsAsync(more.Id)).Results);

        var first = sections[0].Items[0];
        // The first word of the first title must find that title again; for a title "Winter
        // Tales", the search is "Winter".
        var word = first.Title.Split(' ')[0];
        var byTitle = await source.GetSearchResultsAsync(new SearchRequest { Title = word });
        Assert.Contains(byTitle.Results, r => r.MangaId == first.MangaId);
        // A query that matches nothing must give no results, so the search filters rather than
        // returning everything.
        Assert.Empty((await source.GetSearchResultsAsync(new SearchRequest { Title = "zzqxj nothing matches" })).Results);

        var tag = (await source.GetSearchTagsAsync()).SelectMany(t => t.Tags).FirstOrDefault();
        if (tag != null)
            await source.GetSearchResultsAsync(new SearchRequest { IncludedTags = [tag] });

        var details = await source.GetMangaDetailsAsync(first.MangaId);
        Assert.False(string.IsNullOrEmpty(details.MangaInfo.Title));

        var chapters = await source.GetChaptersAsync(first.MangaId);
        Assert.NotEmpty(chapters);
        var readable = false;
        foreach (var ch in chapters.Take(4))
        {
            var d = await source.GetChapterDetailsAsync(first.MangaId, ch.Id);
            // A chapter counts as readable with pages, an EPUB URL or an audio URL. Only the first
            // 4 are checked, and one readable chapter is enough.
            readable |= d.Pages.Count > 0 || d.EpubUrl != null || d.AudioUrl != null;
        }
        Assert.True(readable);
    }

    [Fact]
    public async Task Paging_follows_the_metadata_token_until_null()
    {
        var source = Create("gutenberg");
        var section = (await source.GetHomePageSectionsAsync()).First(s => s.ContainsMoreItems);
        var ids = new HashSet<string>();
        // A null token asks for the first page; each page's Metadata is the token for the next.
        object? token = null;
        var pages = 0;
        do
        {
            var page = await source.GetViewMoreItemsAsync(section.Id, token);
            // HashSet.Add returns false for a repeat, so no title may appear on two pages.
            Assert.All(page.Results, r => Assert.True(ids.Add(r.MangaId)));
            token = page.Metadata;
        } while (token != null && ++pages < 10);
        Assert.Null(token);
    }

    [Fact]
    public async Task Audiobook_tracks_of_one_name_in_two_folders_stay_two_chapters()
    {
        var chapters = await Create("archive-audiobooks").GetChaptersAsync("stand_audio_winter_tales");
        // Two tracks named winter_tales_1 in different folders keep distinct ids, the one in a
        // subfolder prefixed with its path.
        Assert.Equal(new[] { "disc2/winter_tales_1.mp3", "winter_tales_1.m4a", "winter_tales_2.ogg" }, chapters.Select(c => c.Id));
    }

    [Fact]
    public void The_stand_in_setting_rewrites_every_host()
    {
        // The rewrite places the URL's host and path after WebStandIn.Base, while a file URL
        // passes through unchanged.
        Assert.Equal(WebStandIn.Base + "/api.mangadex.org/manga?limit=1", WebStandIn.Rewrite("https://api.mangadex.org/manga?limit=1"));
        Assert.Equal("file:///tmp/a.mp3", WebStandIn.Rewrite("file:///tmp/a.mp3"));
    }

    /// <summary>Downloads, through DownloadService as the queue calls it, the first chapter whose id ends
    /// with <paramref name="idEnd"/> among a source's home titles, and reads it back.</summary>
    [Theory]
    [InlineData("archive-comics", "read-pages", "pages")]
    [InlineData("archive-comics", ".cbz", "pages")]
    [InlineData("archive-comics", ".cbr", "pages")]
    [InlineData("archive-textbooks", ".pdf", "pages")]
    [InlineData("archive-textbooks", ".epub", "epub")]
    [InlineData("archive-audiobooks", ".mp3", "audio")]
    [InlineData("gutenberg", "-epub", "epub")]
    [InlineData("librivox", "", "audio")]
    public async Task Downloads_a_chapter_and_reads_it_back(string id, string idEnd, string kind)
    {
        var source = Create(id);
        var downloads = new DownloadService(WebStandIn.CreateClient());
        // Walks the home items until one has a matching chapter; an empty idEnd matches any
        // chapter, since EndsWith("") is true.
        foreach (var item in (await source.GetHomePageSectionsAsync()).SelectMany(s => s.Items))
        {
            var chapter = (await source.GetChaptersAsync(item.MangaId)).FirstOrDefault(c => c.Id.EndsWith(idEnd, StringComparison.OrdinalIgnoreCase));
            if (chapter == null) continue;
            // One chapter in gives one result. The delegate fetches chapter details by id, as the
            // queue does.
            var result = Assert.Single(await downloads.DownloadChaptersAsync(id, item.MangaId, [chapter],
                (cid, _) => source.GetChapterDetailsAsync(item.MangaId, cid), item.Title, item.Image, source.Info.WebsiteBaseUrl));
            Assert.True(result.Success, result.Error);
            var pages = downloads.GetLocalPages(id, item.MangaId, chapter.Id);
            var epub = downloads.GetLocalEpub(id, item.MangaId, chapter.Id);
            switch (kind)
            {
                case "pages": Assert.True(pages.Count > 1); Assert.Null(epub); break;
                case "epub": Assert.NotEmpty(new EpubParser().Parse(epub!)); break;
                // Pages means several page files and no EPUB. EPUB means it parses to at least one
                // section. Audio means a single file whose name begins "audio.".
                default: Assert.StartsWith("audio.", Path.GetFileName(Assert.Single(pages))); break;
            }
            Assert.Equal(item.Title, downloads.GetCachedMangaInfo(id, item.MangaId)!.Title);
            // The first chapter that checks out ends the test; the Assert.Fail below runs only if
            // none matched.
            return;
        }
        Assert.Fail("no chapter ending with " + idEnd);
    }
}
