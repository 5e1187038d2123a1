using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Platform.Storage;
using SkiaSharp;
using Tanuki.ViewModels;
using Tanuki.Services;

namespace Tanuki.Views;

public partial class HomeView : UserControl
{
    private readonly LibraryService _libraryService;

    // Track sort order: false = A-Z, true = Added
    private bool _sortByAdded;

    // Pagination
    private const int PageSize = 15;
    private int _currentPage = 1;
    private int _totalPages = 1;
    private int _totalManga = 0;

    // Search debounce
    private CancellationTokenSource? _searchDebounce;
    private string? _currentSearch;

    public HomeView()
    {
        InitializeComponent();
        _libraryService = new LibraryService();
        
        // Subscribe to scroll to bottom request
        UpdateService.Instance.ScrollToBottomRequested += OnScrollToBottomRequested;
    }

    private void OnScrollToBottomRequested(object? sender, EventArgs e)
    {
        // Scroll to bottom - find the ScrollViewer in visual tree
        Dispatcher.UIThread.Post(() =>
        {
            var scrollViewer = this.FindControl<ScrollViewer>("MangaScrollViewer");
            if (scrollViewer != null)
            {
                scrollViewer.ScrollToEnd();
            }
        });
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        // Every load resets to the first page and clears the search, so an earlier filter is not
        // kept.
        _currentPage = 1;
        _currentSearch = null;
        _ = LoadMangaAsync();
    }

    public void Refresh(string? searchQuery = null)
    {
        // A new query always starts from page 1, because the old page number may not exist in the
        // new result.
        _currentPage = 1;
        _currentSearch = searchQuery;
        _ = LoadMangaAsync(searchQuery);
    }

    /// <summary>
    /// Sort manga entries by folder modification date (desc) in memory, then paginate
    /// </summary>
    private List<MangaInfo> PaginateManga(List<MangaInfo> allManga)
    {
        // Sort by folder modification date (more recently added first)
        var sorted = allManga
            .OrderByDescending(m => System.IO.Directory.GetLastWriteTime(m.DirectoryPath))
            .ToList();
        
        // Counts the full filtered set before slicing, so the label and page count cover every
        // match, not only the visible 15.
        _totalManga = sorted.Count;
        // Ceiling division with a floor of one. For example, 31 items give ceil(31/15) = 3 pages,
        // and 0 items still give 1 page, so page 1 stays valid on an empty library.
        _totalPages = Math.Max(1, (int)Math.Ceiling((double)_totalManga / PageSize));
        // Clamps a page left over from a larger result (for example after a search or a delete) so
        // Skip never lands past the end and returns an empty page.
        _currentPage = Math.Min(_currentPage, _totalPages);
        
        // Page 2 skips 15 and takes the next 15, which is items 16 to 30 in the sorted order.
        return sorted
            .Skip((_currentPage - 1) * PageSize)
            .Take(PageSize)
            .ToList();
    }

    private async Task LoadMangaAsync(string? searchQuery = null)
    {
        // A failed SetBasePath swaps in the empty-library panel and stops before any scan, so the
        // card list keeps whatever it showed last.
        if (!_libraryService.SetBasePath(ThemeService.Instance.LibraryHomePath))
        {
            NoLibraryPanel.IsVisible = true;
            MangaScrollViewer.IsVisible = false;
            return;
        }

        NoLibraryPanel.IsVisible = false;
        MangaScrollViewer.IsVisible = true;

        // The search text is handed to the scan, so filtering happens before sorting and paging.
        var allManga = await _libraryService.ScanForEpubsAsync(searchQuery);
        // PaginateManga also rewrites _totalManga, _totalPages and _currentPage, which the label
        // and pagination sync below read.
        var manga = PaginateManga(allManga);

        // A new list of card view models replaces ItemsSource on every load, so all cards are
        // rebuilt.
        var vms = manga.Select(m => new ViewModels.MangaCardViewModel(m)).ToList();
        MangaCardPanel.ItemsSource = vms;

        // update count label
        PaginationText.Text = $"{_totalManga} manga";

        // update pagination controls
        UpdatePaginationButtons();
    }

