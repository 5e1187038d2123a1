using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using Avalonia;
using Avalonia.Threading;
using AngleSharp;
using AngleSharp.Dom;
using AngleSharp.Html.Dom;

namespace Tanuki.Services;

public sealed class EpubParser
{
    /// <summary>
    /// Always returns at least one chapter: the spine's chapters in order, or a single fallback
    /// chapter when no OPF is found or no spine item yields text.
    /// </summary>
    public List<EpubChapter> Parse(string epubPath)
    {
        using var zip = ZipFile.OpenRead(epubPath);

        var opfPath = FindOpfPath(zip);
        if (opfPath == null)
            // No OPF — fall back to a single chapter built from all content files.
            return [FallbackChapter(zip)];

        // Manifest hrefs are relative to the OPF's folder. GetDirectoryName can return
        // backslashes, so they become '/'. An OPF at the archive root gives no folder, and hrefs
        // are used as they stand.
        var opfDir = Path.GetDirectoryName(opfPath)?.Replace('\\', '/') ?? "";
        var opfDoc = XDocument.Parse(ReadEntry(zip, opfPath));
        var ns = opfDoc.Root?.GetDefaultNamespace() ?? XNamespace.None;

        // Manifest: id → item element
        var manifest = opfDoc.Descendants(ns + "item")
            .ToDictionary(
                e => e.Attribute("id")?.Value ?? "",
                e => e);

        // Spine: ordered list of ids
        var spineIds = opfDoc.Descendants(ns + "itemref")
            .Select(e => e.Attribute("idref")?.Value)
            .Where(id => id != null)
            .ToList();

        var chapters = new List<EpubChapter>();
        var index = 0;

        // Spine ids missing from the manifest, non-HTML media types, missing or blank entries and
        // pages with no paragraphs are all skipped.
        foreach (var id in spineIds)
        {
            if (id == null || !manifest.TryGetValue(id, out var item)) continue;

            var href       = item.Attribute("href")?.Value;
            var mediaType  = item.Attribute("media-type")?.Value ?? "";
            if (href == null || !mediaType.Contains("html", StringComparison.OrdinalIgnoreCase))
                continue;

            // Example: OPF "OEBPS/content.opf" with href "text/ch1.xhtml" reads
            // "OEBPS/text/ch1.xhtml".
            var fullHref = string.IsNullOrEmpty(opfDir) ? href : opfDir + "/" + href;
            var html     = ReadEntry(zip, fullHref);
            if (string.IsNullOrWhiteSpace(html)) continue;

            var (title, paragraphs) = ExtractContent(html);
            if (paragraphs.Count == 0) continue;

            // Index counts only kept chapters, so it stays contiguous. index++ runs first, so the
            // first kept chapter gets Index 0 and the default title "Chapter 1".
            chapters.Add(new EpubChapter
            {
                Index      = index++,
                Title      = title ?? $"Chapter {index}",
                Paragraphs = paragraphs
            });
        }

        if (chapters.Count == 0)
            chapters.Add(FallbackChapter(zip));

        return chapters;
    }

    private static string? FindOpfPath(ZipArchive zip)
    {
        // Without container.xml, or without a rootfile in it, Parse falls back.
        var entry = zip.GetEntry("META-INF/container.xml");
        if (entry == null) return null;

        using var stream = entry.Open();
        var doc = XDocument.Load(stream);
        var ns  = doc.Root?.GetDefaultNamespace() ?? XNamespace.None;

        // Only the first rootfile is used.
        return doc.Descendants(ns + "rootfile").FirstOrDefault()?
            .Attribute("full-path")?.Value;
    }

