/*
 * Drives DownloadQueueService and DownloadsViewModel on the Avalonia headless dispatcher, with
 * MangaDex registered as the only source. Enqueued jobs are checked through the view model: the
 * first shows DOWNLOADING while the next shows its queue position. A queue file written before the
 * service restores itself must survive a new enqueue, and a downloaded chapter must open the
 * reader through ReadChapterRequested. The data folder on disk is shared between tests, so each
 * test removes the series it downloads.
 */
using System.Text.Json;
using Avalonia.Headless.XUnit;
using Tanuki.Services;
using Tanuki.Services.Sources;
using Tanuki.ViewModels;
using Xunit;

namespace Tanuki.Tests;

public class DownloadsTests
{
    private const string Samurai = "4e91688e-5d31-4a6f-be58-9965c5ebb1ab", Fox = "d5d8e73d-eb8e-4be7-b7ff-06e17fd408f3";

    /// <summary>A queue over MangaDex, as the app registers it.</summary>
    private static (DownloadService, MangaDexSource, DownloadQueueService) NewQueue()
    {
        // One HTTP client is shared by the download service and the source, as the app wires them.
        var http = WebStandIn.CreateClient();
        var downloads = new DownloadService(http);
        var sources = new SourceManager();
        var mangadex = new MangaDexSource(http);
        sources.Register(mangadex);
        return (downloads, mangadex, new DownloadQueueService(downloads, sources));
    }

    // On the dispatcher thread, as in the app: the queue reports progress there.
    [AvaloniaFact]
    public async Task Queued_job_shows_and_its_progress_moves()
    {
        var (downloads, mangadex, queue) = NewQueue();
        var vm = new DownloadsViewModel(downloads, queue);
        var seen = new List<string>();
        // Each change event snapshots every job's status line, so short-lived states such as "1/2"
        // can still be asserted after the queue has drained.
        queue.Changed += () => seen.AddRange(vm.Queue.Select(q => $"{q.Title}: {q.Status}"));

        var (two, one) = ((await mangadex.GetChaptersAsync(Samurai)).Take(2).ToList(), (await mangadex.GetChaptersAsync(Fox)).Take(1).ToList());
        queue.Enqueue("mangadex", Samurai, "Daidokoro Samurai", "", "", two);
        queue.Enqueue("mangadex", Fox, "The Fox Shrine Detective", "", "", one);
        // The first job starts as soon as it is enqueued; the second waits and shows its place in
        // the queue.
        Assert.Equal(new[] { "Daidokoro Samurai: DOWNLOADING 0/2", "The Fox Shrine Detective: QUEUED #1" },
            vm.Queue.Select(q => $"{q.Title}: {q.Status}"));

        // Polls up to 600 times at 100 ms, about a minute, stopping early once no jobs remain.
        for (var i = 0; i < 600 && queue.Jobs.Count > 0; i++) await Task.Delay(100);
        Assert.True(vm.IsQueueEmpty);
        Assert.Contains("Daidokoro Samurai: DOWNLOADING 1/2", seen);
        Assert.Contains("The Fox Shrine Detective: DOWNLOADING 0/1", seen);
        // A finished job shows on disk.
        Assert.Contains(vm.Series, s => s.Title == "Daidokoro Samurai" && s.Chapters.Count == 2);
        downloads.RemoveManga("mangadex", Samurai);
        downloads.RemoveManga("mangadex", Fox);
    }

    [AvaloniaFact]
    public async Task A_download_queued_before_restore_keeps_the_jobs_left_from_the_last_session()
    {
        var (downloads, mangadex, queue) = NewQueue();
        downloads.RemoveManga("mangadex", Fox); // The Browse tests leave its chapters on disk.
        var queueFile = Path.Combine(TestSetup.DataDir, "download_queue.json");
        // The queue file holds one Fox job with its first chapter, in the shape the queue service
        // reads at restore.
        File.WriteAllText(queueFile, JsonSerializer.Serialize(new[] { new { SourceId = "mangadex", MangaId = Fox,
            Title = "The Fox Shrine Detective", CoverUrl = "", Referer = "", Chapters = (await mangadex.GetChaptersAsync(Fox)).Take(1).ToList() } }));

        queue.Enqueue("mangadex", Samurai, "Daidokoro Samurai", "", "", (await mangadex.GetChaptersAsync(Samurai)).Take(1).ToList());
        // Enqueueing before restore merges with the saved jobs instead of overwriting them, so Fox
        // is still in the file.
        Assert.Contains(Fox, File.ReadAllText(queueFile));
        await TestSetup.Until(() => queue.Jobs.Count == 0);
        // Once the queue drains, the restored Fox job has downloaded exactly its one chapter.
        Assert.Single(downloads.GetDownloadedChapters("mangadex", Fox));
        downloads.RemoveManga("mangadex", Samurai);
        downloads.RemoveManga("mangadex", Fox);
    }

    [AvaloniaFact]
    public async Task Downloaded_chapter_opens_the_reader()
    {
        var downloads = new DownloadService(WebStandIn.CreateClient());
        var page = Path.Combine(Directory.CreateTempSubdirectory("tanuki-dl-").FullName, "001.png");
        File.WriteAllBytes(page, TestSetup.Png);
        // A single loose image imports as a local series with one chapter.
        var (mangaId, _) = await downloads.ImportFilesAsync([page], new Progress<double>());

        var vm = new DownloadsViewModel(downloads, new DownloadQueueService(downloads, new SourceManager()));
        // Refresh loads the series from disk, including the one imported just before this view
        // model existed.
        vm.RefreshCommand.Execute(null);
        var chapter = Assert.Single(vm.Series.SelectMany(s => s.Chapters), c => c.MangaId == mangaId);
        string? opened = null;
        vm.ReadChapterRequested += (s, m, c) => opened = $"{s}/{m}/{c}";
        vm.OpenChapterCommand.Execute(chapter);
        // The event carries source, manga id and chapter id, and the chapter id is the imported
        // series' only chapter.
        Assert.Equal($"local/{mangaId}/{downloads.GetDownloadedChapters("local", mangaId)[0]}", opened);
        downloads.RemoveManga("local", mangaId);
    }
}