    private void UpdatePaginationButtons()
    {
        // Without a HomeViewModel as DataContext the page indicator is left unchanged.
        var homeVm = DataContext as ViewModels.HomeViewModel;
        if (homeVm == null) return;
        
        // Sync the page number
        homeVm.CurrentPage = _currentPage;
        // Force UI refresh
        homeVm.RefreshPaginationDisplay();
    }

    private void MangaContextMenu_Opened(object? sender, RoutedEventArgs e)
    {
        if (sender is not ContextMenu contextMenu)
            return;

        // The menu's own DataContext is tried first. Its placement target's DataContext is the
        // fallback.
        if (contextMenu.DataContext is not ViewModels.MangaCardViewModel vm)
        {
            vm = (contextMenu.PlacementTarget as Control)?.DataContext as ViewModels.MangaCardViewModel;
            if (vm == null)
                return;
        }

        // Check Append availability
        var appendMenu = contextMenu.Items.OfType<MenuItem>().FirstOrDefault(item => item.Name == "AppendMenuItem");
        if (appendMenu != null)
        {
            // The Append entry is re-checked each time the menu opens, so its enabled state
            // follows the current library state instead of the state when the card was built.
            bool canAppend = _libraryService.CanAppendChapters(vm.Manga);
            appendMenu.IsEnabled = canAppend;
        }
    }

    private partial class LibraryItemTemplateBuilder
    {
        /// <summary>
        /// Builds one card per library item in code. The HomeView comes from the root object
        /// provider so context-menu handling can be routed back to the view that owns the library
        /// service.
        /// </summary>
        public static object Build(IServiceProvider serviceProvider)
        {
            // When no provider or root is available, root stays null and the menu opens without
            // the Append check.
            var root = (serviceProvider?.GetService(typeof(IRootObjectProvider)) as IRootObjectProvider)?.RootObject as HomeView;
            var nameScope = new NameScope();

            var cardPanel = new StackPanel
            {
                Name = "MangaCardPanel",
                Margin = new Thickness(0, 0, 12, 12),
                MaxWidth = 138
            };
            // Each card gets its own name scope, so the fixed names registered below do not clash
            // between cards.
            NameScope.SetNameScope(cardPanel, nameScope);
            nameScope.Register("MangaCardPanel", cardPanel);
            // An empty Binding passes the item itself, here the card view model, into Tag.
            cardPanel.Bind(Control.TagProperty, new Binding());

