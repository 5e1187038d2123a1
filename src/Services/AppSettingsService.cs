/*
 * Holds the user's settings in memory and stores them as indented JSON in settings.json under the
 * data root. The constructor loads the file and then copies wallpaper and icon images that live
 * outside the assets folder into it. Each setter changes the in-memory AppSettings, saves, and
 * most of them raise SettingsChanged. Per-book reading modes and audio skips are keyed by source
 * id and manga id joined with a colon.
 */
using System.IO;
using System.Text.Json;

namespace Tanuki.Services;

public sealed class AppSettingsService
{
    private readonly string _filePath;
    private AppSettings _settings = new();
    /// <summary>
    /// Set only by Load. Once true, Save does nothing for the rest of the process.
    /// </summary>
    private bool _unreadable;

    public AppSettings Current => _settings;
    public event Action? SettingsChanged;

    public AppSettingsService()
    {
        var dir = AppPaths.DataRoot;
        Directory.CreateDirectory(dir);
        _filePath = Path.Combine(dir, "settings.json");
        Load();
    }

    /// <summary>
    /// The stored path is the copy PersistAsset returns. An empty string clears the wallpaper and
    /// deletes its stored copies.
    /// </summary>
    public void SetWallpaper(string path)
    {
        _settings.WallpaperPath = PersistAsset(path, "wallpaper");
        Save();
        SettingsChanged?.Invoke();
    }

    public void SetAppIcon(string path)
    {
        _settings.AppIconPath = PersistAsset(path, "app-icon");
        Save();
        SettingsChanged?.Invoke();
    }

    public void SetReaderWallpaper(string path)
    {
        _settings.ReaderWallpaperPath = PersistAsset(path, "reader-wallpaper");
        Save();
        SettingsChanged?.Invoke();
    }

