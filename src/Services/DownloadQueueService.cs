/*
 * Keeps a queue of chapter download jobs, one per series, runs them one at a time, and saves the
 * unfinished ones to a JSON file so a later session can resume them. Enqueue and Restore add jobs
 * and start PumpAsync if no loop is running. PumpAsync hands the first Queued job to RunJobAsync
 * and repeats until none is left. RunJobAsync passes the chapters to the download service, reports
 * progress through events and removes the job when it resolves, and Persist rewrites the file
 * after each add or removal.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using Tanuki.Models;

namespace Tanuki.Services;

public sealed class DownloadQueueService
{
    private readonly DownloadService _downloads;
    private readonly SourceManager _sources;
    private readonly string _queuePath;
    /// <summary>
    /// True while a PumpAsync loop is active, so only one loop drains the queue at a time.
    /// </summary>
    private bool _pumping;
    /// <summary>
    /// Set on the first Restore call, so the saved file is read at most once per instance.
    /// </summary>
    private bool _restored;

    public ObservableCollection<DownloadJob> Jobs { get; } = new();

    public DownloadQueueService(DownloadService downloads, SourceManager sources)
    {
        _downloads = downloads;
        _sources = sources;
        _queuePath = Path.Combine(AppPaths.DataRoot, "download_queue.json");
    }

    // Fires on the UI thread for job/progress changes.
    public event Action? Changed;

    // Fires after a chapter attempt resolves (success = wrote images this run).
    public event Action<string, string, string, bool>? ChapterCompleted; // sourceId, mangaId, chapterId, stored

    public event Action<DownloadJob>? JobFinished;

    /// <summary>
    /// Enqueue and Restore both use this to skip a series that already has a Queued or Running job.
    /// </summary>
    public DownloadJob? GetActiveJob(string sourceId, string mangaId) =>
        Jobs.FirstOrDefault(j => j.SourceId == sourceId && j.MangaId == mangaId
            && (j.State == DownloadJobState.Queued || j.State == DownloadJobState.Running));

    /// <summary>
    /// Counts Queued jobs up to and including the given one. With Jobs [Running A, Queued B, Queued
    /// C], C gives 2 and B gives 1. A Running job gets the count of Queued jobs ahead of it, and a
    /// job not in the list gets the total Queued count.
    /// </summary>
    public int QueuePosition(DownloadJob job)
    {
        var pos = 0;
        foreach (var j in Jobs)
        {
            if (j.State == DownloadJobState.Queued) pos++;
            if (ReferenceEquals(j, job)) return pos;
        }
        return pos;
    }

    public void Enqueue(string sourceId, string mangaId, string title, string coverUrl,
        string referer, IReadOnlyList<Chapter> pending)
    {
        // Empty chapter lists and series that already have an active job are dropped without
        // notice.
        if (pending.Count == 0) return;
        if (GetActiveJob(sourceId, mangaId) != null) return;
        Jobs.Add(new DownloadJob
        {
            SourceId = sourceId,
            MangaId = mangaId,
            Title = title,
            CoverUrl = coverUrl,
            Referer = referer,
            Chapters = pending,
            Total = pending.Count
        });
        // Jobs left from the last session join before Persist, so the file keeps them.
        Restore();
        Persist();
        Changed?.Invoke();
        if (!_pumping) _ = PumpAsync();
    }

    // Loads jobs interrupted by app close and resumes processing.
    public void Restore()
    {
        if (_restored) return;
        _restored = true;

        List<PersistedJob>? persisted = null;
        try
        {
            if (File.Exists(_queuePath))
                persisted = JsonSerializer.Deserialize<List<PersistedJob>>(File.ReadAllText(_queuePath));
        }
        catch { /* corrupt queue file — ignore */ }
        // A missing, empty or unreadable file leaves Jobs as it was.
        if (persisted == null || persisted.Count == 0) return;

        foreach (var p in persisted)
        {
            if (p.Chapters.Count == 0) continue;
            if (GetActiveJob(p.SourceId, p.MangaId) != null) continue;
            Jobs.Add(new DownloadJob
            {
                SourceId = p.SourceId,
                MangaId = p.MangaId,
                Title = p.Title,
                CoverUrl = p.CoverUrl,
                Referer = p.Referer,
                Chapters = p.Chapters,
                Total = p.Chapters.Count
            });
        }

        if (Jobs.Count == 0) return;

        Changed?.Invoke();
        if (!_pumping) _ = PumpAsync();
    }

    // Snapshot in-flight jobs to disk so a close-and-reopen can resume them.
    // Runs on the UI thread at job add/finish — the queue ObservableCollection
    // isn't safe to enumerate from another thread, and the persisted set is
    // small enough that the cost is negligible.
    private void Persist()
    {
        try
        {
            var pending = Jobs
                .Where(j => j.State == DownloadJobState.Queued || j.State == DownloadJobState.Running)
                .Select(j => new PersistedJob(j.SourceId, j.MangaId, j.Title, j.CoverUrl, j.Referer, j.Chapters.ToList()))
                .ToList();

            // With nothing left to resume, deleting the file keeps the next Restore from reviving
            // finished work.
            if (pending.Count == 0)
            {
                if (File.Exists(_queuePath)) File.Delete(_queuePath);
                return;
            }

            File.WriteAllText(_queuePath, JsonSerializer.Serialize(pending));
        }
        catch { /* best effort */ }
    }

    private async Task PumpAsync()
    {
        _pumping = true;
        try
        {
            while (true)
            {
                // RunJobAsync removes each job it finishes, so this picks the oldest job still
                // waiting.
                var job = Jobs.FirstOrDefault(j => j.State == DownloadJobState.Queued);
                if (job == null) break;
                await RunJobAsync(job);
            }
        }
        finally
        {
            // Cleared even if a job throws, so a later Enqueue or Restore can start a new loop.
            _pumping = false;
        }
    }

    private async Task RunJobAsync(DownloadJob job)
    {
        job.State = DownloadJobState.Running;
        Changed?.Invoke();

        var source = _sources.GetSource(job.SourceId);
        // With an unknown source the job fails at once without downloading, and it is removed like
        // any finished job.
        if (source == null)
        {
            job.State = DownloadJobState.Failed;
            Jobs.Remove(job);
            Persist();
            JobFinished?.Invoke(job);
            Changed?.Invoke();
            return;
        }

        // Progress<T> posts its callbacks to the context captured here. ChapterCompleted fires for
        // a chapter id only when DoneChapterIds.Add accepts it.
        var progress = new Progress<DownloadBatchProgress>(p =>
        {
            job.Completed = p.Completed;
            job.Total = p.Total;
            if (job.DoneChapterIds.Add(p.ChapterId))
                ChapterCompleted?.Invoke(job.SourceId, job.MangaId, p.ChapterId, p.Ok);
            Changed?.Invoke();
        });

        bool failed = false;
        try
        {
            var results = await _downloads.DownloadChaptersAsync(
                job.SourceId, job.MangaId, job.Chapters,
                (id, ct) => source.GetChapterDetailsAsync(job.MangaId, id),
                job.Title, job.CoverUrl, job.Referer,
                progress, CancellationToken.None);
            // One failed chapter, or any exception, marks the whole job Failed.
            failed = results.Any(r => !r.Success);
        }
        catch
        {
            failed = true;
        }

        job.State = failed ? DownloadJobState.Failed : DownloadJobState.Completed;
        // The job is removed before Persist so the file drops it. JobFinished still receives the
        // object with its final state.
        Jobs.Remove(job);
        Persist();
        JobFinished?.Invoke(job);
        Changed?.Invoke();
    }

    private sealed record PersistedJob(string SourceId, string MangaId, string Title,
        string CoverUrl, string Referer, List<Chapter> Chapters);
}
