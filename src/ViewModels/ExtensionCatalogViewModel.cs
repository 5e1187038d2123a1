/*
 * Drives an extension catalog screen. The full catalog is loaded into a private list, and a
 * filtered, grouped and ordered view of it is rebuilt into CategoryGroups after most changes.
 * Install and uninstall keep the extension manager's installed state and the source manager's
 * registered sources in step, and update the affected item in place. Category creation, deletion
 * and drag-and-drop moves are saved through the category and order services, then the list is
 * rebuilt with ApplyFilter.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Tanuki.Models;
using Tanuki.Services;
using Tanuki.Services.Extensions;

namespace Tanuki.ViewModels
{
    public sealed partial class ExtensionCatalogViewModel : ViewModelBase
    {
        private readonly ExtensionManager _extensionManager;
        private readonly ExtensionCategoryService _categoryService;
        private readonly LibraryOrderService _orderService;
        private readonly SourceManager _sourceManager;
        /// <summary>
        /// Passed to every CreateSource call in this class: single installs, bulk installs and
        /// restoring installed sources.
        /// </summary>
        private readonly HttpClient _http;

        [ObservableProperty] private bool _isLoading;
        [ObservableProperty] private string _searchQuery = "";
        [ObservableProperty] private string _statusText = "";
        /// <summary>
        /// ApplyFilter only checks for the exact string "Installed"; any other value shows every
        /// entry. ShowAll and ShowInstalled keep the two boolean flags in step with this value.
        /// </summary>
        [ObservableProperty] private string _filterMode = "All";
        [ObservableProperty] private bool _showAllFilter = true;
        [ObservableProperty] private bool _showInstalledFilter;
        [ObservableProperty] private bool _isCreatingCategory;
        [ObservableProperty] private string _newCategoryName = "";

        public ObservableCollection<ExtensionCategoryGroup> CategoryGroups { get; } = new();

        /// <summary>
        /// Holds the unfiltered catalog. Only LoadCatalog replaces it, and ApplyFilter reads it
        /// without changing it.
        /// </summary>
        private List<ExtensionEntry> _allEntries = new();

        public ExtensionCatalogViewModel(ExtensionManager extensionManager, ExtensionCategoryService categoryService, LibraryOrderService orderService, SourceManager sourceManager, HttpClient http)
        {
            _extensionManager = extensionManager;
            _categoryService = categoryService;
            _orderService = orderService;
            _sourceManager = sourceManager;
            _http = http;
            // Loading here means CategoryGroups is already filled when the view first binds.
            LoadCatalog();
        }

        [RelayCommand]
        private void LoadCatalog()
        {
            _allEntries = _extensionManager.GetCatalog();
            ApplyFilter();
            // The count covers the whole catalog, not the filtered entries.
            StatusText = $"{_allEntries.Count} sources available";
        }

        [RelayCommand]
        private void Search()
        {
            // Rereads the current SearchQuery; typing alone does not refilter unless this command
            // runs.
            ApplyFilter();
        }

        [RelayCommand]
        private void ShowAll()
        {
            FilterMode = "All";
            ShowAllFilter = true;
            ShowInstalledFilter = false;
            ApplyFilter();
        }

        [RelayCommand]
        private void ShowInstalled()
        {
            FilterMode = "Installed";
            ShowAllFilter = false;
            ShowInstalledFilter = true;
            ApplyFilter();
        }

        [RelayCommand]
        private void Install(ExtensionItemViewModel? item)
        {
            if (item == null) return;

            // The source is built before anything is recorded, so an id that CreateSource cannot
            // resolve is never marked installed or registered.
            var source = _extensionManager.CreateSource(item.Entry.Id, _http);
            if (source == null)
            {
                StatusText = "Unknown source: " + item.Name;
                return;
            }

            _extensionManager.Install(item.Entry.Id);
            _sourceManager.Register(source);
            // Updates the existing item directly instead of rebuilding all groups.
            item.IsInstalled = true;
            StatusText = "Installed " + item.Name;
        }

        [RelayCommand]
        private void Uninstall(ExtensionItemViewModel? item)
        {
            if (item == null) return;
            _extensionManager.Uninstall(item.Entry.Id);
            _sourceManager.Unregister(item.Entry.Id);
            // The item is not removed from view here, so under the Installed filter it stays
            // listed until the next ApplyFilter.
            item.IsInstalled = false;
            StatusText = "Removed " + item.Name;
        }

        [RelayCommand]
        private void InstallAll(ExtensionCategoryGroup? group)
        {
            if (group == null) return;
            foreach (var ext in group.Extensions)
            {
                // Already-installed items are skipped, and so are entries CreateSource cannot
                // build. The status message afterwards is the same in either case.
                if (!ext.IsInstalled)
                {
                    var source = _extensionManager.CreateSource(ext.Entry.Id, _http);
                    if (source != null)
                    {
                        _extensionManager.Install(ext.Entry.Id);
                        _sourceManager.Register(source);
                        ext.IsInstalled = true;
                    }
                }
            }
            StatusText = "Installed all " + group.Name + " sources";
        }

        [RelayCommand]
        private void BeginCreateCategory()
        {
            NewCategoryName = "";
            IsCreatingCategory = true;
        }

        [RelayCommand]
        private void CommitCreateCategory()
        {
            // A null or empty return means nothing was created. The editor closes either way, but
            // the list is only rebuilt on success.
            var name = _categoryService.CreateCategory(NewCategoryName);
            IsCreatingCategory = false;
            if (!string.IsNullOrEmpty(name))
            {
                ApplyFilter();
                StatusText = "Created category \"" + name + "\"";
            }
        }

        [RelayCommand]
        private void CancelCreateCategory()
        {
            IsCreatingCategory = false;
        }

        [RelayCommand]
        private void DeleteCategory(ExtensionCategoryGroup? group)
        {
            // Only custom groups can be deleted; requests for built-in categories are ignored.
            if (group == null || !group.IsCustom) return;
            _categoryService.DeleteCategory(group.Name);
            ApplyFilter();
            StatusText = "Deleted category \"" + group.Name + "\"";
        }

        public void MoveSourceToCategory(string sourceId, string categoryName)
        {
            _categoryService.AssignSourceToCategory(sourceId, categoryName);
            ApplyFilter();
            StatusText = "Moved source to \"" + categoryName + "\"";
        }

        public void ReorderExtension(ExtensionItemViewModel dragged, ExtensionItemViewModel target)
        {
            if (dragged == target) return;

            // The target's group must be found among the displayed groups; otherwise the drop is
            // ignored.
            var targetGroup = CategoryGroups.FirstOrDefault(g => g.Extensions.Contains(target));
            if (targetGroup == null) return;

            var sourceGroup = CategoryGroups.FirstOrDefault(g => g.Extensions.Contains(dragged));
            // A drop into a different group reassigns the category first, so the reorder applies
            // to the new group.
            if (sourceGroup != null && sourceGroup != targetGroup)
                _categoryService.AssignSourceToCategory(dragged.Entry.Id, targetGroup.Name);

            // With no stored order, the group's currently displayed order is saved first. Example:
            // the group shows [A,B,C] and C is dropped on A; the order is seeded as [A,B,C] and
            // becomes [C,A,B].
            if (_orderService.GetExtensionOrder(targetGroup.Name).Count == 0)
                _orderService.SetExtensionOrder(targetGroup.Name, targetGroup.Extensions.Select(e => e.Entry.Id));

            _orderService.MoveExtensionBefore(targetGroup.Name, dragged.Entry.Id, target.Entry.Id);
            ApplyFilter();
            StatusText = "Reordered in \"" + targetGroup.Name + "\"";
        }

        public void ReorderExtensionToEnd(ExtensionItemViewModel dragged, ExtensionCategoryGroup group)
        {
            var sourceGroup = CategoryGroups.FirstOrDefault(g => g.Extensions.Contains(dragged));
            if (sourceGroup != null && sourceGroup != group)
                _categoryService.AssignSourceToCategory(dragged.Entry.Id, group.Name);

            // Same seeding as ReorderExtension, so moving to the end starts from the order the
            // user sees.
            if (_orderService.GetExtensionOrder(group.Name).Count == 0)
                _orderService.SetExtensionOrder(group.Name, group.Extensions.Select(e => e.Entry.Id));

            _orderService.MoveExtensionToEnd(group.Name, dragged.Entry.Id);
            ApplyFilter();
            StatusText = "Reordered in \"" + group.Name + "\"";
        }

        public void ResetSourceCategory(string sourceId)
        {
            // After the assignment is removed, ApplyFilter regroups the source into whatever
            // GetCategoryForSource now returns.
            _categoryService.RemoveAssignment(sourceId);
            ApplyFilter();
        }

        private void ApplyFilter()
        {
            // Every rebuild discards the old group and item view models and creates new ones.
            CategoryGroups.Clear();

            var filtered = (IEnumerable<ExtensionEntry>)_allEntries;

            // Installed state is queried live, so installs since the last rebuild are reflected.
            if (FilterMode == "Installed")
                filtered = filtered.Where(e => _extensionManager.IsInstalled(e.Id));

            if (!string.IsNullOrWhiteSpace(SearchQuery))
            {
                // A whitespace-only query applies no search. Otherwise the trimmed text is matched
                // case-insensitively, and an entry is kept if its name, description or repo name
                // contains it.
                var q = SearchQuery.Trim();
                filtered = filtered.Where(e => e.Name.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                                               e.Description.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                                               e.RepoName.Contains(q, StringComparison.OrdinalIgnoreCase));
            }

            var categoryOrder = ExtensionManager.Categories;

            // Groups follow the order of ExtensionManager.Categories; unlisted category names get
            // 999 and go last. Example: with Categories ["A","B"], a custom group "X" comes after
            // "B". OrderBy is stable, so unlisted groups keep the order they first appear in.
            var grouped = filtered.GroupBy(e => _categoryService.GetCategoryForSource(e.Id, e.RepoName))
                .OrderBy(g =>
                {
                    var idx = Array.IndexOf(categoryOrder, g.Key);
                    return idx < 0 ? 999 : idx;
                });

            foreach (var group in grouped)
            {
                // Matched case-insensitively, like the empty-group check below.
                var isCustom = _categoryService.CustomCategories.Contains(group.Key, StringComparer.OrdinalIgnoreCase);
                var vm = new ExtensionCategoryGroup { Name = group.Key, IsCustom = isCustom };

                var customOrderList = _orderService.GetExtensionOrder(group.Key).ToList();
                // Ids in the stored order sort by their position in it, and the rest go after them
                // by name. Example: stored [c2,c1] with c1, c2, c3 present gives c2, c1, c3.
                // Without a stored order, entries sort by name.
                var ordered = customOrderList.Count > 0
                    ? group.OrderBy(e => {
                        var idx = customOrderList.IndexOf(e.Id);
                        return idx < 0 ? int.MaxValue : idx;
                    }).ThenBy(e => e.Name)
                    : group.OrderBy(e => e.Name);

                foreach (var ext in ordered)
                {
                    vm.Extensions.Add(new ExtensionItemViewModel
                    {
                        Entry = ext,
                        Name = ext.Name,
                        Author = ext.Author,
                        Description = ext.Description,
                        Version = ext.Version,
                        RepoName = ext.RepoName,
                        WebsiteUrl = ext.WebsiteBaseUrl,
                        IsInstalled = _extensionManager.IsInstalled(ext.Id)
                    });
                }
                CategoryGroups.Add(vm);
            }

            // Custom categories with no matching entries are still added as empty groups at the
            // end, so they stay visible and can be deleted or reordered into.
            foreach (var custom in _categoryService.CustomCategories)
            {
                if (!CategoryGroups.Any(g => g.Name.Equals(custom, StringComparison.OrdinalIgnoreCase)))
                    CategoryGroups.Add(new ExtensionCategoryGroup { Name = custom, IsCustom = true });
            }
        }

        /// <summary>
        /// Registers a source for each installed id the source manager does not yet have. Ids
        /// already registered are skipped, so repeated calls do not register them twice. Ids that
        /// CreateSource cannot build are skipped as well.
        /// </summary>
        public void LoadInstalledSources()
        {
            foreach (var id in _extensionManager.InstalledIds)
            {
                if (_sourceManager.GetSource(id) == null)
                {
                    var source = _extensionManager.CreateSource(id, _http);
                    if (source != null)
                        _sourceManager.Register(source);
                }
            }
        }
    }
}
