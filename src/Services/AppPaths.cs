/*
 * Resolves the one data directory that the app's services share. DataRoot works it out on first
 * use and keeps it for the rest of the process. The order of precedence is the TANUKI_DATA_DIR
 * variable, then the first usable line of a storage.path file beside the executable, then a Tanuki
 * folder under local application data.
 */
namespace Tanuki.Services;

public static class AppPaths
{
    private static readonly Lazy<string> Root = new(ResolveRoot);

    public static string DataRoot => Root.Value;

    private static string ResolveRoot()
    {
        var env = Environment.GetEnvironmentVariable("TANUKI_DATA_DIR");
        if (!string.IsNullOrWhiteSpace(env))
            return Ensure(env.Trim());

        var marker = ReadStorageMarker();
        if (!string.IsNullOrWhiteSpace(marker))
            return Ensure(marker);

        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Ensure(Path.Combine(local, "Tanuki"));
    }

    private static string? ReadStorageMarker()
    {
        try
        {
            var file = Path.Combine(AppContext.BaseDirectory, "storage.path");
            if (!File.Exists(file)) return null;
            foreach (var line in File.ReadAllLines(file))
            {
                var t = line.Trim();
                // Blank lines and lines starting with # are skipped, and only the first remaining
                // line counts. %VAR% references in it are expanded.
                if (t.Length == 0 || t.StartsWith('#')) continue;
                return Environment.ExpandEnvironmentVariables(t);
            }
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// Creation failures are swallowed, so the returned directory may not exist. Callers such as
    /// AppSettingsService create it again themselves.
    /// </summary>
    private static string Ensure(string dir)
    {
        try
        {
            Directory.CreateDirectory(dir);
        }
        catch
        {
        }

        return dir;
    }
}
