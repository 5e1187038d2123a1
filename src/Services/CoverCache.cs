/*
 * Caches downloaded cover bytes on disk in a covercache folder under the data root. Each URL gets
 * one file, named by the hex SHA-1 of its UTF-8 text. Reads refresh the file's last-access time,
 * and about every hundred writes the folder is trimmed to the 600 most recently read files.
 * Failures are swallowed: reads return null and writes are dropped.
 */
using System.Security.Cryptography;
using System.Text;

namespace Tanuki.Services;

public static class CoverCache
{
    private static readonly string Dir;
    private const int MaxFiles = 600;
    private static int _writesSinceTrim;

    static CoverCache()
    {
        Dir = Path.Combine(AppPaths.DataRoot, "covercache");
        try { Directory.CreateDirectory(Dir); } catch { }
    }

    private static string PathFor(string url)
    {
        var h = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(url)));
        return Path.Combine(Dir, h);
    }

    public static byte[]? TryRead(string url)
    {
        try
        {
            var p = PathFor(url);
            if (!File.Exists(p)) return null;
            // Set explicitly so that Trim's oldest-first order reflects reads even where the file
            // system doesn't record them.
            try { File.SetLastAccessTimeUtc(p, DateTime.UtcNow); } catch { }
            return File.ReadAllBytes(p);
        }
        catch
        {
            return null;
        }
    }

    public static void Write(string url, byte[] bytes)
    {
        try
        {
            File.WriteAllBytes(PathFor(url), bytes);
            if (Interlocked.Increment(ref _writesSinceTrim) >= 100)
            {
                _writesSinceTrim = 0;
                Trim();
            }
        }
        catch
        {
        }
    }

    private static void Trim()
    {
        try
        {
            var files = new DirectoryInfo(Dir).GetFiles();
            if (files.Length <= MaxFiles) return;
            // For example, 650 files means the 50 least recently accessed are deleted.
            foreach (var f in files.OrderBy(f => f.LastAccessTimeUtc).Take(files.Length - MaxFiles))
            {
                try { f.Delete(); } catch { }
            }
        }
        catch
        {
        }
    }
}
