/*
 * Drives the Library screen's HomeViewModel over real services on the Avalonia headless UI thread.
 * It covers file and folder imports, search, append and remove, update checks against a registered
 * source, the continue-reading hero, reading modes, folders, and card ordering. The last test
 * renders HomeView with mouse drags. Home builds a view model, waits for its first load and
 * selects the default folder, so each test starts from the whole library. Series titles are
 * random, so tests sharing the one data folder can pick out their own items. Folders and settings
 * are persisted and read back through fresh service instances.
 */
using System.IO.Compression;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using Tanuki.Services;
using Tanuki.ViewModels;
using Tanuki.Views;
using Xunit;

namespace Tanuki.Tests;

/// <summary>The Library screen through HomeViewModel over the real services, on the UI thread.</summary>
public class LibraryTests
{
    /// <summary>
    /// "Lib " plus ten hex digits: unique enough that even the last six characters pick out one
    /// series in a search.
    /// </summary>
    private static string Name() => "Lib " + Guid.NewGuid().ToString("N")[..10];

    /// <summary>
    /// A new temp folder on every call, so the chapters and archives of separate series never mix.
    /// </summary>
    private static string Temp() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "tanuki-lib-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>A folder named title holding one chapter folder of one page per chapter name.</summary>
    private static string Chapters(string title, params string[] chapters)
    {
        // The folder is named after the title, and a folder import uses that name as both the
        // series title and its id.
        var dir = Path.Combine(Temp(), title);
        foreach (var ch in chapters)
            File.WriteAllBytes(Path.Combine(Directory.CreateDirectory(Path.Combine(dir, ch)).FullName, "1.png"), TestSetup.Png);
        return dir;
    }

    /// <summary>The view model once its constructor's first load has filled the list.</summary>
    private static async Task<HomeViewModel> Home(HistoryService? history = null, SourceManager? sources = null)
    {
        var http = WebStandIn.CreateClient();
        var downloads = new DownloadService(http);
        sources ??= new SourceManager();
        var vm = new HomeViewModel(downloads, new DownloadQueueService(downloads, sources), sources, history ?? new HistoryService(),
            new FolderService(), new AppSettingsService(), new LibraryOrderService(), http);
        // Waits until the badge contains the "·" of its "N SERIES · M CHAPTERS" form, which is
        // taken as the sign that the constructor's first load has filled the list.
        await TestSetup.Until(() => vm.LibraryBadge.Contains('·'));
        // Selecting the default folder makes the filtered list show the whole library.
        vm.SelectFolderCommand.Execute(vm.FolderList.First(f => f.IsDefault));
        return vm;
    }

    [AvaloniaFact]
    public async Task Imports_are_listed_searched_appended_and_deleted()
    {
        var vm = await Home();
        string a = Name(), b = Name();
        var cbz = Path.Combine(Temp(), a + ".cbz");
        using (var zip = ZipFile.Open(cbz, ZipArchiveMode.Create))
        using (var page = zip.CreateEntry("1.png").Open())
            page.Write(TestSetup.Png);
        // An archive named a.cbz becomes a one-chapter series titled a.
        await vm.ImportFilesAsync([cbz]);
        Assert.Equal("Imported 1 chapter(s)", vm.ImportStatus);
        await vm.ImportMangaAsync(Chapters(b, "ch1", "ch2"));

        // For a folder import the MangaId equals the folder name b, as the lookup relies on.
        var item = vm.FilteredLibraryItems.Single(i => i.MangaId == b);
        Assert.Equal((b, 2), (item.Title, item.ChapterCount));
        // Covers load in the background, so the test waits for the bitmap instead of checking it
        // at once.
        await TestSetup.Until(() => item.CoverBitmap is not null);
        Assert.Contains(vm.FilteredLibraryItems, i => i.Title == a && i.ChapterCount == 1);
        Assert.Equal($"{vm.LibraryItems.Count} SERIES · {vm.LibraryItems.Sum(i => i.ChapterCount)} CHAPTERS", vm.LibraryBadge);

        // The last six characters of b, uppercased and with a leading space, still match this card
        // alone. The search is therefore trimmed and case-insensitive, and Assert.Same shows the
        // filtered list holds the same item object.
        vm.LibrarySearchQuery = " " + b[^6..].ToUpperInvariant();
        Assert.Same(item, Assert.Single(vm.FilteredLibraryItems));
        vm.LibrarySearchQuery = "";

        // The appended folder holds one chapter folder, ch3, so the series goes from two chapters
        // to three.
        await vm.AppendToMangaAsync(item, Chapters("more", "ch3"));
        Assert.Equal("Added 1 chapter(s)", vm.ImportStatus);
        // The item is looked up again because the list holds a new object with the updated count.
        item = vm.LibraryItems.Single(i => i.MangaId == b);
        Assert.Equal(3, item.ChapterCount);

        // A local series has no source to ask for new chapters.
        await vm.CheckForUpdatesAsync(item);
        Assert.Equal("Source not installed", vm.ImportStatus);

        // Removing hides the card at once; the refresh afterwards confirms the series is gone from
        // disk too.
        vm.RemoveMangaCommand.Execute(item);
        Assert.DoesNotContain(vm.FilteredLibraryItems, i => i.MangaId == b);
        await vm.RefreshCommand.ExecuteAsync(null);
        Assert.DoesNotContain(vm.LibraryItems, i => i.MangaId == b);

        // A folder with nothing readable is an error, not an empty series.
        var empty = Path.Combine(Temp(), Name());
        Directory.CreateDirectory(empty);
        await vm.ImportMangaAsync(empty);
        Assert.StartsWith("Error: ", vm.ImportStatus);
        Assert.DoesNotContain(vm.LibraryItems, i => i.MangaId == Path.GetFileName(empty));
    }

