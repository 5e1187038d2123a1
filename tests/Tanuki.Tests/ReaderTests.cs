/*
 * Exercises ReaderViewModel from end to end against imported local files, an online source and an
 * audio track, in a headless Avalonia window where key input and scrolling are tested. Each test
 * instance builds its own settings, history, download and source services around one HttpClient
 * from WebStandIn.CreateClient. The reader is handed those same objects, so whatever it records
 * can be read back straight from _history and _settings. A chapter is put in place with
 * ImportAsync, which writes files into a fresh folder and imports them through DownloadService.
 * After that, OpenChapterAsync, the page commands and CloseCommand drive the reader, and history
 * is checked once the reader has closed.
 */
using System.IO.Compression;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Tanuki.Models;
using Tanuki.Services;
using Tanuki.Services.Sources;
using Tanuki.ViewModels;
using Tanuki.Views;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Tanuki.Tests;

public class ReaderTests
{
    private readonly HttpClient _http = WebStandIn.CreateClient();
    private readonly AppSettingsService _settings = new();
    private readonly HistoryService _history = new();
    private readonly DownloadService _downloads;
    private readonly SourceManager _sources = new();
    /// <summary>
    /// xUnit constructs the class anew for each test method, so every test gets its own reader and
    /// service objects.
    /// </summary>
    private readonly ReaderViewModel _reader;

    public ReaderTests()
    {
        // Set in the constructor because a C# field initializer cannot refer to another instance
        // field such as _http.
        _downloads = new DownloadService(_http);
        // The reader shares the exact service objects the tests later query, so saved mode,
        // history and skips are visible without reloading.
        _reader = new ReaderViewModel(_settings, _history, _downloads, _sources, _http);
    }

