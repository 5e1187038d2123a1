/*
 * Stores downloaded page bytes as files in a pagecache folder under the data root, named by the
 * uppercase hex SHA-1 of the URL, so they can be read back on later runs. TryRead refreshes a
 * file's last-access time. Trim runs after every 80th write and keeps only the 400 most recently
 * accessed files. Every I/O error is swallowed: a failed read acts as a miss and a failed write is
 * dropped.
 */
using System.Security.Cryptography;
using System.Text;

namespace Tanuki.Services;

/// <summary>
/// On-disk byte cache for dynamically fetched chapter pages, keyed by SHA1(url).
/// Lets source CDN images persist between runs without re-fetching.
/// </summary>
public static class PageCache
{
    private static readonly string Dir;
    private const int MaxFiles = 400;
    private static int _writesSinceTrim;

    static PageCache()
    {
        Dir = Path.Combine(AppPaths.DataRoot, "pagecache");
        try { Directory.CreateDirectory(Dir); } catch { }
    }

    private static string PathFor(string url)
    {
        // Hashing turns any URL into a fixed 40-character hex name that is a valid file name.
        string key = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(url)));
        return Path.Combine(Dir, key);
    }

    public static byte[]? TryRead(string url)
    {
        try
        {
            string p = PathFor(url);
            if (!File.Exists(p)) return null;
            try { File.SetLastAccessTimeUtc(p, DateTime.UtcNow); } catch { }
            return File.ReadAllBytes(p);
        }
        catch { return null; }
    }

    public static void Write(string url, byte[] bytes)
    {
        try
        {
            string p = PathFor(url);
            string tmp = p + ".tmp";
            // The page is written to a .tmp file and then moved over the target, so a reader never
            // opens a half-written page.
            File.WriteAllBytes(tmp, bytes);
            File.Move(tmp, p, overwrite: true);
            if (Interlocked.Increment(ref _writesSinceTrim) >= 80)
            {
                _writesSinceTrim = 0;
                Trim();
            }
        }
        catch { }
    }

    private static void Trim()
    {
        try
        {
            var files = new DirectoryInfo(Dir).GetFiles();
            // With 450 files, for example, the 50 with the oldest access times are deleted.
            if (files.Length <= MaxFiles) return;
            // Least-recently-used eviction: entries are touched on read (TryRead), so
            // LastAccessTime approximates recency.
            var victims = files.OrderBy(f => f.LastAccessTimeUtc).Take(files.Length - MaxFiles);
            foreach (var f in victims)
            {
                try { f.Delete(); } catch { }
            }
        }
        catch { }
    }
}