    /// <summary>
    /// The first chapter is downloaded outside the view model before the source is registered. The
    /// update check then downloads the other chapters.Count - 1, and a second check finds nothing
    /// new.
    /// </summary>
    [AvaloniaFact]
    public async Task Check_for_updates_downloads_the_new_chapters_of_a_source_series()
    {
        var source = SourceTests.Create("librivox");
        var book = (await source.GetHomePageSectionsAsync())[0].Items[0];
        var chapters = await source.GetChaptersAsync(book.MangaId);
        var downloads = new DownloadService(WebStandIn.CreateClient());
        await downloads.DownloadChaptersAsync("librivox", book.MangaId, chapters.Take(1).ToList(),
            (id, _) => source.GetChapterDetailsAsync(book.MangaId, id), book.Title);
        var sources = new SourceManager();
        sources.Register(source);
        var vm = await Home(sources: sources);

        await vm.CheckForUpdatesAsync(vm.LibraryItems.Single(i => i.MangaId == book.MangaId));
        Assert.Equal($"Updated: {chapters.Count - 1} new chapter(s)", vm.ImportStatus);
        Assert.Equal(chapters.Count, downloads.GetDownloadedChapters("librivox", book.MangaId).Count);
        await vm.CheckForUpdatesAsync(vm.LibraryItems.Single(i => i.MangaId == book.MangaId));
        Assert.Equal("Already up to date", vm.ImportStatus);
    }

    [AvaloniaFact]
    public async Task Hero_shows_the_last_read_series_after_refresh_and_resume_opens_it()
    {
        var history = new HistoryService();
        var vm = await Home(history);
        var title = Name();
        // A series stored outside this view model, read up to page 2 of 4 of its second chapter.
        var (id, _) = await new DownloadService(WebStandIn.CreateClient()).ImportMangaFromFolderAsync(Chapters(title, "ch1", "ch2"), new Progress<double>());
        history.Record("local", id, "ch2", title, "Chapter 2", 1, 4);
        // The view model has not loaded yet, so it does not know the series.
        Assert.DoesNotContain(vm.LibraryItems, i => i.MangaId == id);

        // The refresh picks up both the new series and its history entry.
        await vm.RefreshCommand.ExecuteAsync(null);
        Assert.Equal(title, vm.HeroTitle);
        Assert.Equal("CONTINUE READING · Chapter 2", vm.HeroMeta);
        Assert.Equal(("Page 2 / 4", 140.0), (vm.HeroProgress, vm.HeroProgressWidth));
        await TestSetup.Until(() => vm.HeroCover is not null);
        // ch2 is the second of the series' two chapters, hence Ch2/2.
        Assert.Equal("P2/4 · Ch2/2", vm.LibraryItems.Single(i => i.MangaId == id).ProgressBadge);

        string? opened = null;
        vm.ReadChapterRequested += (s, m, c) => opened = $"{s}/{m}/{c}";
        // Resuming opens the chapter recorded in history.
        await vm.ResumeHeroCommand.ExecuteAsync(null);
        Assert.Equal($"local/{id}/ch2", opened);
    }