    private static string ReadEntry(ZipArchive zip, string path)
    {
        // ZIP entries use forward slashes; normalise both sides for comparison.
        // Also unescape percent-encoded characters (e.g. %C3%A5 → å) since OPF
        // hrefs are URL-encoded but ZIP entry names are stored as raw UTF-8.
        var normalizedPath = Uri.UnescapeDataString(path).Replace('\\', '/');
        // Linear, case-insensitive match. A missing entry reads as empty text, which Parse skips.
        var entry = zip.Entries
            .FirstOrDefault(e => e.FullName.Replace('\\', '/').Equals(
                normalizedPath, StringComparison.OrdinalIgnoreCase));

        if (entry == null) return "";

        using var stream = entry.Open();
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    /// <summary>Parse a standalone HTML string.</summary>
    public static (string? Title, List<EpubParagraph> Paragraphs) ParseHtml(string html)
        => ExtractContent(html);

    /// <summary>
    /// Uses AngleSharp for tree-based HTML parsing, so entities, void elements
    /// and malformed markup are handled.
    /// </summary>
    private static (string? Title, List<EpubParagraph> Paragraphs) ExtractContent(string html)
    {
        using var context = BrowsingContext.New(Configuration.Default);
        using var document = context.OpenAsync(req => req.Content(html)).GetAwaiter().GetResult();

        // Title: first <title> or a heading used as chapter name.
        string? title = null;
        // QuerySelector returns the first match in document order, so a <title> in the head
        // usually wins over body headings.
        var titleEl = document.QuerySelector("h1, h2, h3, title");
        if (titleEl != null)
        {
            var t = titleEl.TextContent.Trim();
            // Blank titles and those of 200 characters or more are dropped, leaving the caller's
            // default name.
            if (t.Length > 0 && t.Length < 200) title = t;
        }

        // Body paragraphs: block elements, skipping those whose parent is a
        // heading, paragraph, list item or quote.
        var paragraphs = new List<EpubParagraph>();
        var body = document.Body;
        if (body is null) return (title, paragraphs);

        var blockSelector = "h1, h2, h3, h4, h5, h6, p, blockquote, li, div";
        foreach (var el in body.QuerySelectorAll(blockSelector))
        {
            var text = CollapseWhitespace(el.TextContent);
            if (string.IsNullOrWhiteSpace(text)) continue;

            // Skip if the parent is a block we already captured (avoids duplicates).
            var parentTag = el.ParentElement?.TagName;
            // Only the direct parent is checked. TagName is upper-case for HTML elements, hence
            // the upper-case names.
            if (parentTag is "LI" or "H1" or "H2" or "H3" or "H4" or "H5" or "H6" or "P" or "BLOCKQUOTE")
                continue;
            // A div that wraps blocks is left to them, so their text is not added twice.
            if (el.TagName == "DIV" && el.QuerySelector(blockSelector) != null)
                continue;

            var tag = el.TagName;
            // li, p and div all become Body.
            var style = tag switch
            {
                "H1" or "H2"                   => EpubParagraphStyle.Heading,
                "H3" or "H4" or "H5" or "H6"  => EpubParagraphStyle.SubHeading,
                "BLOCKQUOTE"                   => EpubParagraphStyle.Quote,
                _                              => EpubParagraphStyle.Body,
            };

            paragraphs.Add(new EpubParagraph { Text = text, Style = style });
        }

        return (title, paragraphs);
    }

    /// <summary>
    /// Turns each whitespace run into one space and trims: "  a\n\t b " becomes "a b".
    /// </summary>
    private static string CollapseWhitespace(string input)
    {
        var sb = new StringBuilder(input.Length);
        bool lastWasSpace = false;
        foreach (var c in input)
        {
            if (char.IsWhiteSpace(c))
            {
                if (!lastWasSpace) sb.Append(' ');
                lastWasSpace = true;
            }
            else
            {
                sb.Append(c);
                lastWasSpace = false;
            }
        }
        return sb.ToString().Trim();
    }

    /// <summary>
    /// Concatenates all HTML files in the archive as a last-resort fallback.
    /// </summary>
    private static EpubChapter FallbackChapter(ZipArchive zip)
    {
        // Sorted by full name, so "ch10.xhtml" comes before "ch2.xhtml".
        var allHtml = zip.Entries
            .Where(e => e.FullName.EndsWith(".xhtml", StringComparison.OrdinalIgnoreCase) ||
                        e.FullName.EndsWith(".html", StringComparison.OrdinalIgnoreCase) ||
                        e.FullName.EndsWith(".htm", StringComparison.OrdinalIgnoreCase))
            .OrderBy(e => e.FullName)
            .ToList();

        var paragraphs = new List<EpubParagraph>();
        foreach (var entry in allHtml)
        {
            using var stream = entry.Open();
            using var reader = new StreamReader(stream, Encoding.UTF8);
            var (_, paras) = ExtractContent(reader.ReadToEnd());
            paragraphs.AddRange(paras);
        }

        // The notice paragraph keeps the fallback chapter from ever being empty.
        if (paragraphs.Count == 0)
            paragraphs.Add(new EpubParagraph
            {
                Text  = "Could not extract text from this EPUB.",
                Style = EpubParagraphStyle.Body
            });

        return new EpubChapter { Index = 0, Title = "Full Book", Paragraphs = paragraphs };
    }
}