            var cardButton = new Button
            {
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(0),
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            // The open command lives on the list's DataContext, not the card's, so it is found
            // through the ancestor ItemsControl. The card item is passed as the parameter.
            cardButton.Bind(Button.CommandProperty, new Binding("DataContext.OpenMangaCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
            });
            cardButton.Bind(Button.CommandParameterProperty, new Binding());
            cardPanel.Children.Add(cardButton);

            // Card context menu
            var contextMenu = new ContextMenu { Placement = PlacementMode.Bottom };
            // With no root the Opened handler is not attached, and Append then stays enabled
            // without any check.
            if (root != null)
                contextMenu.Opened += root.MangaContextMenu_Opened;

            var updateMenuItem = new MenuItem { Header = "Check for Updates", Name = "UpdateMenuItem" };
            nameScope.Register("UpdateMenuItem", updateMenuItem);
            // MangaContextMenu_Opened looks up this item by the name "AppendMenuItem", so the name
            // must stay in step with that lookup.
            var appendMenuItem = new MenuItem { Header = "Append", Name = "AppendMenuItem" };
            nameScope.Register("AppendMenuItem", appendMenuItem);
            var deleteMenuItem = new MenuItem { Header = "Delete" };
            deleteMenuItem.Classes.Add("danger");

            contextMenu.Items.Add(updateMenuItem);
            contextMenu.Items.Add(new MenuItem { Header = "Move to Folder" });
            contextMenu.Items.Add(appendMenuItem);
            contextMenu.Items.Add(new Separator());
            contextMenu.Items.Add(deleteMenuItem);
            cardButton.ContextMenu = contextMenu;

            var cardContent = new StackPanel { Width = 138 };
            cardButton.Content = cardContent;

            // Cover
            var coverBorder = new Border
            {
                CornerRadius = new CornerRadius(12),
                ClipToBounds = true,
                Height = 190,
                BorderBrush = Brush.Parse("#0FFFFFFF"),
                BorderThickness = new Thickness(1),
                BoxShadow = BoxShadows.Parse("0 12 24 0 #66000000")
            };
            cardContent.Children.Add(coverBorder);

            var coverPanel = new Panel();
            coverBorder.Child = coverPanel;

            var placeholder = new Border
            {
                Background = new LinearGradientBrush
                {
                    StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                    EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                    GradientStops =
                    {
                        new GradientStop(Color.Parse("#FF181A24"), 0),
                        new GradientStop(Color.Parse("#FF090A0F"), 1)
                    }
                }
            };
            coverPanel.Children.Add(placeholder);

            // Added after the placeholder so it draws on top of it. Until CoverImage is set, the
            // gradient shows through.
            var coverImage = new Image { Stretch = Stretch.UniformToFill };
            coverImage.Bind(Image.SourceProperty, new Binding("CoverImage"));
            coverPanel.Children.Add(coverImage);

            // Source badge (top right)
            var badgeBorder = new Border
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 6, 6, 0),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(5, 2, 5, 2),
                Background = Brush.Parse("#CC13151F"),
                BorderBrush = Brush.Parse("#30FFFFFF"),
                BorderThickness = new Thickness(0.5)
            };
            // The badge is shown only when HasSourceLabel is true, so cards without a source have
            // no empty pill.
            badgeBorder.Bind(Visual.IsVisibleProperty, new Binding("HasSourceLabel"));
            coverPanel.Children.Add(badgeBorder);

            var badgeText = new TextBlock
            {
                FontSize = 7.5,
                Foreground = Brush.Parse("#FF4EC5E6")
            };
            badgeText.Bind(TextBlock.TextProperty, new Binding("SourceLabel"));
            badgeText.Bind(TextBlock.FontFamilyProperty, new DynamicResourceExtension("MonoFont"));
            badgeBorder.Child = badgeText;

            // Status strip (bottom)
            var statusBorder = new Border
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Bottom,
                Padding = new Thickness(8, 5, 8, 5),
                Background = Brush.Parse("#E60F111A"),
                BorderThickness = new Thickness(0, 1, 0, 0)
            };
            statusBorder.Bind(Visual.IsVisibleProperty, new Binding("HasStatus"));
            statusBorder.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("AccentBrush"));
            coverPanel.Children.Add(statusBorder);

            var statusText = new TextBlock
            {
                FontSize = 9,
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            statusText.Bind(TextBlock.TextProperty, new Binding("StatusText"));
            statusText.Bind(TextBlock.FontFamilyProperty, new DynamicResourceExtension("MonoFont"));
            statusText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("AccentBrush"));
            statusBorder.Child = statusText;

            // Title
            var titleText = new TextBlock
            {
                FontWeight = FontWeight.Medium,
                FontSize = 12,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxLines = 2,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(2, 8, 2, 0)
            };
            titleText.Classes.Add("body");
            titleText.Bind(TextBlock.TextProperty, new Binding("Title"));
            titleText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("InkBrush"));
            cardContent.Children.Add(titleText);

            // Chapter count
            var chaptersText = new TextBlock
            {
                FontSize = 10,
                Margin = new Thickness(2, 0, 2, 0)
            };
            chaptersText.Classes.Add("mono");
            // A MultiBinding is used so StringFormat can put the count into the text, for example
            // 12 becomes "12 chapters".
            chaptersText.Bind(TextBlock.TextProperty, new MultiBinding
            {
                StringFormat = "{0} chapters",
                Bindings = { new Binding("ChapterCount") }
            });
            cardContent.Children.Add(chaptersText);

            return cardPanel;
        }
    }
}