    [AvaloniaFact]
    public async Task Reading_mode_buttons_switch_and_save_the_mode()
    {
        var vm = await Home();
        // Each mode command sets exactly one of the three flags and saves the mode, which a fresh
        // AppSettingsService reads back.
        vm.SetLongStripCommand.Execute(null);
        Assert.Equal((false, false, true), (vm.IsSinglePage, vm.IsDoublePage, vm.IsLongStrip));
        Assert.Equal(ReadingMode.LongStrip, new AppSettingsService().GetReadingMode());
        vm.SetDoublePageCommand.Execute(null);
        Assert.Equal((false, true, false), (vm.IsSinglePage, vm.IsDoublePage, vm.IsLongStrip));
        vm.SetSinglePageCommand.Execute(null);
        // A new view model starts in the saved mode; this also leaves single page saved for later
        // tests.
        Assert.True((await Home()).IsSinglePage);
    }

    [AvaloniaFact]
    public async Task Folders_are_created_renamed_recoloured_reordered_and_deleted()
    {
        var vm = await Home();
        // Each create appends a folder already in editing mode.
        vm.CreateFolderCommand.Execute(null);
        vm.CreateFolderCommand.Execute(null);
        var (x, y) = (vm.FolderList[^2], vm.FolderList[^1]);
        Assert.True(x.IsEditing);
        x.Name = Name();
        vm.CommitFolderRenameCommand.Execute(x);
        vm.RenameFolderCommand.Execute(y);
        y.Name = Name();
        vm.CommitFolderRenameCommand.Execute(y);
        Assert.False(y.IsEditing);
        // Recolouring takes one string, "id|colour", split into the folder id and its new colour.
        vm.RecolorFolderCommand.Execute($"{x.Id}|#525258");
        Assert.Equal("#525258", x.Color);
        Assert.Equal($"{vm.FolderList.Count} FOLDERS", vm.FolderBadge);

        // With after set to false, y goes just before x, so in the saved order x sits one place
        // after y; names and colour are persisted too.
        vm.ReorderFolder(y, x, after: false);
        var saved = new FolderService().Folders.ToList();
        var (sx, sy) = (saved.FindIndex(f => f.Id == x.Id), saved.FindIndex(f => f.Id == y.Id));
        Assert.Equal(sy + 1, sx);
        Assert.Equal((x.Name, "#525258", y.Name), (saved[sx].Name, saved[sx].Color, saved[sy].Name));
        // With after set to true, y goes right after x.
        vm.ReorderFolder(y, x, after: true);
        Assert.Equal(vm.FolderList.IndexOf(x) + 1, vm.FolderList.IndexOf(y));

        vm.DeleteFolderCommand.Execute(x);
        vm.DeleteFolderCommand.Execute(y);
        // A fresh FolderService finds neither folder, so the deletions are persisted.
        Assert.DoesNotContain(new FolderService().Folders, f => f.Id == x.Id || f.Id == y.Id);
    }

    [AvaloniaFact]
    public async Task A_card_is_reordered_and_moved_to_a_folder()
    {
        var vm = await Home();
        string a = Name(), b = Name();
        await vm.ImportMangaAsync(Chapters(a, "ch1"));
        await vm.ImportMangaAsync(Chapters(b, "ch1"));
        LibraryItem Card(string id) => vm.FilteredLibraryItems.Single(i => i.MangaId == id);
        int Pos(string id) => vm.FilteredLibraryItems.ToList().FindIndex(i => i.MangaId == id);

        // Dropping a onto b puts a directly before b.
        vm.ReorderManga(Card(a), Card(b));
        Assert.Equal(Pos(b) - 1, Pos(a));
        vm.MoveMangaToEnd(Card(a));
        Assert.Equal(vm.FilteredLibraryItems.Count - 1, Pos(a));

        vm.CreateFolderCommand.Execute(null);
        var folder = vm.FolderList[^1];
        // Move-to-folder acts on the context item, so that item has to be set first.
        vm.SetContextItemCommand.Execute(Card(b));
        vm.MoveMangaToFolderCommand.Execute(folder);
        // b leaves the default folder's view (position -1) and the folder counts one series.
        Assert.Equal((-1, 1), (Pos(b), folder.MangaCount));
        vm.SelectFolderCommand.Execute(folder);
        Assert.Equal(b, Assert.Single(vm.FilteredLibraryItems).MangaId);

        // Deleting the folder hands its cards back to the default folder, which is selected again.
        vm.DeleteFolderCommand.Execute(folder);
        Assert.True(vm.SelectedFolder!.IsDefault);
        // The card is back in the default folder's list.
        Assert.True(Pos(b) >= 0);
    }

