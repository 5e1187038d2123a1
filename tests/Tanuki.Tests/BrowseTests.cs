/*
 * Exercises BrowseViewModel end to end with the mangadex extension on the HTTP client from
 * WebStandIn.CreateClient, plus a small paged source defined here. NewBrowse wires SourceManager,
 * DownloadService, DownloadQueueService and the view model together and loads the source list;
 * MangaDexHome also selects mangadex so a test starts on its home screen. The tests cover home
 * sections, paging through View more, title and tag search, error reporting, dropping an
 * uninstalled source, opening a title and raising a read request, and queuing downloads that land
 * on disk. Background effects such as cover caching and downloads are awaited by polling with
 * TestSetup.Until.
 */
using Avalonia.Headless.XUnit;
using Tanuki.Models;
using Tanuki.Services;
using Tanuki.Services.Extensions;
using Tanuki.ViewModels;
using Xunit;

namespace Tanuki.Tests;

public class BrowseTests
{
    /// <summary>
    /// Keeps the source manager and queue so a test can uninstall a source or watch jobs.
    /// </summary>
    private sealed record Browse(BrowseViewModel Vm, SourceManager Sources, DownloadQueueService Queue);

    /// <summary>The Browse screen as the app joins it, with MangaDex (against the web stand-in) installed.</summary>
    private static Browse NewBrowse(params IMangaSource[] more)
    {
        var http = WebStandIn.CreateClient();
        var sources = new SourceManager();
        sources.Register(new ExtensionManager().CreateSource("mangadex", http)!);
        foreach (var s in more) sources.Register(s);
        var downloads = new DownloadService(http);
        var queue = new DownloadQueueService(downloads, sources);
        var vm = new BrowseViewModel(sources, downloads, queue, http);
        // The source list is loaded here so tests can pick from vm.Sources.
        vm.RefreshSources();
        return new Browse(vm, sources, queue);
    }

    private static async Task<BrowseViewModel> MangaDexHome()
    {
        var vm = NewBrowse().Vm;
        await vm.SelectSourceCommand.ExecuteAsync(vm.Sources.Single(s => s.Id == "mangadex"));
        return vm;
    }

    /// <summary>
    /// Single fails the test if the title is missing or repeated among the featured tiles.
    /// </summary>
    private static BrowseTile Tile(BrowseViewModel vm, string title) => vm.Featured!.Items.Single(t => t.Title == title);

    [AvaloniaFact]
    public async Task Home_shows_featured_then_rows_and_view_more()
    {
        var vm = await MangaDexHome();
        // A finished home load leaves no status text and no busy flag.
        Assert.Equal("", vm.StatusText);
        Assert.False(vm.IsBusy);
        Assert.Equal("Popular", vm.Featured!.Title);
        Assert.Equal(["Latest Updates", "Recently Added"], vm.Sections.Select(s => s.Title));
        Assert.Equal(7, vm.Featured.Items.Count);
        Assert.Contains(vm.Tags, t => t.Tag.Label == "Cooking");
        // Covers go through CoverCache.
        var cover = vm.Featured.Items[0].Image!;
        // Covers load in the background, so the test polls, with 10 as the limit, until the cache
        // holds the first one.
        await TestSetup.Until(() => CoverCache.TryRead(cover) is not null, 10);

        // View more on Latest Updates lists that row's ids in the same order and offers no further
        // page.
        await vm.ViewMoreCommand.ExecuteAsync(vm.Sections[0]);
        Assert.True(vm.IsResultsShown);
        Assert.Equal("Latest Updates", vm.ResultsTitle);
        Assert.Equal(vm.Sections[0].Items.Select(t => t.MangaId), vm.Results.Select(t => t.MangaId));
        Assert.False(vm.CanLoadMore);
        vm.BackCommand.Execute(null);
        Assert.True(vm.IsHomeShown);
    }

    [AvaloniaFact]
    public async Task View_more_pages_until_the_metadata_is_null()
    {
        var b = NewBrowse(new PagedSource());
        await b.Vm.SelectSourceCommand.ExecuteAsync(b.Vm.Sources.Single(s => s.Id == "test-pages"));
        await b.Vm.ViewMoreCommand.ExecuteAsync(b.Vm.Featured);
        // PagedSource hands out pages 0, 1 and 2 with metadata 1, 2 and null, so six ids exist:
        // View more gives the first two and each Load more adds two.
        Assert.Equal(["t0", "t1"], b.Vm.Results.Select(t => t.MangaId));
        await b.Vm.LoadMoreCommand.ExecuteAsync(null);
        await b.Vm.LoadMoreCommand.ExecuteAsync(null);
        // The null metadata after page 2 turns CanLoadMore off.
        Assert.False(b.Vm.CanLoadMore);
        // A load past the end adds nothing: the list still holds exactly six ids.
        await b.Vm.LoadMoreCommand.ExecuteAsync(null);
        Assert.Equal(["t0", "t1", "t2", "t3", "t4", "t5"], b.Vm.Results.Select(t => t.MangaId));
    }

