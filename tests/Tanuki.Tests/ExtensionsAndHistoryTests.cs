/*
 * Checks the extension catalogue view model and the history view model over their real, persisted
 * services. The catalogue groups the built-in entries by category, searches and filters them, and
 * installs sources into a SourceManager. It records installed ids that a new ExtensionManager
 * reads back. Custom categories take sources and hand them back to their built-in groups when
 * deleted. History tests clear the store first, then check that each command changes both the list
 * shown and the stored entries. Tests uninstall what they install, because that state outlives
 * each test.
 */
using Tanuki.Services;
using Tanuki.Services.Extensions;
using Tanuki.ViewModels;
using Xunit;

namespace Tanuki.Tests;

public class ExtensionsAndHistoryTests
{
    /// <summary>
    /// Every call builds fresh services, so whatever a new catalogue shows comes from persisted
    /// state, not from shared objects.
    /// </summary>
    private static ExtensionCatalogViewModel NewCatalog(SourceManager sources) =>
        new(new ExtensionManager(), new ExtensionCategoryService(), new LibraryOrderService(), sources, WebStandIn.CreateClient());

    [Fact]
    public void Catalogue_is_grouped_searched_and_filtered()
    {
        var vm = NewCatalog(new SourceManager());
        var all = vm.CategoryGroups.SelectMany(g => g.Extensions).ToList();
        // Eleven entries across all groups.
        Assert.Equal(11, all.Count);
        // Group names follow ExtensionManager.Categories in its order, and no group appears
        // outside that list.
        Assert.Equal(ExtensionManager.Categories.Take(vm.CategoryGroups.Count), vm.CategoryGroups.Select(g => g.Name));

        // Surrounding spaces and lowercase still match "Project Gutenberg" and nothing else.
        vm.SearchQuery = "  gutenberg ";
        vm.SearchCommand.Execute(null);
        Assert.Equal("Project Gutenberg", Assert.Single(vm.CategoryGroups.SelectMany(g => g.Extensions)).Name);

        vm.SearchQuery = "";
        // ToList takes a copy first, so the loop is not enumerating the groups while the uninstall
        // commands run.
        foreach (var item in vm.CategoryGroups.SelectMany(g => g.Extensions).Where(e => e.IsInstalled).ToList())
            vm.UninstallCommand.Execute(item);
        vm.ShowInstalledCommand.Execute(null);
        // With nothing installed, the installed-only filter shows no entries, and Show All brings
        // back all eleven.
        Assert.Empty(vm.CategoryGroups.SelectMany(g => g.Extensions));
        vm.ShowAllCommand.Execute(null);
        Assert.Equal(11, vm.CategoryGroups.SelectMany(g => g.Extensions).Count());
    }

    [Fact]
    public void Install_registers_persists_and_uninstall_removes()
    {
        var sources = new SourceManager();
        var vm = NewCatalog(sources);
        var item = vm.CategoryGroups.SelectMany(g => g.Extensions).First(e => e.Entry.Id == "librivox");

        vm.InstallCommand.Execute(item);
        Assert.NotNull(sources.GetSource("librivox"));
        // A new ExtensionManager sees the id, so the install is persisted, not only held by the
        // view model.
        Assert.Contains("librivox", new ExtensionManager().InstalledIds);

        // A new start registers the installed set again.
        var restarted = new SourceManager();
        NewCatalog(restarted).LoadInstalledSources();
        // The Single assertion holds only while librivox is the one installed id.
        Assert.Equal("librivox", Assert.Single(restarted.GetAllSourceInfo()).Id);

        vm.UninstallCommand.Execute(item);
        Assert.Null(sources.GetSource("librivox"));
        Assert.False(new ExtensionManager().IsInstalled("librivox"));
        // An unknown id gives null rather than an exception.
        Assert.Null(new ExtensionManager().CreateSource("no-such-source", WebStandIn.CreateClient()));
    }