    /// <summary>Imports files written by `write` into a folder of their own; returns the series and its chapter.</summary>
    private async Task<(string MangaId, string ChapterId)> ImportAsync(Action<string> write)
    {
        // "N" formats the GUID as 32 hex digits with no hyphens, and the first 8 are kept, so each
        // import gets a folder of its own under TestSetup.DataDir.
        var dir = Path.Combine(TestSetup.DataDir, "in-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        write(dir);
        // Directory.GetFiles gives no fixed order, so the names are sorted to import p01 before
        // p02. The Progress has no handler, so its reports are dropped.
        var (mangaId, _) = await _downloads.ImportFilesAsync(Directory.GetFiles(dir).Order().ToList(), new Progress<double>());
        // Single throws unless the import produced exactly one downloaded chapter, so a split into
        // several chapters, or none, fails the test here.
        return (mangaId, _downloads.GetDownloadedChapters("local", mangaId).Single());
    }

    /// <summary>
    /// Writes count copies of one PNG as p01, p02 and so on. The two-digit name keeps ordinal
    /// sorting in page order up to 99, so p10 sorts after p09.
    /// </summary>
    private Task<(string, string)> ImportPagesAsync(int count) =>
        ImportAsync(dir => { for (var i = 1; i <= count; i++) File.WriteAllBytes(Path.Combine(dir, $"p{i:00}.png"), TestSetup.Png); });

    [AvaloniaFact]
    public async Task Downloaded_chapter_turns_pages_in_each_mode_and_reopens_at_the_page_reached()
    {
        var (mangaId, chapterId) = await ImportPagesAsync(5);
        var view = new ReaderView { DataContext = _reader };
        var window = new Window { Content = view };
        window.Show();

        // Each pair is a mode and the page step one move should make. With no history, the starts
        // trace as 0→1 (single), 1→3 (double spread), then 3→4 (long strip, via NextPageCommand).
        foreach (var (mode, step) in new[] { (ReadingMode.SinglePage, 1), (ReadingMode.DoublePage, 2), (ReadingMode.LongStrip, 1) })
        {
            // As MainWindowViewModel resumes: the last page read of the chapter last read.
            var start = _history.GetLastRead("local", mangaId)?.PageNumber ?? 0;
            await _reader.OpenChapterAsync("local", mangaId, chapterId, start);
            // The reader must honour the requested start page rather than open at page 0.
            Assert.Equal(start, _reader.PageIndex);
            _reader.SetModeCommand.Execute(mode);
            // The mode is saved per series, and the final reopen relies on this to come back in
            // LongStrip.
            Assert.Equal(mode, _settings.GetReadingMode("local", mangaId));
            // Polls until every page has its image, so the key and scroll checks run on a fully
            // loaded chapter.
            await TestSetup.Until(() => _reader.Pages.All(p => p.Image is not null));
            if (mode == ReadingMode.LongStrip)
            {
                // The focus is on the view: Up scrolls the strip a line.
                var strip = view.FindControl<ScrollViewer>("Strip")!;
                // Opened at page index 3, the strip sits below the top (Offset.Y > 0), which
                // leaves room for ArrowUp to move it up.
                await TestSetup.Until(() => view.IsFocused && strip.Offset.Y > 0);
                var offset = strip.Offset.Y;
                window.KeyPressQwerty(PhysicalKey.ArrowUp, RawInputModifiers.None);
                // A smaller offset shows that the key press from the focused view reached the
                // ScrollViewer.
                Assert.True(strip.Offset.Y < offset);
                // Unbinding the view leaves the reader's page and scroll offset driven only by the
                // next two lines. The reopen below expects exactly ScrollOffset 123.
                view.DataContext = null;
                _reader.NextPageCommand.Execute(null);
                _reader.ScrollOffset = 123;
            }
            else
            {
                await TestSetup.Until(() => view.IsFocused);
                window.KeyPressQwerty(PhysicalKey.ArrowRight, RawInputModifiers.None);
                // A double-page spread shows two pages after the move; the other modes show one.
                Assert.Equal(mode == ReadingMode.DoublePage ? 2 : 1, _reader.VisiblePages.Count);
            }
            Assert.Equal(start + step, _reader.PageIndex);
            _reader.CloseCommand.Execute(null);
            Assert.False(_reader.IsOpen);
            // The page reached is in history after closing, and the next iteration reads it as its
            // start.
            Assert.Equal(start + step, _history.GetLastRead("local", mangaId)!.PageNumber);
        }

        // Reopened through the app's read path, from History: MainWindowViewModel passes the page reached.
        var main = App.BuildServices().GetRequiredService<MainWindowViewModel>();
        main.History.RefreshCommand.Execute(null);
        main.History.ResumeReadingCommand.Execute(main.History.Items.First(i => i.MangaId == mangaId));
        var reader = main.Reader;
        // ResumeReadingCommand returns no task to await, so the test polls until the reader is
        // open with all 5 pages.
        await TestSetup.Until(() => reader.IsOpen && reader.TotalPages == 5);
        Assert.Equal((ReadingMode.LongStrip, 123.0), (reader.Mode, reader.ScrollOffset));
        // The label is one-based: the last index reached, 4, shows as "Page 5 / 5".
        Assert.Equal("Page 5 / 5", reader.PageLabel);
        Assert.Equal(5, _history.GetLastRead("local", mangaId)!.TotalPages);
        Assert.StartsWith("Chapter ", reader.ChapterLabel);
        reader.CloseCommand.Execute(null);
    }

    [AvaloniaFact]
    public async Task A_page_that_fails_to_load_shows_as_failed_and_the_reader_stays_open()
    {
        var (mangaId, chapterId) = await ImportPagesAsync(3);
        // Overwrites only the second page file (index 1) with text, so decoding fails for that
        // page alone.
        File.WriteAllText(_downloads.GetLocalPages("local", mangaId, chapterId)[1], "not an image");
        await _reader.OpenChapterAsync("local", mangaId, chapterId, 0);
        // Waits for every page to finish, whether loaded or failed, before reading IsFailed.
        await TestSetup.Until(() => _reader.Pages.All(p => !p.IsLoading));
        Assert.Equal(new[] { false, true, false }, _reader.Pages.Select(p => p.IsFailed));
        _reader.NextPageCommand.Execute(null);
        _reader.NextPageCommand.Execute(null);
        Assert.True(_reader.IsOpen);
        // Two moves take the index from 0 to 2 past the failed page, while the reader stays open
        // with no ErrorText.
        Assert.Equal(2, _reader.PageIndex);
        Assert.Null(_reader.ErrorText);
        _reader.CloseCommand.Execute(null);
    }

    [AvaloniaFact]
    public async Task Online_chapter_gets_its_pages_from_the_source()
    {
        var source = new MangaDexSource(_http);
        // Registered in _sources, which the reader was given, so "mangadex" resolves to this
        // instance.
        _sources.Register(source);
        // Takes the first search hit, so the search must return at least one result.
        var manga = (await source.GetSearchResultsAsync(new SearchRequest { Title = "Hoshizora" })).Results[0];
        var chapter = (await source.GetChaptersAsync(manga.MangaId))[0];

        await _reader.OpenChapterAsync("mangadex", manga.MangaId, chapter.Id, 0);
        Assert.Null(_reader.ErrorText);
        Assert.Equal((manga.Title, $"Chapter {chapter.ChapterNumber}", chapter.PageCount), (_reader.Title, _reader.ChapterLabel, _reader.TotalPages));
        await TestSetup.Until(() => _reader.Pages.All(p => p.Image is not null));
        // Each loaded page's image is also present in PageCache under its Path.
        Assert.NotNull(PageCache.TryRead(_reader.Pages[0].Path));
        _reader.CloseCommand.Execute(null);
        // Chapters read online are not recorded.
        Assert.Null(_history.GetLastRead("mangadex", manga.MangaId));

        // Closed while it loads, the chapter isn't shown, and the next one opens on its own pages.
        var opening = _reader.OpenChapterAsync("mangadex", manga.MangaId, chapter.Id, 0);
        // Closed before the open is awaited, so the open finishes after the close.
        _reader.CloseCommand.Execute(null);
        await opening;
        // The open that was abandoned leaves no pages behind.
        Assert.Empty(_reader.Pages);
        var (localId, localChapter) = await ImportPagesAsync(3);
        await _reader.OpenChapterAsync("local", localId, localChapter, 0);
        // The next chapter shows its own 3 pages, not those of the online chapter that was still
        // loading.
        Assert.Equal(3, _reader.TotalPages);
        _reader.CloseCommand.Execute(null);
    }

    [AvaloniaFact]
    public async Task Imported_epub_reads_section_by_section_and_resumes_at_the_section_reached()
    {
        // A 3-section EPUB imports as one chapter.
        var (mangaId, chapterId) = await ImportAsync(dir => WriteEpub(Path.Combine(dir, "Reader Test Book.epub"), 3));
        await _reader.OpenChapterAsync("local", mangaId, chapterId, 0);
        Assert.True(_reader.IsEpub);
        // For an EPUB, TotalPages counts sections.
        Assert.Equal(3, _reader.TotalPages);
        // Each section has h1, h3, blockquote and a p inside a div, which map in order to Heading,
        // SubHeading, Quote and Body.
        Assert.Equal(new[] { EpubParagraphStyle.Heading, EpubParagraphStyle.SubHeading, EpubParagraphStyle.Quote, EpubParagraphStyle.Body },
            _reader.CurrentSection!.Paragraphs.Select(p => p.Style));
        _reader.NextPageCommand.Execute(null);
        Assert.Equal("Section 2 / 3", _reader.PageLabel);
        _reader.CloseCommand.Execute(null);

        var last = _history.GetLastRead("local", mangaId)!;
        // History keeps the section index 1 of 3, the same way it keeps a page.
        Assert.Equal((1, 3), (last.PageNumber, last.TotalPages));
        await _reader.OpenChapterAsync("local", mangaId, chapterId, last.PageNumber);
        // Reopened at index 1, the section carries the title of its h1, "Part 2".
        Assert.Equal("Part 2", _reader.CurrentSection!.Title);
        _reader.CloseCommand.Execute(null);
    }

    /// <summary>
    /// Builds a minimal EPUB zip. container.xml names OPS/book.opf, whose manifest lists s1 to sN
    /// and whose spine sets their reading order. With sections = 3, this writes s1.xhtml to
    /// s3.xhtml, with headings Part 1 to Part 3.
    /// </summary>
    private static void WriteEpub(string path, int sections)
    {
        // Disposing the archive at the end of the method is what completes the zip file.
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        void Add(string name, string text)
        {
            // In Create mode, ZipArchive allows only one entry stream open at a time, so each
            // writer is disposed before the next entry is created.
            using var w = new StreamWriter(zip.CreateEntry(name).Open());
            w.Write(text);
        }
        Add("META-INF/container.xml", "<container xmlns=\"urn:oasis:names:tc:opendocument:xmlns:container\"><rootfiles>" +
            "<rootfile full-path=\"OPS/book.opf\"/></rootfiles></container>");
        var ids = Enumerable.Range(1, sections).ToList();
        // The item hrefs are relative to the OPF's folder, so s1.xhtml resolves to OPS/s1.xhtml.
        Add("OPS/book.opf", "<package xmlns=\"http://www.idpf.org/2007/opf\"><metadata/><manifest>" +
            string.Concat(ids.Select(i => $"<item id=\"s{i}\" href=\"s{i}.xhtml\" media-type=\"application/xhtml+xml\"/>")) +
            "</manifest><spine>" + string.Concat(ids.Select(i => $"<itemref idref=\"s{i}\"/>")) + "</spine></package>");
        foreach (var i in ids)
            Add($"OPS/s{i}.xhtml", $"<html><body><h1>Part {i}</h1><h3>Scene</h3><blockquote>A quote.</blockquote><div><p>Text {i}.</p></div></body></html>");
    }

    [AvaloniaFact]
    public async Task Audio_chapter_plays_from_the_stand_in_and_the_skip_moves_the_position()
    {
        // This instance serves the reader. The separate instance on the next line is used only to
        // list the tracks of series "188".
        _sources.Register(new LibriVoxSource(_http));
        var track = (await new LibriVoxSource(_http).GetChaptersAsync("188"))[0];
        // At 1 s the playback jumps 20 s ahead, far sooner than it could get there by playing.
        _settings.SetAudioSkip("librivox", "188", 1, 20);

        await _reader.OpenChapterAsync("librivox", "188", track.Id, 0);
        Assert.True(_reader.IsAudio);
        // 21 s is the 1 s skip point plus the 20 s jump, which a play from the start could reach
        // only after 21 s of real time.
        await TestSetup.Until(() => _reader.IsPlaying && _reader.AudioPosition >= 21);
        // The track length must be 30 s, within half a second.
        Assert.Equal(30, _reader.AudioLength, 0.5);

        _reader.PlayPauseCommand.Execute(null);
        await TestSetup.Until(() => !_reader.IsPlaying);
        _reader.CloseCommand.Execute(null);
        // Clears the skip for this series so it does not carry into later tests.
        _settings.SetAudioSkip("librivox", "188", 0, 0);
    }
}
