/*
 * Tests SettingsViewModel commands and what they leave in saved settings, history, downloads and
 * licence state. A further test covers AppSettingsService when its file cannot be opened.
 * NewSettings builds a view model from fresh services. Most tests check the StatusMessage or
 * PlusMessage a command sets, then construct a new service to confirm what was written. Since
 * tests share one data folder, some put their changes back in finally blocks or at their end.
 */
using Avalonia.Headless.XUnit;
using Tanuki.Services;
using Tanuki.ViewModels;
using Xunit;

namespace Tanuki.Tests;

public class SettingsTests
{
    /// <summary>
    /// Each service defaults to a new instance. Passing entitlement or history lets a test keep the
    /// object and inspect it after a command runs.
    /// </summary>
    private static SettingsViewModel NewSettings(EntitlementService? entitlement = null, HistoryService? history = null) =>
        new(new DownloadService(WebStandIn.CreateClient()), new SourceManager(), new AppSettingsService(),
            entitlement ?? new EntitlementService(WebStandIn.CreateClient()), history ?? new HistoryService());

    // The language and theme reach the live UI (Tr bindings, Application resources): on its thread.
    [AvaloniaFact]
    public void Language_switch_is_live_and_saved()
    {
        var vm = NewSettings();
        try
        {
            vm.SelectedLanguage = vm.Languages.Single(l => l.Code == "fr");
            // The switch takes effect at once: Localizer already returns the French text.
            Assert.Equal("Bibliothèque", Localizer.Instance["Library"]);
            Assert.Equal("fr", new AppSettingsService().GetLanguage());
            // A new service, and a new view model, both start on "fr", which proves the choice was
            // saved.
            Assert.Equal("fr", NewSettings().SelectedLanguage?.Code);
        }
        finally { vm.SelectedLanguage = vm.Languages.Single(l => l.Code == "en"); }
    }

    [AvaloniaFact]
    public void Missing_download_folder_gives_a_message()
    {
        var vm = NewSettings();
        var aside = vm.DownloadPath + ".aside";
        var existed = Directory.Exists(vm.DownloadPath);
        // Moves an existing folder aside so the command finds none; the finally moves it back.
        if (existed) Directory.Move(vm.DownloadPath, aside);
        try
        {
            vm.OpenDownloadFolderCommand.Execute(null);
            Assert.Equal("Download folder does not exist yet", vm.StatusMessage);
        }
        finally { if (existed) Directory.Move(aside, vm.DownloadPath); }
    }

    [AvaloniaFact]
    public void Clear_history_removes_the_file()
    {
        var history = new HistoryService();
        // One entry is recorded, so the first clear has something to remove.
        history.Record("local", "settings-h", "c1", "Kept?", "Ch. 1", 0, 3);
        var vm = NewSettings(history: history);
        vm.ClearHistoryCommand.Execute(null);
        Assert.Equal("History cleared", vm.StatusMessage);
        Assert.Empty(history.Entries);
        // A freshly loaded HistoryService is also empty, so the clear reached disk, not only
        // memory.
        Assert.Empty(new HistoryService().Entries);
        vm.ClearHistoryCommand.Execute(null);
        // A second clear finds nothing and says so instead of repeating "History cleared".
        Assert.Equal("No history to clear", vm.StatusMessage);
    }