    [AvaloniaFact]
    public async Task Search_by_title_and_by_tag()
    {
        var vm = await MangaDexHome();
        // With surrounding spaces, the single match shows the query is trimmed before searching.
        vm.SearchQuery = "  fox ";
        await vm.SearchCommand.ExecuteAsync(null);
        Assert.Equal("The Fox Shrine Detective", Assert.Single(vm.Results).Title);

        vm.SearchQuery = "";
        // With an empty query a selected tag alone drives the search, and the results take the
        // tag's name as their title.
        vm.Tags.Single(t => t.Tag.Label == "Cooking").IsSelected = true;
        await vm.SearchCommand.ExecuteAsync(null);
        Assert.Equal("Cooking", vm.ResultsTitle);
        Assert.Equal("Daidokoro Samurai", Assert.Single(vm.Results).Title);
    }

    [AvaloniaFact]
    public async Task Empty_search_asks_nothing_and_no_match_says_so()
    {
        var vm = await MangaDexHome();
        // Whitespace only counts as empty: no search runs, home stays shown and the status asks
        // for input.
        vm.SearchQuery = "   ";
        await vm.SearchCommand.ExecuteAsync(null);
        Assert.True(vm.IsHomeShown);
        Assert.Contains("title or pick a tag", vm.StatusText);

        vm.SearchQuery = "no such manga";
        await vm.SearchCommand.ExecuteAsync(null);
        Assert.Empty(vm.Results);
        Assert.Equal("No results", vm.StatusText);
    }

    [AvaloniaFact]
    public async Task A_failing_source_call_shows_its_error()
    {
        var vm = await MangaDexHome();
        // An id the source does not know makes its call fail; the status starts with "Error:" and
        // carries the 404, busy is cleared and no chapters are listed.
        await vm.OpenTitleCommand.ExecuteAsync(new BrowseTile("no-such-id", "Gone", null, null));
        Assert.StartsWith("Error:", vm.StatusText);
        Assert.Contains("404", vm.StatusText);
        Assert.False(vm.IsBusy);
        Assert.Empty(vm.Chapters);
    }

    [AvaloniaFact]
    public async Task Refresh_drops_an_uninstalled_source()
    {
        var b = NewBrowse();
        await b.Vm.SelectSourceCommand.ExecuteAsync(b.Vm.Sources[0]);
        b.Sources.Unregister("mangadex");
        // After unregistering, refreshing must drop the selection and clear the home state.
        b.Vm.RefreshSources();
        Assert.Null(b.Vm.SelectedSource);
        Assert.False(b.Vm.HasSources);
        Assert.False(b.Vm.IsHomeShown);
        Assert.Null(b.Vm.Featured);
    }

    [AvaloniaFact]
    public async Task Open_a_title_and_read_a_chapter()
    {
        var vm = await MangaDexHome();
        await vm.OpenTitleCommand.ExecuteAsync(Tile(vm, "Harbour Lights"));
        Assert.True(vm.IsDetailsShown);
        Assert.Equal("", vm.StatusText);
        Assert.Equal("Harbour Lights", vm.Detail!.Title);
        Assert.Contains("Romance", vm.DetailTags);
        Assert.NotEqual("", vm.DetailDescription);
        // The count comes from the mangadex data for this title; none may be marked downloaded
        // yet.
        Assert.Equal(36, vm.Chapters.Count);
        Assert.All(vm.Chapters, r => Assert.False(r.IsDownloaded));

        (string, string, string)? read = null;
        // The handler captures the three ids so the request can be compared as one tuple.
        vm.ReadChapterRequested += (s, m, c) => read = (s, m, c);
        vm.ReadChapterCommand.Execute(vm.Chapters[2]);
        Assert.Equal(("mangadex", vm.Detail.MangaId, vm.Chapters[2].Chapter.Id), read);
        vm.BackCommand.Execute(null);
        Assert.True(vm.IsHomeShown);
    }