    /// <summary>
    /// Returns the path to store for a slot. If the asset folder can't be made, the source comes
    /// back unchanged. A source already inside the folder comes back as its full path, with no copy
    /// and no cleanup. A missing source comes back as is. Otherwise the file is copied to a name
    /// like wallpaper-&lt;ticks&gt;.png, and every other file of that slot is deleted. An empty or
    /// null source deletes all the slot's files and returns null.
    /// </summary>
    private static string? PersistAsset(string? sourcePath, string slot)
    {
        string dir;
        try
        {
            dir = EnsureAssetDir();
        }
        catch
        {
            return sourcePath;
        }

        string? keep = null;
        if (!string.IsNullOrEmpty(sourcePath))
        {
            try
            {
                var src = Path.GetFullPath(sourcePath);
                var dirFull = Path.GetFullPath(dir);
                // The trailing separator stops a sibling folder whose name merely starts the same
                // way from matching.
                if (src.StartsWith(dirFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    return src;
                if (!File.Exists(sourcePath)) return sourcePath;
                var ext = Path.GetExtension(sourcePath);
                // The tick count gives each copy a fresh name, so the sweep below can tell it
                // apart from the slot's earlier copies.
                keep = Path.Combine(dir, $"{slot}-{DateTime.UtcNow.Ticks}{ext}");
                File.Copy(sourcePath, keep, overwrite: true);
            }
            catch
            {
                return sourcePath;
            }
        }

        try
        {
            // Matching starts at the beginning of the file name, so "wallpaper-*" does not pick up
            // reader-wallpaper files.
            foreach (var old in Directory.GetFiles(dir, slot + "-*"))
            {
                if (!string.Equals(old, keep, StringComparison.OrdinalIgnoreCase))
                    try { File.Delete(old); } catch { }
            }
        }
        catch
        {
        }

        return keep;
    }

    /// <summary>
    /// One folder holds all three slots, the app icon included.
    /// </summary>
    private static string EnsureAssetDir()
    {
        var dir = Path.Combine(AppPaths.DataRoot, "wallpapers");
        Directory.CreateDirectory(dir);
        return dir;
    }

    public void SetReadingMode(ReadingMode mode)
    {
        _settings.ReadingMode = mode.ToString();
        Save();
        SettingsChanged?.Invoke();
    }

    /// <summary>
    /// A missing or unparsable stored name falls back to SinglePage.
    /// </summary>
    public ReadingMode GetReadingMode() =>
        Enum.TryParse<ReadingMode>(_settings.ReadingMode, out var mode) ? mode : ReadingMode.SinglePage;

    public ReadingMode GetReadingMode(string sourceId, string mangaId)
    {
        var key = sourceId + ":" + mangaId;
        if (_settings.ReadingModes.TryGetValue(key, out var modeStr) &&
            Enum.TryParse<ReadingMode>(modeStr, out var mode))
            return mode;

        return GetReadingMode();
    }

    /// <summary>
    /// Pins the current global mode to a book that has none yet. It raises no event.
    /// </summary>
    public void EnsureBookReadingMode(string sourceId, string mangaId)
    {
        var key = sourceId + ":" + mangaId;
        if (_settings.ReadingModes.ContainsKey(key)) return;
        _settings.ReadingModes[key] = _settings.ReadingMode;
        Save();
    }

    public void SetReadingMode(string sourceId, string mangaId, ReadingMode mode)
    {
        _settings.ReadingModes[sourceId + ":" + mangaId] = mode.ToString();
        // Choosing a book's mode also makes it the global default, which books without their own
        // entry inherit.
        _settings.ReadingMode = mode.ToString();
        Save();
        SettingsChanged?.Invoke();
    }

    public void SetThemeColor(string key, string? hex)
    {
        if (hex == null)
            _settings.ThemeColors.Remove(key);
        else
            _settings.ThemeColors[key] = hex;
        Save();
        SettingsChanged?.Invoke();
    }

    public void SetThemeColors(Dictionary<string, string> colors)
    {
        // The caller's dictionary is stored by reference, not copied, so later changes to it show
        // up in the settings and the next save.
        _settings.ThemeColors = colors;
        Save();
        SettingsChanged?.Invoke();
    }

    public string GetLanguage() =>
        !string.IsNullOrWhiteSpace(_settings.Language) ? _settings.Language : "en";

    public void SetLanguage(string code)
    {
        _settings.Language = code;
        Save();
        SettingsChanged?.Invoke();
    }

    public string? GetSelectedFolderId() => _settings.SelectedFolderId;

    /// <summary>
    /// Only saved. No SettingsChanged event is raised.
    /// </summary>
    public void SetSelectedFolderId(string? folderId)
    {
        _settings.SelectedFolderId = folderId;
        Save();
    }

    public AudioSkipSettings? GetAudioSkip(string sourceId, string mangaId)
    {
        var key = sourceId + ":" + mangaId;
        return _settings.AudioSkips.TryGetValue(key, out var skip) ? skip : null;
    }

    public void SetAudioSkip(string sourceId, string mangaId, double offsetSeconds, double skipDurationSeconds)
    {
        var key = sourceId + ":" + mangaId;
        // A duration of zero or less removes the entry. The offset is stored without checks.
        if (skipDurationSeconds <= 0)
        {
            _settings.AudioSkips.Remove(key);
        }
        else
        {
            _settings.AudioSkips[key] = new AudioSkipSettings
            {
                OffsetSeconds = offsetSeconds,
                SkipDurationSeconds = skipDurationSeconds
            };
        }

        Save();
    }

    private void Load()
    {
        try
        {
            if (File.Exists(_filePath))
            {
                var json = File.ReadAllText(_filePath);
                // A JSON "null" document yields defaults; a malformed file resets to defaults in
                // the catch.
                _settings = JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A file that could not be read (locked, no access) still holds the real settings:
            // this run uses defaults, and neither re-homes the stored files nor saves over it.
            _unreadable = true;
            return;
        }
        catch
        {
            _settings = new AppSettings();
        }

        // Also runs when there is no file or it was malformed. Then every path is null, and
        // PersistAsset deletes any copies left in the assets folder.
        ReHomeExternalAssets();
    }

    /// <summary>
    /// A comparison that ignores case decides whether a path changed. The file is saved once, and
    /// only if any of the three paths differ.
    /// </summary>
    private void ReHomeExternalAssets()
    {
        var changed = false;

        var wp = PersistAsset(_settings.WallpaperPath, "wallpaper");
        if (!string.Equals(wp, _settings.WallpaperPath, StringComparison.OrdinalIgnoreCase))
        {
            _settings.WallpaperPath = wp;
            changed = true;
        }

        var rw = PersistAsset(_settings.ReaderWallpaperPath, "reader-wallpaper");
        if (!string.Equals(rw, _settings.ReaderWallpaperPath, StringComparison.OrdinalIgnoreCase))
        {
            _settings.ReaderWallpaperPath = rw;
            changed = true;
        }

        var ic = PersistAsset(_settings.AppIconPath, "app-icon");
        if (!string.Equals(ic, _settings.AppIconPath, StringComparison.OrdinalIgnoreCase))
        {
            _settings.AppIconPath = ic;
            changed = true;
        }

        if (changed) Save();
    }

    /// <summary>
    /// Write failures are dropped; the in-memory settings stay changed. Nothing is written when the
    /// file could not be read at load.
    /// </summary>
    private void Save()
    {
        if (_unreadable) return;
        try
        {
            var json = JsonSerializer.Serialize(_settings, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(_filePath, json);
        }
        catch
        {
        }
    }
}

/// <summary>
/// The shape written to settings.json. ReadingMode values are enum names kept as strings, and
/// properties missing from the JSON keep the defaults set here.
/// </summary>
public sealed class AppSettings
{
    public string? WallpaperPath { get; set; }
    public string? AppIconPath { get; set; }
    public string? ReaderWallpaperPath { get; set; }
    public string? SelectedFolderId { get; set; }
    public string ReadingMode { get; set; } = "SinglePage";
    public string Language { get; set; } = "en";
    public Dictionary<string, string> ThemeColors { get; set; } = new();
    public Dictionary<string, AudioSkipSettings> AudioSkips { get; set; } = new();
    public Dictionary<string, string> ReadingModes { get; set; } = new();
}

/// <summary>
/// Per-book audio skip, in seconds, keyed the same way as reading modes.
/// </summary>
public sealed class AudioSkipSettings
{
    public double OffsetSeconds { get; set; }
    public double SkipDurationSeconds { get; set; }
}