    [Fact]
    public void A_settings_file_that_cannot_be_read_keeps_its_settings_and_stored_files()
    {
        var png = Path.Combine(TestSetup.DataDir, "kept.png");
        File.WriteAllBytes(png, TestSetup.Png);
        var settings = new AppSettingsService();
        settings.SetWallpaper(png);
        // The path settings keeps for the wallpaper, which the last assertions expect to survive.
        var stored = settings.Current.WallpaperPath!;
        AppSettingsService unread;
        // Opens settings.json with FileShare.None, so the constructor on the next line cannot read
        // it.
        using (File.Open(Path.Combine(AppPaths.DataRoot, "settings.json"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            unread = new AppSettingsService();
        // A write from the service that could not read its file must not erase the wallpaper
        // setting or delete the file it points to.
        unread.SetSelectedFolderId(null);
        Assert.True(File.Exists(stored));
        Assert.Equal(stored, new AppSettingsService().Current.WallpaperPath);
        settings.SetWallpaper("");
    }

    [AvaloniaFact]
    public async Task Clean_up_removes_a_duplicate_chapter()
    {
        var downloads = new DownloadService(WebStandIn.CreateClient());
        // Other tests share the data folder: their duplicates go first.
        await downloads.CleanupDuplicateChaptersAsync();
        var dir = Directory.CreateTempSubdirectory("tanuki-dup-").FullName;
        var page = Path.Combine(dir, "001.png");
        File.WriteAllBytes(page, TestSetup.Png);
        // One page imported as a new series gives one chapter.
        var (mangaId, _) = await downloads.ImportFilesAsync([page], new Progress<double>());
        // Appending the same folder adds a second chapter, so the series has 2.
        await downloads.AppendChaptersFromFolderAsync("local", mangaId, dir, new Progress<double>());
        var chapters = downloads.GetDownloadedChapters("local", mangaId);
        Assert.Equal(2, chapters.Count);
        // The appended chapter is given the first one's number, so it duplicates it.
        downloads.SaveChapterMeta("local", mangaId, chapters[1], 1, null, 1);
        // The two calls differ only in the chapter id, so afterwards the two chapters match.
        downloads.SaveChapterMeta("local", mangaId, chapters[0], 1, null, 1);

        var vm = new SettingsViewModel(downloads, new SourceManager(), new AppSettingsService(), new EntitlementService(WebStandIn.CreateClient()), new HistoryService());
        await vm.CleanUpDuplicatesCommand.ExecuteAsync(null);
        // Exactly one of the pair is removed, and one chapter remains.
        Assert.Equal("Removed 1 duplicate chapter folder(s).", vm.StatusMessage);
        Assert.Single(downloads.GetDownloadedChapters("local", mangaId));
        await vm.CleanUpDuplicatesCommand.ExecuteAsync(null);
        // A second run finds nothing more to remove.
        Assert.Equal("No duplicate downloads found.", vm.StatusMessage);
        downloads.RemoveManga("local", mangaId);
    }

    [AvaloniaFact]
    public async Task Plus_features_are_refused_without_Plus()
    {
        var vm = NewSettings();
        // A fresh EntitlementService, with no key activated, is not Plus.
        Assert.False(vm.IsPlus);
        var accent = vm.ThemeColors.Single(c => c.Key == "AccentColor");
        accent.HexValue = "#ff0000";
        vm.ApplyColorCommand.Execute(accent);
        Assert.Contains("Tanuki Plus feature", vm.StatusMessage);
        // The message is cleared between attempts, so each Contains checks the command that just
        // ran.
        vm.StatusMessage = "";
        await vm.PickWallpaperCommand.ExecuteAsync(null);
        Assert.Contains("Tanuki Plus feature", vm.StatusMessage);
        vm.StatusMessage = "";
        await vm.PickAppIconCommand.ExecuteAsync(null);
        Assert.Contains("Tanuki Plus feature", vm.StatusMessage);

        var saved = new AppSettingsService().Current;
        // None of the three refused changes reached the saved settings.
        Assert.DoesNotContain("AccentColor", saved.ThemeColors.Keys);
        Assert.Null(saved.WallpaperPath);
        Assert.Null(saved.AppIconPath);
    }

    [AvaloniaFact]
    public void Reset_theme_clears_saved_colours()
    {
        // Saved before the view model is built, so the view model loads it (checked next).
        new AppSettingsService().SetThemeColor("InkColor", "#123456");
        var vm = NewSettings();
        Assert.Equal("#123456", vm.ThemeColors.Single(c => c.Key == "InkColor").HexValue);
        vm.ResetThemeCommand.Execute(null);
        Assert.Equal("Theme reset to defaults", vm.StatusMessage);
        Assert.Equal(ThemeService.GetDefault("InkColor"), vm.ThemeColors.Single(c => c.Key == "InkColor").HexValue);
        // The reset also empties the saved colours, not only the colours shown.
        Assert.Empty(new AppSettingsService().Current.ThemeColors);
    }

    [AvaloniaFact]
    public async Task Licence_stand_in_refuses_a_key_and_the_reader_stays_Free()
    {
        // EntitlementService reads plus.config.json once, in its constructor.
        var config = Path.Combine(AppPaths.DataRoot, "plus.config.json");
        // An environment variable can override the licence API base; otherwise the default
        // applies.
        var apiBase = Environment.GetEnvironmentVariable("TANUKI_LICENCE_STANDIN") ?? "http://127.0.0.1:8770";
        // The $$ raw string interpolates {{apiBase}} and keeps single braces as literal JSON.
        File.WriteAllText(config, $$"""{"ApiBase": "{{apiBase}}", "OrganizationId": "stand-in"}""");
        try
        {
            var entitlement = new EntitlementService(WebStandIn.CreateClient());
            var vm = NewSettings(entitlement);
            vm.PlusKey = "TANUKI-TEST-0000";
            await vm.ActivateKeyCommand.ExecuteAsync(null);
            Assert.Equal("That license key wasn't found.", vm.PlusMessage);
            // The refused key stays in the box, and the view model remains Free and signed out.
            Assert.Equal("TANUKI-TEST-0000", vm.PlusKey);
            Assert.False(entitlement.IsSignedIn);
            Assert.False(vm.IsPlus);
            Assert.Equal("Free", vm.PlusStatus);

            await vm.RefreshPlusCommand.ExecuteAsync(null);
            // Without a signed-in key, a status refresh reports that it could not check.
            Assert.Equal("Couldn't check status.", vm.PlusMessage);
            await vm.SignOutPlusCommand.ExecuteAsync(null);
            Assert.Equal("Signed out.", vm.PlusMessage);
            // A new EntitlementService also has no Plus, so no licence was stored.
            Assert.False(new EntitlementService(WebStandIn.CreateClient()).HasPlus);
        }
        finally { File.Delete(config); }
    }
}
