/*
 * Backs a settings screen: the constructor copies saved settings into bindable properties, and
 * each command writes its change back through AppSettingsService, then refreshes a label, a
 * preview or StatusMessage. The color, wallpaper and app icon commands first check
 * EntitlementService.HasPlus and stop with a message when it is false, while the Clear and Reset
 * commands are not gated. Plus properties are recomputed by UpdatePlusState, which runs at
 * construction, after a refresh, and on the UI thread whenever the entitlement service raises
 * Changed. Preview bitmaps belong to this view model: the generated change hooks dispose each one
 * when it is replaced.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Tanuki.Services;

namespace Tanuki.ViewModels;

public sealed partial class SettingsViewModel : ViewModelBase
{
    private readonly DownloadService _downloadService;
    private readonly SourceManager _sourceManager;
    private readonly AppSettingsService _appSettings;
    private readonly EntitlementService _entitlement;
    private readonly HistoryService _history;

    /// <summary>
    /// Set once in the constructor to the downloads folder under the data root; it is not read from
    /// saved settings.
    /// </summary>
    [ObservableProperty] private string _downloadPath;
    [ObservableProperty] private string _statusMessage = "";
    [ObservableProperty] private string _version = "1.0.0";
    /// <summary>
    /// These default texts are the same ones the Clear commands restore, so "never set" and
    /// "cleared" look the same.
    /// </summary>
    [ObservableProperty] private string _wallpaperLabel = "None";
    [ObservableProperty] private Bitmap? _wallpaperPreview;
    [ObservableProperty] private string _appIconLabel = "None";
    [ObservableProperty] private Bitmap? _appIconPreview;
    [ObservableProperty] private string _readerWallpaperLabel = "Black (default)";
    [ObservableProperty] private Bitmap? _readerWallpaperPreview;
    /// <summary>
    /// The constructor assigns the backing field directly, so OnSelectedLanguageChanged does not
    /// run at startup; only later changes through the property apply and save a language.
    /// </summary>
    [ObservableProperty] private LanguageOption? _selectedLanguage;

    // ---- Tanuki Plus state ----
    [ObservableProperty] private bool _isPlus;
    [ObservableProperty] private bool _isSignedIn;
    [ObservableProperty] private string _plusStatus = "";
    [ObservableProperty] private string _plusKey = "";
    [ObservableProperty] private string _plusMessage = "";

    /// <summary>
    /// Built once from the localizer's list; the constructor falls back to Languages[0], so this
    /// list must not be empty.
    /// </summary>
    public IReadOnlyList<LanguageOption> Languages { get; } =
        Localizer.Languages.Select(l => new LanguageOption(l.Code, l.DisplayName)).ToList();

    public ObservableCollection<ThemeColorItem> ThemeColors { get; } = new();

    public SettingsViewModel(DownloadService downloadService, SourceManager sourceManager,
        AppSettingsService appSettings, EntitlementService entitlement, HistoryService history)
    {
        _downloadService = downloadService;
        _sourceManager = sourceManager;
        _appSettings = appSettings;
        _entitlement = entitlement;
        _history = history;
        // Keeps the Plus properties in step when the entitlement changes outside this view model's
        // own commands.
        _entitlement.Changed += OnEntitlementChanged;

        _downloadPath = Path.Combine(AppPaths.DataRoot, "downloads");

        // Initialize language and theme from saved settings
        var lang = _appSettings.GetLanguage();
        // A saved code that matches no entry (for example, one no longer offered) falls back to
        // the first language.
        _selectedLanguage = Languages.FirstOrDefault(l => l.Code == lang) ?? Languages[0];

        LoadPreviews();
        LoadThemeColors();
        UpdatePlusState();
    }

    /// <summary>
    /// Posting queues UpdatePlusState on the UI thread, so bound properties are set there whatever
    /// thread raised Changed.
    /// </summary>
    private void OnEntitlementChanged() => Avalonia.Threading.Dispatcher.UIThread.Post(UpdatePlusState);

    /// <summary>
    /// HasPlus takes precedence over IsSignedIn, giving three states: active, signed in without a
    /// subscription, or free. If LastValidatedAt is null, the date part of the text is empty.
    /// </summary>
    private void UpdatePlusState()
    {
        IsPlus = _entitlement.HasPlus;
        IsSignedIn = _entitlement.IsSignedIn;
        if (IsPlus)
            PlusStatus = $"Active — Tanuki Plus (key {_entitlement.KeyHint}, last checked {_entitlement.LastValidatedAt?.ToLocalTime():MMM d, yyyy})";
        else if (IsSignedIn)
            PlusStatus = $"Key {_entitlement.KeyHint} — no active subscription";
        else
            PlusStatus = "Free";
    }

    /// <summary>
    /// Rebuilds one item per editable color, taking its hex from the saved overrides where one
    /// exists, through GetCurrentHex.
    /// </summary>
    private void LoadThemeColors()
    {
        ThemeColors.Clear();
        var overrides = _appSettings.Current.ThemeColors;
        foreach (var entry in ThemeService.EditableColors)
        {
            var hex = ThemeService.GetCurrentHex(entry.Key, overrides);
            var item = new ThemeColorItem
            {
                Key = entry.Key,
                Label = entry.Label,
                Description = entry.Description,
                HexValue = hex
            };
            // Called before the item is added, so its preview already matches its hex when it
            // first appears.
            item.UpdatePreview();
            ThemeColors.Add(item);
        }
    }

    /// <summary>
    /// Order matters: Plus check, trim, add a '#' prefix, parse, then save and apply. An invalid
    /// value is never saved.
    /// </summary>
    [RelayCommand]
    private void ApplyColor(ThemeColorItem item)
    {
        if (item is null) return;

        if (!_entitlement.HasPlus)
        {
            StatusMessage = "Custom colors are a Tanuki Plus feature. Subscribe below to unlock them.";
            return;
        }

        var raw = item.HexValue?.Trim();
        if (string.IsNullOrEmpty(raw)) return;

        // Validate and normalize
        if (!raw.StartsWith('#')) raw = "#" + raw;
        if (!Color.TryParse(raw, out _))
        {
            StatusMessage = $"Invalid color: {raw}";
            return;
        }

        // Writes the normalized text back, so the field shows exactly what was saved.
        item.HexValue = raw;
        item.UpdatePreview();

        _appSettings.SetThemeColor(item.Key, raw);
        // Passes a single-entry dictionary that holds only this key.
        ThemeService.ApplyThemeColors(new Dictionary<string, string> { [item.Key] = raw });

        StatusMessage = $"{item.Label} updated to {raw}";
    }

    /// <summary>
    /// Saves an empty override map before reloading, so LoadThemeColors reads no overrides and the
    /// items show default hexes.
    /// </summary>
    [RelayCommand]
    private void ResetTheme()
    {
        _appSettings.SetThemeColors(new Dictionary<string, string>());
        ThemeService.ResetAll();
        LoadThemeColors();
        StatusMessage = "Theme reset to defaults";
    }

    // A replaced preview is disposed, so its native image memory is released.
    partial void OnWallpaperPreviewChanged(Bitmap? oldValue, Bitmap? newValue) => oldValue?.Dispose();
    partial void OnAppIconPreviewChanged(Bitmap? oldValue, Bitmap? newValue) => oldValue?.Dispose();
    partial void OnReaderWallpaperPreviewChanged(Bitmap? oldValue, Bitmap? newValue) => oldValue?.Dispose();

    /// <summary>
    /// Loads each of the three saved paths the same way. A path that is missing or points to no
    /// existing file leaves the default label. An existing file sets the label to its file name. A
    /// bitmap is built only for an image extension, and any load failure is swallowed, so the label
    /// can show a file that has no preview.
    /// </summary>
    private void LoadPreviews()
    {
        var settings = _appSettings.Current;

        if (!string.IsNullOrEmpty(settings.WallpaperPath) && File.Exists(settings.WallpaperPath))
        {
            WallpaperLabel = Path.GetFileName(settings.WallpaperPath);
            if (IsImageFile(settings.WallpaperPath))
            {
                try { WallpaperPreview = new Bitmap(settings.WallpaperPath); } catch { }
            }
        }

        if (!string.IsNullOrEmpty(settings.AppIconPath) && File.Exists(settings.AppIconPath))
        {
            AppIconLabel = Path.GetFileName(settings.AppIconPath);
            if (IsImageFile(settings.AppIconPath))
            {
                try { AppIconPreview = new Bitmap(settings.AppIconPath); } catch { }
            }
        }

        if (!string.IsNullOrEmpty(settings.ReaderWallpaperPath) && File.Exists(settings.ReaderWallpaperPath))
        {
            ReaderWallpaperLabel = Path.GetFileName(settings.ReaderWallpaperPath);
            if (IsImageFile(settings.ReaderWallpaperPath))
            {
                try { ReaderWallpaperPreview = new Bitmap(settings.ReaderWallpaperPath); } catch { }
            }
        }
    }

    /// <summary>
    /// Accepts images or videos. A video is saved and labelled but gets no bitmap preview.
    /// </summary>
    [RelayCommand]
    private async Task PickWallpaperAsync()
    {
        if (!_entitlement.HasPlus)
        {
            StatusMessage = "Custom backgrounds are a Tanuki Plus feature. Subscribe below to unlock them.";
            return;
        }
        var filePath = await PickFileAsync("Select Wallpaper", ImageAndVideoFilters());
        if (filePath is null) return;

        _appSettings.SetWallpaper(filePath);
        WallpaperLabel = Path.GetFileName(filePath);

        if (IsImageFile(filePath))
        {
            try { WallpaperPreview = new Bitmap(filePath); } catch { }
        }
        else
        {
            // Setting null runs the change hook, which disposes the previous bitmap.
            WallpaperPreview = null;
        }

        StatusMessage = "Wallpaper updated";
    }

    [RelayCommand]
    private void ClearWallpaper()
    {
        _appSettings.SetWallpaper(null);
        WallpaperLabel = "None";
        WallpaperPreview = null;
        StatusMessage = "Wallpaper cleared";
    }

    [RelayCommand]
    private async Task PickAppIconAsync()
    {
        if (!_entitlement.HasPlus)
        {
            StatusMessage = "Custom app icons are a Tanuki Plus feature. Subscribe below to unlock them.";
            return;
        }
        // The picker offers only image patterns, including .ico, so no extension check follows
        // before the bitmap is built.
        var filePath = await PickFileAsync("Select App Icon", ImageFilters());
        if (filePath is null) return;

        _appSettings.SetAppIcon(filePath);
        AppIconLabel = Path.GetFileName(filePath);

        try { AppIconPreview = new Bitmap(filePath); } catch { }

        StatusMessage = "App icon updated";
    }

    [RelayCommand]
    private void ClearAppIcon()
    {
        _appSettings.SetAppIcon(null);
        AppIconLabel = "None";
        AppIconPreview = null;
        StatusMessage = "App icon cleared";
    }

    [RelayCommand]
    private async Task PickReaderWallpaperAsync()
    {
        if (!_entitlement.HasPlus)
        {
            StatusMessage = "Custom reader backgrounds are a Tanuki Plus feature. Subscribe below to unlock them.";
            return;
        }
        var filePath = await PickFileAsync("Select Reader Background", ImageAndVideoFilters());
        if (filePath is null) return;

        _appSettings.SetReaderWallpaper(filePath);
        ReaderWallpaperLabel = Path.GetFileName(filePath);

        if (IsImageFile(filePath))
        {
            try { ReaderWallpaperPreview = new Bitmap(filePath); } catch { }
        }
        else
        {
            ReaderWallpaperPreview = null;
        }

        StatusMessage = "Reader background updated";
    }

    [RelayCommand]
    private void ClearReaderWallpaper()
    {
        _appSettings.SetReaderWallpaper(null);
        ReaderWallpaperLabel = "Black (default)";
        ReaderWallpaperPreview = null;
        StatusMessage = "Reader background cleared";
    }

    /// <summary>
    /// UseShellExecute hands the folder path to the operating system's default handler, usually a
    /// file browser. Start failures are reported in StatusMessage.
    /// </summary>
    [RelayCommand]
    private void OpenDownloadFolder()
    {
        try
        {
            if (Directory.Exists(DownloadPath))
                Process.Start(new ProcessStartInfo { FileName = DownloadPath, UseShellExecute = true });
            else
                StatusMessage = "Download folder does not exist yet";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Error: {ex.Message}";
        }
    }

    [RelayCommand]
    private void ClearHistory()
    {
        // ClearAll saves the empty list itself and keeps its own errors.
        if (_history.Entries.Count > 0)
        {
            // The count check above only chooses between the two status messages.
            _history.ClearAll();
            StatusMessage = "History cleared";
        }
        else
            StatusMessage = "No history to clear";
    }

    [RelayCommand]
    private async Task CleanUpDuplicatesAsync()
    {
        StatusMessage = "Scanning downloads for duplicates…";
        try
        {
            // RemovedFolders drives the message; for example, 3 gives "Removed 3 duplicate chapter
            // folder(s).".
            var result = await _downloadService.CleanupDuplicateChaptersAsync();
            StatusMessage = result.RemovedFolders == 0
                ? "No duplicate downloads found."
                : $"Removed {result.RemovedFolders} duplicate chapter folder(s).";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Error: {ex.Message}";
        }
    }

    // ---- Tanuki Plus commands ----

    [RelayCommand]
    private async Task ActivateKeyAsync()
    {
        PlusMessage = "Activating…";
        // On failure the key stays in the box so it can be corrected; the service's error text is
        // used when it supplies one.
        var (ok, error) = await _entitlement.ActivateAsync(PlusKey);
        if (ok)
        {
            PlusKey = "";
            PlusMessage = "You're all set — Tanuki Plus is active.";
        }
        else
        {
            PlusMessage = error ?? "Activation failed.";
        }
    }

    [RelayCommand]
    private void Subscribe()
    {
        // Checkout happens in the browser, so the message tells the user to return with a license
        // key.
        OpenUrl(_entitlement.CheckoutLink);
        PlusMessage = "Complete checkout in your browser, then paste your license key above.";
    }

    [RelayCommand]
    private void ManageSubscription()
    {
        OpenUrl(_entitlement.ManageLink);
    }

    [RelayCommand]
    private async Task RefreshPlusAsync()
    {
        PlusMessage = "Checking subscription…";
        var (ok, error) = await _entitlement.RefreshAsync();
        // Runs even when ok is false, so the Plus properties reflect whatever state the service
        // holds after the attempt.
        UpdatePlusState();
        PlusMessage = ok ? "Status updated." : (error ?? "Couldn't check status.");
    }

    [RelayCommand]
    private async Task SignOutPlusAsync()
    {
        await _entitlement.SignOutAsync();
        PlusMessage = "Signed out.";
    }

    private static void OpenUrl(string url)
    {
        // Shell execute opens the link in the default browser; any failure to launch is ignored
        // silently.
        try { Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true }); }
        catch { }
    }

    /// <summary>
    /// Returns null when there is no desktop lifetime or main window, when the dialog is cancelled,
    /// or when the chosen item has no local file path (TryGetLocalPath returns null for such
    /// items). Only the first result is used, since AllowMultiple is false.
    /// </summary>
    private static async Task<string?> PickFileAsync(string title, FilePickerFileType[] filters)
    {
        if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime lifetime)
            return null;

        var topLevel = lifetime.MainWindow;
        if (topLevel is null) return null;

        var storageProvider = topLevel.StorageProvider;
        var options = new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            FileTypeFilter = filters
        };

        var result = await storageProvider.OpenFilePickerAsync(options);
        return result.Count > 0 ? result[0].TryGetLocalPath() : null;
    }

    /// <summary>
    /// The first entry combines both groups so a single filter shows every supported file. "All
    /// files" allows picking anything, and such a file then counts as a non-image in IsImageFile.
    /// </summary>
    private static FilePickerFileType[] ImageAndVideoFilters() => new[]
    {
        new FilePickerFileType("Images & Videos")
        {
            Patterns = new[] { "*.png", "*.jpg", "*.jpeg", "*.webp", "*.gif", "*.bmp", "*.mp4", "*.webm", "*.mov", "*.avi", "*.mkv" }
        },
        new FilePickerFileType("Images")
        {
            Patterns = new[] { "*.png", "*.jpg", "*.jpeg", "*.webp", "*.gif", "*.bmp" }
        },
        new FilePickerFileType("Videos")
        {
            Patterns = new[] { "*.mp4", "*.webm", "*.mov", "*.avi", "*.mkv" }
        },
        new FilePickerFileType("All files")
        {
            Patterns = new[] { "*.*" }
        }
    };

    private static FilePickerFileType[] ImageFilters() => new[]
    {
        new FilePickerFileType("Images")
        {
            Patterns = new[] { "*.png", "*.jpg", "*.jpeg", "*.webp", "*.gif", "*.bmp", "*.ico" }
        }
    };

    /// <summary>
    /// The extension is compared in lowercase, so "Cover.PNG" counts as ".png". A path with no
    /// extension gives "" and returns false, as video extensions such as ".mp4" do.
    /// </summary>
    private static bool IsImageFile(string path)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        return ext is ".png" or ".jpg" or ".jpeg" or ".webp" or ".gif" or ".bmp" or ".ico";
    }

    partial void OnSelectedLanguageChanged(LanguageOption? value)
    {
        // Null is ignored, so clearing the selection neither changes nor saves a language.
        if (value is null) return;
        // Switches the live UI language first, then saves the code, so the choice takes effect at
        // once and on the next start.
        Localizer.Instance.SetLanguage(value.Code);
        _appSettings.SetLanguage(value.Code);
    }
}