    [AvaloniaFact]
    public async Task The_view_shows_a_card_per_item_and_a_row_per_folder_and_drags_them()
    {
        var vm = await Home();
        await vm.ImportMangaAsync(Chapters(Name(), "ch1"));
        await vm.ImportMangaAsync(Chapters(Name(), "ch1"));
        vm.CreateFolderCommand.Execute(null);
        var folder = vm.FolderList[^1];
        vm.CommitFolderRenameCommand.Execute(folder);
        // The window is sized large so that cards and folder rows get real bounds for the drags
        // below.
        var window = new Window { Width = 1600, Height = 1000, Content = new HomeView { DataContext = vm } };
        window.Show();
        // Each control's Tag holds its bound item, so comparing tags with the view model lists
        // checks one control per item, in the same order.
        List<Control> Named(string name) => window.GetVisualDescendants().OfType<Control>().Where(c => c.Name == name).ToList();
        Assert.Equal(vm.FilteredLibraryItems, Named("MangaCardPanel").Select(c => c.Tag));
        Assert.Equal(vm.FolderList, Named("FolderButton").Select(c => c.Tag));

        // A card dropped on another goes before it, on a folder row into that folder; a row dropped on
        // the first row goes above it.
        Point Centre(Control c) => c.TranslatePoint(new Point(c.Bounds.Width / 2, c.Bounds.Height / 2), window)!.Value;
        // Layout is updated first so bounds match the current order, which each drop changes. The
        // drag presses at the source's centre, moves 12 px diagonally, then moves to the target's
        // centre and releases.
        void Drag(Control from, Control to)
        {
            window.UpdateLayout();
            window.MouseDown(Centre(from), MouseButton.Left);
            window.MouseMove(Centre(from) + new Point(12, 12), RawInputModifiers.LeftMouseButton);
            window.MouseMove(Centre(to), RawInputModifiers.LeftMouseButton);
            window.MouseUp(Centre(to), MouseButton.Left);
        }
        var second = vm.FilteredLibraryItems[1];
        // The second card dropped on the first becomes the first item.
        Drag(Named("MangaCardPanel")[1], Named("MangaCardPanel")[0]);
        Assert.Same(second, vm.FilteredLibraryItems[0]);
        // The last folder row belongs to the new folder, so the card dropped there moves into it.
        Drag(Named("MangaCardPanel")[0], Named("FolderButton")[^1]);
        Assert.Equal(1, folder.MangaCount);
        // The folder row dropped on the first row moves above it, to the front of FolderList.
        Drag(Named("FolderButton")[^1], Named("FolderButton")[0]);
        Assert.Same(folder, vm.FolderList[0]);
        vm.DeleteFolderCommand.Execute(folder);

        // The default folder shows its name localized, with its count, until it is renamed.
        FolderViewModel Shelf() => vm.FolderList.First(f => f.IsDefault);
        IEnumerable<string?> Texts()
        {
            window.UpdateLayout();
            return Named("FolderButton").Single(c => c.Tag == Shelf()).GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text);
        }
        // In French, the default folder's row shows "Bibliothèque", and its count is above zero.
        Localizer.Instance.SetLanguage("fr");
        Assert.Contains("Bibliothèque", Texts());
        Assert.True(Shelf().MangaCount > 0);
        Localizer.Instance.SetLanguage("en");
        // A custom name replaces the localized text.
        Shelf().Name = "Shelf";
        Assert.Contains("Shelf", Texts());
        // The default name is restored, so the persisted folder is left as other tests expect it.
        Shelf().Name = FolderService.DefaultFolderName;
        window.Close();
    }
}