    [AvaloniaFact]
    public async Task Enqueue_chosen_chapters_then_the_rest()
    {
        var b = NewBrowse();
        var vm = b.Vm;
        await vm.SelectSourceCommand.ExecuteAsync(vm.Sources[0]);
        await vm.OpenTitleCommand.ExecuteAsync(Tile(vm, "The Fox Shrine Detective"));
        var jobs = new List<DownloadJob>();
        // Jobs are collected as they are added, so jobs[0] and jobs[1] are the first and second
        // enqueues.
        b.Queue.Jobs.CollectionChanged += (_, e) => jobs.AddRange(e.NewItems?.OfType<DownloadJob>() ?? []);
        int home = 0, changed = 0;
        vm.NavigateHomeRequested += () => home++;
        vm.DownloadsChanged += () => changed++;

        // With no row selected, nothing is queued and the status says so.
        vm.DownloadSelectedCommand.Execute(null);
        Assert.Equal("Nothing to download", vm.StatusText);
        Assert.Empty(jobs);

        vm.Chapters[0].IsSelected = true;
        vm.DownloadSelectedCommand.Execute(null);
        var job = Assert.Single(jobs);
        // The job carries the source id, a referer built from the source's base URL, and the
        // title.
        Assert.Equal(("mangadex", "https://mangadex.org/", "The Fox Shrine Detective"), (job.SourceId, job.Referer, job.Title));
        Assert.Equal(vm.Chapters[0].Chapter.Id, Assert.Single(job.Chapters).Id);
        // One enqueue raises NavigateHomeRequested and DownloadsChanged once each.
        Assert.Equal((1, 1), (home, changed));
        // The row is marked as its chapter lands on disk.
        await TestSetup.Until(() => vm.Chapters[0].IsDownloaded);

        // Waits until no job is active for this title before queuing the rest.
        await TestSetup.Until(() => b.Queue.GetActiveJob("mangadex", job.MangaId) is null);
        vm.DownloadAllCommand.Execute(null);
        // Download all queues only chapters not on disk: every row after the first, in list order.
        Assert.Equal(vm.Chapters.Skip(1).Select(r => r.Chapter.Id), jobs[1].Chapters.Select(c => c.Id));
        Assert.NotEqual("", vm.JobText);
        // 180 is the limit given for every chapter of the title to land on disk.
        await TestSetup.Until(() => vm.Chapters.All(r => r.IsDownloaded), 180);
    }

    /// <summary>A source of six titles listed two a page; the rest of its calls are not used here.</summary>
    private sealed class PagedSource : IMangaSource
    {
        /// <summary>
        /// Its Id is the one the paging test selects by.
        /// </summary>
        public SourceInfo Info { get; } = new() { Id = "test-pages", Name = "Test pages", Version = "1", Author = "tests", Description = "" };

        public Task<List<HomeSection>> GetHomePageSectionsAsync() =>
            Task.FromResult(new List<HomeSection> { new() { Id = "all", Title = "All", ContainsMoreItems = true, Type = HomeSectionType.Featured } });

        public Task<List<TagSection>> GetSearchTagsAsync() => Task.FromResult(new List<TagSection>());

        public Task<PagedResults> GetViewMoreItemsAsync(string sectionId, object? metadata = null)
        {
            // The metadata is the page number; a first call with none starts at page 0.
            var page = metadata is int p ? p : 0;
            // Page p returns ids t(2p) and t(2p+1), e.g. page 1 gives t2 and t3, and the next
            // metadata is p+1 until page 2, which returns null.
            return Task.FromResult(new PagedResults
            {
                Results = [.. Enumerable.Range(page * 2, 2).Select(i => new PartialSourceManga { MangaId = $"t{i}", Title = $"Title {i}" })],
                Metadata = page < 2 ? page + 1 : null,
            });
        }

        /// <summary>
        /// These calls are not made by the tests here and throw if reached.
        /// </summary>
        public Task<SourceManga> GetMangaDetailsAsync(string mangaId) => throw new NotSupportedException();
        public Task<List<Chapter>> GetChaptersAsync(string mangaId) => throw new NotSupportedException();
        public Task<ChapterDetails> GetChapterDetailsAsync(string mangaId, string chapterId) => throw new NotSupportedException();
        public Task<PagedResults> GetSearchResultsAsync(SearchRequest query, object? metadata = null) => throw new NotSupportedException();
    }
}