    [Fact]
    public void Install_all_of_a_group_skips_the_installed()
    {
        var sources = new SourceManager();
        var vm = NewCatalog(sources);
        var books = vm.CategoryGroups.First(g => g.Name == "Books");
        // The first entry is installed before InstallAll, so matching the source count to the
        // group size shows that already installed entries are not registered twice.
        vm.InstallCommand.Execute(books.Extensions[0]);
        vm.InstallAllCommand.Execute(books);
        Assert.All(books.Extensions, e => Assert.True(e.IsInstalled));
        Assert.Equal(books.Extensions.Count, sources.Sources.Count);
        // Uninstalling keeps the persisted installed set from carrying into other tests.
        foreach (var e in books.Extensions) vm.UninstallCommand.Execute(e);
    }

    [Fact]
    public void Custom_category_takes_a_source_reorders_and_is_deleted()
    {
        var vm = NewCatalog(new SourceManager());
        vm.BeginCreateCategoryCommand.Execute(null);
        // The name is trimmed before the category is created, and the category is added as the
        // last group.
        vm.NewCategoryName = "  Favourites ";
        vm.CommitCreateCategoryCommand.Execute(null);
        Assert.False(vm.IsCreatingCategory);
        var fav = vm.CategoryGroups.Last();
        Assert.True(fav.IsCustom);
        Assert.Equal("Favourites", fav.Name);
        Assert.Empty(fav.Extensions);

        // Gutenberg is moved first, yet the group then lists LibriVox first.
        vm.MoveSourceToCategory("gutenberg", "Favourites");
        vm.MoveSourceToCategory("librivox", "Favourites");
        // The group is read again from CategoryGroups after each change instead of reusing the
        // earlier fav reference.
        fav = vm.CategoryGroups.Single(g => g.Name == "Favourites");
        Assert.Equal(new[] { "LibriVox", "Project Gutenberg" }, fav.Extensions.Select(e => e.Name));

        // Dropping the second entry on the first places it before the first.
        vm.ReorderExtension(fav.Extensions[1], fav.Extensions[0]);
        fav = vm.CategoryGroups.Single(g => g.Name == "Favourites");
        Assert.Equal(new[] { "Project Gutenberg", "LibriVox" }, fav.Extensions.Select(e => e.Name));

        // Deleting the category sends each of its sources back to its built-in group.
        vm.DeleteCategoryCommand.Execute(fav);
        Assert.DoesNotContain(vm.CategoryGroups, g => g.Name == "Favourites");
        Assert.Contains(vm.CategoryGroups.Single(g => g.Name == "Books").Extensions, e => e.Entry.Id == "gutenberg");
        Assert.Contains(vm.CategoryGroups.Single(g => g.Name == "Audiobooks").Extensions, e => e.Entry.Id == "librivox");
    }

    [Fact]
    public void History_lists_newest_first_deletes_clears_and_refreshes()
    {
        var history = new HistoryService();
        // History left by earlier runs is cleared, so the list starts empty.
        history.ClearAll();
        var vm = new HistoryViewModel(history);
        Assert.True(vm.IsEmpty);
        history.Record("local", "m1", "c1", "First", "Ch. 1", 1, 10);
        history.Record("local", "m2", "c1", "Second", "Ch. 1", 2, 10);
        vm.RefreshCommand.Execute(null);
        // "Second" was recorded after "First" and is listed first.
        Assert.Equal(new[] { "Second", "First" }, vm.Items.Select(i => i.MangaTitle));
        Assert.Equal("2 ENTRIES", vm.Badge);

        vm.DeleteEntryCommand.Execute(vm.Items[0]);
        Assert.Equal("First", Assert.Single(vm.Items).MangaTitle);
        // The deletion reaches the service, not just the list shown.
        Assert.Equal("First", Assert.Single(history.Entries).MangaTitle);

        string? opened = null;
        vm.ReadChapterRequested += (s, m, c) => opened = $"{s}/{m}/{c}";
        vm.ResumeReadingCommand.Execute(vm.Items[0]);
        Assert.Equal("local/m1/c1", opened);

        vm.ClearHistoryCommand.Execute(null);
        Assert.True(vm.IsEmpty);
        // A new HistoryService finds nothing, so the clear was persisted.
        Assert.Empty(new HistoryService().Entries);
    }
}
