/*
 * Exercises DownloadService against real files on disk. Helpers build ZIP-style, PDF and RAR 4
 * archives and PNGs whose width encodes page order. The service imports these files or downloads
 * from a source, and the assertions read the pages back through the same service. Each test makes
 * its own randomly named input folder under the temp directory. The service's downloads root is
 * shared, so tests look only at their own series or remove what they add. WorkFolders checks that
 * no dot-prefixed working folder is left behind after a finished or failed run.
 */
using System.IO.Compression;
using System.Text;
using SkiaSharp;
using Tanuki.Models;
using Tanuki.Services;
using Tanuki.Services.Extensions;
using Xunit;

namespace Tanuki.Tests;

public class DownloadServiceTests
{
    /// <summary>
    /// xUnit makes a new class instance for each test, so each test gets its own service object
    /// over the shared downloads root.
    /// </summary>
    private readonly DownloadService _svc = new(WebStandIn.CreateClient());
    /// <summary>
    /// A Progress&lt;double&gt; with no handler, so import progress reports go nowhere.
    /// </summary>
    private static readonly IProgress<double> NoProgress = new Progress<double>();

    /// <summary>
    /// The random eight-hex-digit parent keeps runs apart, while the last segment stays exactly the
    /// given name, which imports then show as the series title (for example "Picked Files").
    /// </summary>
    private static string NewFolder(string name) =>
        Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "tanuki-in-" + Guid.NewGuid().ToString("N")[..8], name)).FullName;

    // A PNG `width` pixels wide, so the page order can be read back from the files.
    private static byte[] Png(int width)
    {
        // The height is fixed at 4; only the width carries information, read back later by Widths.
        using var bmp = new SKBitmap(width, 4);
        bmp.Erase(SKColors.Teal);
        using var data = bmp.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    /// <summary>
    /// Entries are written uncompressed in the order given, so callers can store pages out of order
    /// (p10 before p2) and check how the import sorts them; the path is returned for use inline.
    /// </summary>
    private static string Zip(string path, params (string Name, byte[] Data)[] entries)
    {
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, data) in entries)
        {
            using var s = zip.CreateEntry(name, CompressionLevel.NoCompression).Open();
            s.Write(data);
        }
        return path;
    }

    // A minimal valid PDF of blank 72x72 pages, with its cross-reference table.
    private static byte[] Pdf(int pages)
    {
        // Objects are numbered from 1 in list order: catalog 1, page tree 2, pages from 3. So for
        // pages = 2 the Kids array reads "3 0 R 4 0 R" with /Count 2.
        var objs = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>",
            $"<< /Type /Pages /Kids [{string.Join(" ", Enumerable.Range(3, pages).Select(i => $"{i} 0 R"))}] /Count {pages} >>" };
        objs.AddRange(Enumerable.Repeat("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 72 72] >>", pages));
        var sb = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        // Each object's start offset is recorded before it is appended; the text is all ASCII, so
        // the StringBuilder length equals the byte offset.
        for (int i = 0; i < objs.Count; i++)
        {
            offsets.Add(sb.Length);
            sb.Append($"{i + 1} 0 obj\n{objs[i]}\nendobj\n");
        }
        // Where the cross-reference table begins; the trailer's startxref points at this value.
        var xref = sb.Length;
        // Entry 0 is the free-list head, which is why the count and /Size are the object count
        // plus one; each following line is a ten-digit zero-padded offset, so 9 becomes
        // 0000000009.
        sb.Append($"xref\n0 {objs.Count + 1}\n0000000000 65535 f \n");
        foreach (var o in offsets) sb.Append($"{o:D10} 00000 n \n");
        sb.Append($"trailer\n<< /Size {objs.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.ASCII.GetBytes(sb.ToString());
    }

    // A RAR 4 archive of stored entries, by hand: each block header starts with the low 16 bits of its CRC-32.
    private static byte[] Rar(params (string Name, byte[] Data)[] entries)
    {
        // Bitwise CRC-32: -(int)(c & 1) is all ones when the low bit is set and zero otherwise, so
        // the polynomial is XORed in only for odd values; the start and end inversions are part of
        // standard CRC-32.
        static uint Crc(byte[] b)
        {
            uint c = ~0u;
            foreach (var x in b)
            {
                c ^= x;
                for (int k = 0; k < 8; k++) c = (c >> 1) ^ (0xEDB88320 & (uint)-(int)(c & 1));
            }
            return ~c;
        }
        var ms = new MemoryStream();
        ms.Write("Rar!\x1a\x07\0"u8);
        // Each block is written as a 2-byte CRC, then type, flags, size and rest, then any data;
        // the CRC covers only the header body after it, not the data.
        void Block(byte type, ushort flags, byte[] rest, byte[]? data = null)
        {
            var body = new MemoryStream();
            var w = new BinaryWriter(body);
            // Type (1 byte), flags (2) and size (2) plus the 2 CRC bytes written ahead of them
            // give the 7 added to rest.Length; so an empty rest gives a size of 7.
            w.Write(type); w.Write(flags); w.Write((ushort)(7 + rest.Length)); w.Write(rest);
            // The cast to ushort keeps only the low 16 bits of the 32-bit CRC, as the comment on
            // Rar requires.
            ms.Write(BitConverter.GetBytes((ushort)Crc(body.ToArray())));
            ms.Write(body.ToArray());
            ms.Write(data ?? []);
        }
        // An archive header block with six zero bytes of body precedes the entries.
        Block(0x73, 0, new byte[6]);
        foreach (var (name, data) in entries)
        {
            var head = new MemoryStream();
            var w = new BinaryWriter(head);
            // Packed and unpacked size, host OS, CRC, time, version 2.0, method "store", name size, attributes, name.
            w.Write(data.Length); w.Write(data.Length); w.Write((byte)0); w.Write(Crc(data)); w.Write(0x21); w.Write((byte)20); w.Write((byte)0x30);
            w.Write((ushort)name.Length); w.Write(0x20); w.Write(Encoding.ASCII.GetBytes(name));
            // The entry's bytes follow its header as they are, since the method is "store".
            Block(0x74, 0x8000, head.ToArray(), data);
        }
        // A closing block with an empty rest, so its size field is 7.
        Block(0x7b, 0x4000, []);
        return ms.ToArray();
    }

    /// <summary>
    /// Decodes each page file and returns its width in list order; with pages made by Png(width),
    /// this array is the page order.
    /// </summary>
    private static int[] Widths(IEnumerable<string> pages) => pages.Select(p => { using var b = SKBitmap.Decode(p); return b.Width; }).ToArray();

    /// <summary>
    /// Dot-prefixed directories in the downloads root; tests expect none after a run, so the
    /// service must not leave its working folders there.
    /// </summary>
    private List<string> WorkFolders() => Directory.EnumerateDirectories(_svc.DownloadsRoot, ".*").ToList();

    /// <summary>
    /// Six files give five chapters. The four archives each become a chapter named after the file
    /// stem. The two loose images form one chapter named after their folder, a.jpg (width 4) before
    /// b.png (width 5) by name. In ch1.cbz, p10 (3), p2 (2) and p1 (1) read back as [1, 2, 3]:
    /// numeric order puts p2 before p10, and the __MACOSX entry is left out. ch2.epub keeps its
    /// EPUB file and has no page images.
    /// </summary>
    [Fact]
    public async Task Import_of_each_kind_of_file_gives_a_series_with_its_chapters_and_pages()
    {
        var dir = NewFolder("Picked Files");
        var cbz = Zip(Path.Combine(dir, "ch1.cbz"), ("p10.png", Png(3)), ("p2.png", Png(2)), ("__MACOSX/._p1.png", [0]), ("p1.png", Png(1)));
        var epub = Zip(Path.Combine(dir, "ch2.epub"), ("mimetype", "application/epub+zip"u8.ToArray()), ("OEBPS/a.xhtml", "<html/>"u8.ToArray()));
        var pdf = Path.Combine(dir, "ch3.pdf");
        File.WriteAllBytes(pdf, Pdf(2));
        var cbr = Path.Combine(dir, "ch4.cbr");
        File.WriteAllBytes(cbr, Rar(("b/2.png", Png(2)), ("b/1.png", Png(1))));
        File.WriteAllBytes(Path.Combine(dir, "b.png"), Png(5));
        File.WriteAllBytes(Path.Combine(dir, "a.jpg"), Png(4));

        var (id, added) = await _svc.ImportFilesAsync([cbz, epub, pdf, cbr, Path.Combine(dir, "b.png"), Path.Combine(dir, "a.jpg")], NoProgress);

        Assert.Equal(5, added);
        // The series appears once under source "local" with the id the import returned.
        var entry = Assert.Single(_svc.GetLibraryEntries(), e => e.SourceId == "local" && e.MangaId == id);
        Assert.Equal(["ch1", "ch2", "ch3", "ch4", "Picked Files"], entry.ChapterIds);
        Assert.Equal([1, 2, 3], Widths(_svc.GetLocalPages("local", id, "ch1")));
        Assert.Empty(_svc.GetLocalPages("local", id, "ch2"));
        Assert.True(File.Exists(_svc.GetLocalEpub("local", id, "ch2")));
        Assert.Null(_svc.GetLocalEpub("local", id, "ch1"));
        Assert.Equal([150, 150], Widths(_svc.GetLocalPages("local", id, "ch3"))); // 72 pt at 150 dpi
        Assert.Equal(2, _svc.GetChapterMeta("local", id, "ch3")!.PageCount);
        Assert.Equal([1, 2], Widths(_svc.GetLocalPages("local", id, "ch4")));
        Assert.Equal([4, 5], Widths(_svc.GetLocalPages("local", id, "Picked Files")));
        Assert.Equal("Picked Files", _svc.GetCachedMangaInfo("local", id)!.Title);
        Assert.True(File.Exists(_svc.GetCoverCachePath("local", id)));

        // One file alone makes a series titled after it.
        var (single, one) = await _svc.ImportFilesAsync([pdf], NoProgress);
        // A second import of the same PDF makes a new series with one chapter, titled after the
        // file's stem.
        Assert.Equal(1, one);
        Assert.Equal("ch3", _svc.GetCachedMangaInfo("local", single)!.Title);

        // Two files with one name stem stay two chapters.
        var zip = Zip(Path.Combine(dir, "ch1.zip"), ("1.png", Png(1)));
        // When stems clash, the chapter ids keep their extensions; Order() sorts them because only
        // the set of ids is checked, not the stored order.
        var (twin, two) = await _svc.ImportFilesAsync([cbz, zip], NoProgress);
        Assert.Equal(2, two);
        Assert.Equal(["ch1.cbz", "ch1.zip"], _svc.GetDownloadedChapters("local", twin).Order());
    }

    /// <summary>
    /// Subfolders and archives become chapters, and notes.txt is not counted, so three are added.
    /// They are in numeric order (2, 3, 10), not string order (10, 2, 3). On append, "Chapter 10"
    /// already exists and is skipped. "Chapter 11" gets ChapterNumber 4, one past the three already
    /// stored, not the 11 in its name.
    /// </summary>
    [Fact]
    public async Task Folder_import_append_and_remove()
    {
        var dir = NewFolder("Folder Series");
        foreach (var ch in new[] { "Chapter 10", "Chapter 2" })
        {
            Directory.CreateDirectory(Path.Combine(dir, ch));
            File.WriteAllBytes(Path.Combine(dir, ch, "01.png"), Png(1));
        }
        Zip(Path.Combine(dir, "Chapter 3.cbz"), ("1.png", Png(1)), ("2.png", Png(2)));
        File.WriteAllText(Path.Combine(dir, "notes.txt"), "not a chapter");

        var (id, added) = await _svc.ImportMangaFromFolderAsync(dir, NoProgress);
        Assert.Equal(3, added);
        Assert.Equal(["Chapter 2", "Chapter 3", "Chapter 10"], _svc.GetDownloadedChapters("local", id));

        // The chapter already there is passed over; the new one is numbered after the last.
        var more = NewFolder("More");
        Directory.CreateDirectory(Path.Combine(more, "Chapter 10"));
        File.WriteAllBytes(Path.Combine(more, "Chapter 10", "x.png"), Png(1));
        Zip(Path.Combine(more, "Chapter 11.zip"), ("a.webp", Png(1)));
        Assert.Equal(1, await _svc.AppendChaptersFromFolderAsync("local", id, more, NoProgress));
        Assert.Equal("Chapter 11", _svc.GetDownloadedChapters("local", id)[^1]);
        Assert.Equal(4, _svc.GetChapterMeta("local", id, "Chapter 11")!.ChapterNumber);

        // Removing the series drops both its library entry and its chapter files.
        _svc.RemoveManga("local", id);
        Assert.DoesNotContain(_svc.GetLibraryEntries(), e => e.MangaId == id);
        Assert.False(_svc.IsChapterDownloaded("local", id, "Chapter 2"));
    }

    /// <summary>
    /// good.cbz is readable and bad.cbz is plain text. The import throws InvalidDataException and
    /// keeps nothing: no library entry whose id starts with the folder name, and no working folder,
    /// so even good.cbz is not kept.
    /// </summary>
    [Fact]
    public async Task A_file_it_cannot_read_fails_the_import_and_leaves_no_series()
    {
        var dir = NewFolder("Broken Pick");
        var good = Zip(Path.Combine(dir, "good.cbz"), ("1.png", Png(1)));
        var bad = Path.Combine(dir, "bad.cbz");
        File.WriteAllText(bad, "this is no archive");

        await Assert.ThrowsAsync<InvalidDataException>(() => _svc.ImportFilesAsync([good, bad], NoProgress));
        Assert.DoesNotContain(_svc.GetLibraryEntries(), e => e.MangaId.StartsWith("Broken Pick"));
        Assert.Empty(WorkFolders());
    }

    /// <summary>
    /// Folder import numbers v1, v2 and v3 in order, as the append test shows with chapter 4.
    /// Saving v1's meta with 2 gives it the same number as v2. v1 has one page and v2 has two, so
    /// v1 is the one removed. The cleanup scans the whole shared downloads root, so its counts are
    /// only checked from below.
    /// </summary>
    [Fact]
    public async Task Cleanup_removes_the_thinner_chapter_of_a_duplicate_number()
    {
        var dir = NewFolder("Dupes");
        Zip(Path.Combine(dir, "v1.cbz"), ("1.png", Png(1)));
        Zip(Path.Combine(dir, "v2.cbz"), ("1.png", Png(1)), ("2.png", Png(2)));
        Zip(Path.Combine(dir, "v3.cbz"), ("1.png", Png(1)));
        var (id, _) = await _svc.ImportMangaFromFolderAsync(dir, NoProgress);
        _svc.SaveChapterMeta("local", id, "v1", 2, null, 0);

        var result = await _svc.CleanupDuplicateChaptersAsync();

        Assert.True(result.RemovedFolders >= 1 && result.ScannedMangas >= 1);
        Assert.Equal(["v2", "v3"], _svc.GetDownloadedChapters("local", id));
    }

    /// <summary>
    /// Report runs synchronously on the caller's thread. Progress&lt;T&gt; instead posts to the
    /// captured synchronization context or the thread pool. With Collect, the list is complete and
    /// in order when the awaited download returns.
    /// </summary>
    private sealed class Collect<T>(List<T> list) : IProgress<T>
    {
        public void Report(T value) => list.Add(value);
    }

    [Fact]
    public async Task Download_from_the_source_stores_pages_and_skips_them_next_time()
    {
        var source = new ExtensionManager().CreateSource("mangadex", WebStandIn.CreateClient())!;
        var manga = (await source.GetHomePageSectionsAsync()).SelectMany(s => s.Items).First();
        var chapter = (await source.GetChaptersAsync(manga.MangaId)).First();
        var firstPage = (await source.GetChapterDetailsAsync(manga.MangaId, chapter.Id)).Pages[0];
        // An Open Library style id, and a chapter whose second page is missing on the server.
        var slashed = new Chapter { Id = "/books/OL" + Guid.NewGuid().ToString("N")[..6] + "M", MangaId = manga.MangaId, ChapterNumber = 9001 };
        var broken = new Chapter { Id = "broken-" + Guid.NewGuid().ToString("N")[..6], MangaId = manga.MangaId, ChapterNumber = 9002 };
        // The two made-up ids get fixed page lists and any other id goes to the source; the broken
        // chapter's second URL is the first one with "-missing" appended.
        Task<ChapterDetails> Details(string id, CancellationToken ct) =>
            id == slashed.Id ? Task.FromResult(new ChapterDetails { Id = id, MangaId = manga.MangaId, Pages = [firstPage] })
            : id == broken.Id ? Task.FromResult(new ChapterDetails { Id = id, MangaId = manga.MangaId, Pages = [firstPage, firstPage + "-missing"] })
            : source.GetChapterDetailsAsync(manga.MangaId, id);
        var reports = new List<DownloadBatchProgress>();

        var results = await _svc.DownloadChaptersAsync("mangadex", manga.MangaId, [chapter, slashed, broken], Details,
            manga.Title, manga.Image, "https://mangadex.org/", new Collect<DownloadBatchProgress>(reports));

        // Results follow the input order. Progress is reported once per chapter, the failed one
        // included, so Completed reads 1, 2, 3.
        Assert.Equal([true, true, false], results.Select(r => r.Success));
        Assert.NotNull(results[2].Error);
        Assert.Equal([1, 2, 3], reports.Select(r => r.Completed));
        var pages = _svc.GetLocalPages("mangadex", manga.MangaId, chapter.Id);
        Assert.NotEmpty(pages);
        Assert.All(Widths(pages), w => Assert.True(w > 0));
        Assert.Equal(pages.Count, _svc.GetChapterMeta("mangadex", manga.MangaId, chapter.Id)!.PageCount);
        Assert.Contains(slashed.Id, _svc.GetDownloadedChapters("mangadex", manga.MangaId));
        Assert.False(_svc.IsChapterDownloaded("mangadex", manga.MangaId, broken.Id));
        // Even the failed chapter leaves no working folder behind.
        Assert.Empty(WorkFolders());
        Assert.Equal(manga.Title, _svc.GetCachedMangaInfo("mangadex", manga.MangaId)!.Title);
        Assert.True(new FileInfo(_svc.GetCoverCachePath("mangadex", manga.MangaId)).Length > 0);

        // Called without title, cover or progress; a chapter already stored comes back as Skipped
        // instead of being fetched again.
        var again = await _svc.DownloadChaptersAsync("mangadex", manga.MangaId, [chapter], Details);
        Assert.True(Assert.Single(again).Skipped);
    }
}
