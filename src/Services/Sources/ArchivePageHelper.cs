using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Tanuki.Services.Extensions;
using System.IO;

namespace Tanuki.Services.Sources;

/// <summary>
/// Shared logic for converting archive.org metadata into reader page URLs.
///
/// Derives the _jp2.zip name from the item's file listing, then builds
/// BookReaderImages.php URLs for each page inside the zip.
/// </summary>
internal static class ArchivePageHelper
{
    /// <summary>
    /// Find first _jp2.zip in the item's file listing and build BookReader URLs.
    /// </summary>
    internal static List<string> BuildItemPages(JsonElement json, string mangaId)
    {
        // Only the first _jp2.zip is used. If its filecount is unusable, the result is empty and
        // later zips are not tried.
        if (!json.TryGetProperty("files", out var filesElement))
            return new List<string>();

        foreach (var f in filesElement.EnumerateArray())
        {
            var name = f.TryGetProperty("name", out var fn) ? fn.GetString() : null;
            if (string.IsNullOrEmpty(name)) continue;

            if (name.EndsWith("_jp2.zip", StringComparison.OrdinalIgnoreCase))
                return BuildPagesFromJp2Zip(json, mangaId, name);
        }

        return new List<string>();
    }

    /// <summary>
    /// Given a file name, build BookReader page URLs from the jp2.zip
    /// that shares its name without extension.
    /// </summary>
    internal static List<string> BuildPagesForFile(JsonElement json, string mangaId, string fileName)
    {
        // The volume prefix for the zip inside the item
        var volumePrefix = Path.GetFileNameWithoutExtension(fileName);
        // "issue.pdf" becomes "issue_jp2.zip". Any directory part of fileName is dropped.
        var jp2ZipName = volumePrefix + "_jp2.zip";

        return BuildPagesFromJp2Zip(json, mangaId, jp2ZipName);
    }

    /// <summary>
    /// Merge .epub and other reader files; prefer .epub when the same stem exists twice.
    /// </summary>
    internal static List<string> DedupeByStem(IEnumerable<string> epubs, IEnumerable<string> others)
    {
        // Keyed by stem, ignoring case. An epub replaces a non-epub with the same stem; otherwise
        // the first name seen stays. "a.pdf" and "A.epub" yield "A.epub".
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in epubs.Concat(others))
        {
            var stem = Path.GetFileNameWithoutExtension(name);
            var isEpub = name.EndsWith(".epub", StringComparison.OrdinalIgnoreCase);
            if (!map.TryGetValue(stem, out var existing) ||
                (isEpub && !existing.EndsWith(".epub", StringComparison.OrdinalIgnoreCase)))
            {
                map[stem] = name;
            }
        }
        return map.Values.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Shared: find the jp2.zip in the file listing, then build BookReader URLs.
    /// </summary>
    private static List<string> BuildPagesFromJp2Zip(JsonElement json, string mangaId, string jp2ZipName)
    {
        var server = json.TryGetProperty("server", out var sv) ? sv.GetString() : null;
        var dir = json.TryGetProperty("dir", out var dv) ? dv.GetString() : null;
        // Page URLs point at the item's storage server and directory, so both are required.
        if (string.IsNullOrEmpty(server) || string.IsNullOrEmpty(dir)) return new List<string>();

        // Get page count from the zip's filecount in the files listing.
        if (!json.TryGetProperty("files", out var files))
            return new List<string>();

        var pageCount = 0;
        foreach (var f in files.EnumerateArray())
        {
            var name = f.TryGetProperty("name", out var fn) ? fn.GetString() : null;
            if (string.IsNullOrEmpty(name) || !name.Equals(jp2ZipName, StringComparison.OrdinalIgnoreCase))
                continue;
            var fc = f.TryGetProperty("filecount", out var fcv) ? fcv.GetString() : null;
            if (string.IsNullOrEmpty(fc)) break;
            int.TryParse(fc, out pageCount);
            break;
        }

        // Empty result when the zip has no usable filecount, which lets callers fall back to other
        // page sources.
        if (pageCount <= 0) return new List<string>();

        // Derive the volume prefix from the jp2.zip name:
        //   "1949newyorktimesxhist_vol01_jp2.zip" → strip "_jp2.zip"
        var baseName = jp2ZipName.Substring(0, jp2ZipName.Length - "_jp2.zip".Length);
        // The folder part is dropped for the inner name, while the zip parameter keeps the full
        // path.
        var volumeName = Path.GetFileName(baseName);     // "1949newyorktimesxhist_vol01"
        var innerDir = volumeName + "_jp2";              // inner directory name

        var result = new List<string>(pageCount);
        for (var i = 0; i < pageCount; i++)
        {
            // Pages are zero-based with four digits: i = 7 gives "v_jp2/v_0007.jp2".
            var pageName = $"{innerDir}/{volumeName}_{i:D4}.jp2";
            var url = $"https://{server}/BookReader/BookReaderImages.php" +
                      $"?zip={Uri.EscapeDataString(dir + "/" + jp2ZipName)}" +
                      $"&file={Uri.EscapeDataString(pageName)}" +
                      $"&id={Uri.EscapeDataString(mangaId)}" +
                      $"&scale=2&rotate=0";
            result.Add(url);
        }

        ExtLog.Write($"ArchivePageHelper: built {result.Count} page URLs from {jp2ZipName} via BookReader");
        return result;
    }
}
