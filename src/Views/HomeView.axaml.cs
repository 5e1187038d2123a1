using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using Tanuki.ViewModels;

namespace Tanuki.Views;

public partial class HomeView : UserControl
{
    // ---- Drag state: a folder row or a library card, pressed, moved and released ----
    private Point _pressPos;
    private FolderViewModel? _pressedFolder;
    private bool _folderDragging;
    private Control? _folderDragSource;
    private Border? _folderGhost;
    private Button? _highlightedFolderRow;
    private bool _folderDropAtEnd;
    private bool _folderReflowSettling;
    private readonly List<Control> _shiftedFolders = new();
    private Border? _folderDropGlow;
    private bool _folderGlowVisible;
    private int _folderGlowGen; // a hide or a newer glow stops an in-flight grow-in
    private readonly HashSet<MenuItem> _recolorWired = new();
    private LibraryItem? _pressedManga;
    private StackPanel? _mangaDragSource;
    private bool _mangaDragging;
    private Border? _mangaGhost;
    private Button? _highlightedFolder; // the folder row a dragged card is over

    // ---- Library context menu -------------------------------------------
    // Each library card supplies its LibraryItem as the menu's DataContext,
    // so the per-library actions (Check for Updates, Delete, Move to Folder)
    // act on that card instead of whatever was clicked last.
    // Locate the library card under a visual: the manga's LibraryItem and its
    // cover panel (the drag source), walking up the visual tree.
    private static (LibraryItem? item, StackPanel? panel) FindMangaItemAndPanel(Visual v)
    {
        for (Visual? x = v; x != null; x = x.GetVisualParent())
            if (x is StackPanel panel && panel.Name == "MangaCardPanel" && panel.Tag is LibraryItem item)
                return (item, panel);
        return (null, null);
    }

    // Remove the highlight from the previously-targeted Move-to-Folder item.
    // Nothing is highlighted at rest, so the menu shows no persistent selection.
    private void ClearFolderHighlight()
    {
        if (_highlightedFolder is null) return;
        _highlightedFolder.BorderBrush = new SolidColorBrush(Colors.Transparent);
        _highlightedFolder.Background = new SolidColorBrush(Colors.Transparent);
        _highlightedFolder = null;
    }

    // Locate the FolderViewModel under a visual, walking up the visual tree.
    private static FolderViewModel? FindFolder(Visual v)
    {
        for (Visual? x = v; x != null; x = x.GetVisualParent())
            if ((x as StyledElement)?.DataContext is FolderViewModel folder)
                return folder;
        return null;
    }

    // ---- Folder rows: drag-to-reorder, drop-glow, and recolour ----------

    // The named FolderButton above a visual, walking up the visual tree.
    private static Button? FindFolderButton(Visual? v)
    {
        for (Visual? x = v; x != null; x = x.GetVisualParent())
            if (x is Button b && b.Name == "FolderButton")
                return b;
        return null;
    }

    // Whether a visual sits inside a control with the given name.
    private static bool IsWithin(Visual v, string name)
    {
        for (Visual? x = v; x != null; x = x.GetVisualParent())
            if (x is Control c && c.Name == name)
                return true;
        return false;
    }

    // The named FolderColorSwatch above a visual, walking up the visual tree.
    private static Button? FindSwatch(Visual v)
    {
        for (Visual? x = v; x != null; x = x.GetVisualParent())
            if (x is Button b && b.Name == "FolderColorSwatch")
                return b;
        return null;
    }

    // The folder swatches inside this view (the color pickers' anchors).
    private IEnumerable<Button> FolderColorSwatches()
    {
        return this.GetVisualDescendants().OfType<Button>().Where(b => b.Name == "FolderColorSwatch");
    }

    // Continue a folder-row drag: once the pointer has moved far enough,
    // start the drag and its ghost, then glow the drop target. For the last
    // folder, the bottom ~half of its row is a DISTINCT target (drop at the
    // very end).
    private void OnFolderPointerMoved(PointerEventArgs e)
    {
        // The left button can be released without a release event reaching this view, for example
        // outside the window. Treat that as the end of the drag: release capture and reset.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            e.Pointer.Capture(null);
            ResetDrag();
            return;
        }
        var p = e.GetPosition(this);
        if (!_folderDragging)
        {
            // A press becomes a drag only after moving 8 px or more on either axis. Anything
            // smaller stays a plain click on the folder.
            if (System.Math.Abs(p.X - _pressPos.X) < 8 && System.Math.Abs(p.Y - _pressPos.Y) < 8) return;
            _folderDragging = true;
            // Capture keeps move events coming to this view after the pointer leaves the source
            // row.
            e.Pointer.Capture(this);
            Cursor = new Cursor(StandardCursorType.Hand);
            StartFolderGhost(p);
        }
        if (_folderGhost is not null)
        {   // Follow the cursor, centred horizontally.
            // The ghost is 260 wide, so this matches the 130 offset used when it was created. The
            // top sits 16 above the pointer.
            Canvas.SetLeft(_folderGhost, p.X - _folderGhost.Width / 2);
            Canvas.SetTop(_folderGhost, p.Y - 16);
        }

        // Find the folder row under the pointer. The source row is only
        // hidden, so hit-testing still reports it — skip it, or the
        // glow would land on the dragged folder.
        var row = FindFolderButton(this.InputHitTest(p) as Visual);
        var rowFolder = (row as Control)?.Tag as FolderViewModel;
        if (rowFolder is not null && rowFolder == _pressedFolder) row = null;

        // Per-row drop mode: the last row's bottom ~half drops at the end.
        bool atEnd = false;
        var targetFolder = row?.Tag as FolderViewModel;
        // Only the last folder's lower half counts as a drop at the end. Every other row drops
        // above itself.
        if (targetFolder is not null && DataContext is HomeViewModel hvm
            && hvm.FolderList.Count > 0
            && ReferenceEquals(hvm.FolderList[^1], targetFolder)
            && IsLowerHalfFolder(p, row!))
            atEnd = true;

        // Rebuild only when the target row or the drop mode changes. Calling ShowFolderGlow on
        // every move would restart nothing, but HideFolderGlow would cancel the grow-in animation
        // each time.
        if (row != _highlightedFolderRow || atEnd != _folderDropAtEnd)
        {
            HideFolderGlow();
            // These are stored even while the reflow is settling. ApplyFolderPickupReflow reads
            // them afterwards to show the glow it suppressed.
            _highlightedFolderRow = row;
            _folderDropAtEnd = atEnd;
            if (row is not null && !_folderReflowSettling)
                ShowFolderGlow(row, atEnd);
        }
    }

    // For the last folder, is the pointer in the bottom ~half of its row?
    private bool IsLowerHalfFolder(Point pos, Button row)
    {
        var top = row.TranslatePoint(new Point(0, 0), this);
        if (top is null) return false;
        // Example: a row whose top is at Y 100 with height 40 counts as lower half when Y is
        // greater than 120.
        return pos.Y > top.Value.Y + row.Bounds.Height / 2;
    }

    private void StartFolderGhost(Point pos)
    {
        if (_pressedFolder is null) return;
        // Opacity 0 hides the row but keeps its layout slot and hit-testing. That is why hit tests
        // can still return it.
        if (_folderDragSource is not null) _folderDragSource.Opacity = 0;
        // This is async void, so it runs until its first await and then returns. The slide
        // continues while the ghost is built.
        ApplyFolderPickupReflow();   // siblings close the gap at the origin immediately
        var overlay = this.FindControl<Canvas>("DragOverlay");
        if (overlay is null) return;
        var dot = new Ellipse { Width = 12, Height = 12, VerticalAlignment = VerticalAlignment.Center,
            Fill = new SolidColorBrush(Color.Parse(_pressedFolder.Color)) };
        var label = new TextBlock { Text = _pressedFolder.Name, FontSize = 12, FontWeight = FontWeight.Medium, Foreground = Brushes.White,
            VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, MaxLines = 1 };
        _folderGhost = new Border { Width = 260, Opacity = 0.85, CornerRadius = new CornerRadius(10),
            ClipToBounds = true, IsHitTestVisible = false, Padding = new Thickness(12, 8),
            BoxShadow = BoxShadows.Parse("0 8 24 #AA000000"),
            Background = new SolidColorBrush(Color.Parse("#14151c")),
            BorderBrush = new SolidColorBrush(Color.Parse("#404ec5e6")),
            BorderThickness = new Thickness(1),
            Child = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children = { dot, label } } };
        Canvas.SetLeft(_folderGhost, pos.X - 130);
        Canvas.SetTop(_folderGhost, pos.Y - 16);
        overlay.Children.Add(_folderGhost);
    }

    // Remove the ghost and restore the dragged row's opacity.
    private void RemoveFolderGhost()
    {
        if (_folderGhost is not null)
        {
            this.FindControl<Canvas>("DragOverlay")?.Children.Remove(_folderGhost);
            _folderGhost = null;
        }
        if (_folderDragSource is not null)
        {
            _folderDragSource.Opacity = 1;
            _folderDragSource = null;
        }
    }

    // Close the gap the dragged folder left: every row below it slides up
    // one slot. While the slide runs no drop glow is shown; once it settles,
    // the glow appears on whatever row is targeted by then.
    private async void ApplyFolderPickupReflow()
    {
        // Set before any check so glow requests arriving in the meantime are held back until the
        // flag clears.
        _folderReflowSettling = true;

        if (DataContext is not HomeViewModel vm || _pressedFolder is null)
        {
            _folderReflowSettling = false;
            return;
        }

        var rows = FolderContainers();
        // The position in FolderList is used as an index into the row containers, so both must
        // share one order.
        var ri = vm.FolderList.IndexOf(_pressedFolder);
        // If the folder is missing or has no matching container, there is nothing to shift.
        if (ri < 0 || ri >= rows.Count) { _folderReflowSettling = false; return; }

        var moves = new List<Task>();
        for (int i = ri + 1; i < rows.Count; i++)
        {
            // Each row below the dragged one slides to the slot of the row above it. Example: rows
            // at Y 0, 40 and 80 with the first one dragged; the other two each move by -40.
            var above = rows[i - 1].Bounds.Position;
            var pos = rows[i].Bounds.Position;
            // Recorded so ClearFolderReflow can clear their RenderTransform later.
            _shiftedFolders.Add(rows[i]);
            moves.Add(SlideToAsync(rows[i], above.X - pos.X, above.Y - pos.Y));
        }
        if (moves.Count > 0) await Task.WhenAll(moves);

        _folderReflowSettling = false;

        // The pointer may have picked a target during the slide. Show its glow now, using the mode
        // stored then.
        if (_folderDragging && _highlightedFolderRow is not null)
            ShowFolderGlow(_highlightedFolderRow, _folderDropAtEnd);
    }

    // The folder row containers: the children of the panel that hosts the
    // folder buttons.
    private List<Control> FolderContainers()
    {
        var first = this.GetVisualDescendants().OfType<Button>().FirstOrDefault(b => b.Name == "FolderButton");
        // The host is taken as the grandparent of the first FolderButton. This assumes each button
        // sits in one wrapper directly under the host panel.
        var host = first?.GetVisualParent()?.GetVisualParent() as Panel;
        if (host is null) return new List<Control>();
        return host.Children.OfType<Control>().ToList();
    }

    // Return the shifted rows to their slots.
    private void ClearFolderReflow()
    {
        foreach (var row in _shiftedFolders)
            row.RenderTransform = null;
        _shiftedFolders.Clear();
    }

    // Park the drop bar on the targeted row's top edge (or its bottom edge
    // for a drop at the end); the first show of a session animates in.
    private void ShowFolderGlow(Button targetRow, bool bottomEdge)
    {
        var overlay = this.FindControl<Canvas>("DragOverlay");
        if (overlay is null) return;

        var top = targetRow.TranslatePoint(new Point(0, 0), overlay);
        if (top is null) return;
        if (_folderDropGlow is null)
        {
            _folderDropGlow = new Border { Height = 4, CornerRadius = new CornerRadius(2), IsHitTestVisible = false };
            overlay.Children.Add(_folderDropGlow);
        }
        _folderDropGlow.Background = new SolidColorBrush(DropBarColor());
        _folderDropGlow.BoxShadow = BoxShadows.Parse(DropGlowShadow(16, 4, 153));
        bool firstShow = !_folderGlowVisible;
        // The bar is 4 high and offset by 2, so it is centred on the edge. Example: top edge at Y
        // 100 puts the bar at 98–102. Bottom edge of a 40-high row puts it at 138–142.
        double rowY = bottomEdge ? top.Value.Y + targetRow.Bounds.Height - 2 : top.Value.Y - 2;
        // Inset 2 on each side, never narrower than 40.
        _folderDropGlow.Width = System.Math.Max(40, targetRow.Bounds.Width - 4);
        Canvas.SetLeft(_folderDropGlow, top.Value.X + 2);
        Canvas.SetTop(_folderDropGlow, rowY);

        _folderDropGlow.IsVisible = true;
        _folderGlowVisible = true;
        if (firstShow)
            AnimateFolderGlowIn();
    }

    private void HideFolderGlow()
    {
        // Bumping the generation stops any grow-in animation still running.
        _folderGlowGen++;
        _folderGlowVisible = false;
        if (_folderDropGlow is not null)
            _folderDropGlow.IsVisible = false;
    }

    // Grow the bar out from its centre with a soft accent glow that tightens
    // as it settles. The opacity fades in quicker than the width; a newer
    // glow or a hide supersedes an in-flight one via _folderGlowGen.
    private async void AnimateFolderGlowIn()
    {
        if (_folderDropGlow is null) return;
        var scale = new ScaleTransform(0, 1);
        _folderDropGlow.RenderTransform = scale;
        _folderDropGlow.RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative);
        // A hide, or a newer animation, increments _folderGlowGen, and this loop then exits on its
        // next step.
        int gen = ++_folderGlowGen;
        for (int step = 1; step <= 16; step++)
        {
            if (gen != _folderGlowGen || _folderDropGlow is null) return;
            // 16 steps of about 15 ms each. Opacity reaches 1 at step 10 (t = 0.625). Blur shrinks
            // from about 25 to 8, and spread from about 8 to 3.
            double t = step / 16.0;
            scale.ScaleX = EaseOutBack(t);
            _folderDropGlow.Opacity = System.Math.Min(1, t * 1.6);
            double blur = 8 + 18 * (1 - t);
            double spread = 3 + 5 * (1 - t);
            _folderDropGlow.BoxShadow = BoxShadows.Parse(DropGlowShadow(blur, spread, 153));
            await Task.Delay(15);
        }
        // The resting values are applied only if this animation was not superseded.
        if (gen == _folderGlowGen && _folderDropGlow is not null)
        {
            scale.ScaleX = 1;
            _folderDropGlow.Opacity = 1;
            _folderDropGlow.BoxShadow = BoxShadows.Parse(DropGlowShadow(10, 3, 153));
        }
    }

    private void MangaContextMenu_Opened(object? sender, RoutedEventArgs e)
    {
        if (sender is not ContextMenu menu) return;
        if (DataContext is not HomeViewModel vm) return;
        // The menu's DataContext is the card's LibraryItem. Storing it in the view model lets the
        // click handlers, which read ContextMenuItem, act on this card.
        var item = menu.DataContext as LibraryItem;
        if (item is not null)
            vm.SetContextItemCommand.Execute(item);

        // Items are matched by header text, so a changed header in the markup leaves that item
        // unwired.
        foreach (var menuItem in menu.Items.OfType<MenuItem>())
        {
            var header = menuItem.Header?.ToString();
            if (header == "Move to Folder")
            {
                // The submenu is rebuilt on every open, so folders added or renamed since the last
                // open appear.
                menuItem.Items.Clear();
                foreach (var folder in vm.FolderList)
                {
                    var folderItem = new MenuItem { Header = folder.Name };
                    var target = folder;
                    folderItem.Click += (_, _) => vm.MoveMangaToFolderCommand.Execute(target);
                    menuItem.Items.Add(folderItem);
                }
            }
            else if (header == "Check for Updates")
            {
                // Remove before add, so opening the menu repeatedly never stacks handlers.
                menuItem.Click -= UpdateMenuItem_Click;
                menuItem.Click += UpdateMenuItem_Click;
                // Only a title whose SourceId is "local" disables this item.
                menuItem.IsEnabled = item?.SourceId != "local";
            }
            else if (header == "Append")
            {
                menuItem.Click -= AppendMenuItem_Click;
                menuItem.Click += AppendMenuItem_Click;
            }
            else if (header == "Delete")
            {
                // Delete takes the item directly rather than reading ContextMenuItem.
                menuItem.Command = vm.RemoveMangaCommand;
                menuItem.CommandParameter = item;
            }
        }
    }

    private async void ImportFilesButton_Click(object? sender, RoutedEventArgs e)
    {
        var files = await PickFilesAsync("Select files to import");
        if (files is null || files.Count == 0) return;
        if (DataContext is HomeViewModel vm)
            await vm.ImportFilesAsync(files);
    }

    private async void ImportButton_Click(object? sender, RoutedEventArgs e)
    {
        var folder = await PickFolderAsync("Select manga folder to import");
        if (folder is null) return;
        if (DataContext is HomeViewModel vm)
            await vm.ImportMangaAsync(folder);
    }

    private async void UpdateMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not HomeViewModel vm) return;
        if (vm.ContextMenuItem is null) return;
        await vm.CheckForUpdatesAsync(vm.ContextMenuItem);
    }

    private async void AppendMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not HomeViewModel vm) return;
        if (vm.ContextMenuItem is null) return;
        var folder = await PickFolderAsync("Select folder to append");
        if (folder is null) return;
        await vm.AppendToMangaAsync(vm.ContextMenuItem, folder);
    }

    // Let the user pick one or more files; returns their local paths, or
    // null when nothing usable was chosen.
    private static async Task<IReadOnlyList<string>?> PickFilesAsync(string title)
    {
        if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop) return null;
        var window = desktop.MainWindow;
        if (window is null) return null;
        var storage = window.StorageProvider;
        var options = new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = true,
            FileTypeFilter =
            [
                new FilePickerFileType("All Files") { Patterns = ["*"] },
                new FilePickerFileType("Comics & Manga") { Patterns = ["*.cbz", "*.zip", "*.cbr"] },
                new FilePickerFileType("Books & Documents") { Patterns = ["*.epub", "*.pdf"] },
                new FilePickerFileType("Images") { Patterns = ["*.jpg", "*.jpeg", "*.png", "*.gif", "*.webp"] },
            ],
        };
        var files = await storage.OpenFilePickerAsync(options);
        // A cancelled picker returns an empty list.
        if (files.Count == 0) return null;
        var paths = new List<string>();
        foreach (var file in files)
        {
            // TryGetLocalPath returns null for entries without a file-system path; those are
            // dropped.
            var path = file.TryGetLocalPath();
            if (path is not null) paths.Add(path);
        }
        return paths.Count > 0 ? paths : null;
    }

    // Let the user pick a single folder; returns its local path or null.
    private static async Task<string?> PickFolderAsync(string title)
    {
        if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop) return null;
        var window = desktop.MainWindow;
        if (window is null) return null;
        var storage = window.StorageProvider;
        var options = new FolderPickerOpenOptions { Title = title, AllowMultiple = false };
        var folders = await storage.OpenFolderPickerAsync(options);
        // Only the first folder is used. The result is null if it has no local path.
        return folders.Count > 0 ? folders[0].TryGetLocalPath() : null;
    }

    private void FolderContextMenu_Opened(object? sender, RoutedEventArgs e)
    {
        if (sender is not ContextMenu menu) return;
        if (DataContext is not HomeViewModel vm) return;
        if (menu.DataContext is not FolderViewModel folder) return;

        foreach (var menuItem in menu.Items.OfType<MenuItem>())
        {
            switch (menuItem.Header?.ToString())
            {
                case "Rename":
                    menuItem.Command = vm.RenameFolderCommand;
                    menuItem.CommandParameter = folder;
                    break;
                case "Recolor…":
                    // CommandParameter only carries the folder for RecolorMenuItem_Click; no
                    // command is set.
                    menuItem.CommandParameter = folder;
                    // HashSet.Add returns false for a menu item already wired, so the handler is
                    // attached once per item.
                    if (_recolorWired.Add(menuItem))
                        menuItem.Click += RecolorMenuItem_Click;
                    break;
                case "Delete":
                    menuItem.Command = vm.DeleteFolderCommand;
                    menuItem.CommandParameter = folder;
                    break;
            }
        }
    }

    private void RecolorMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is MenuItem menuItem && menuItem.CommandParameter is FolderViewModel folder)
            OpenFolderColorPicker(folder);
    }

    // Open the color picker flyout anchored on the folder's swatch.
    private void OpenFolderColorPicker(FolderViewModel folder)
    {
        var swatch = this.GetVisualDescendants().OfType<Button>()
            .FirstOrDefault(b => b.Name == "FolderColorSwatch" && b.DataContext == folder);
        swatch?.Flyout?.ShowAt(swatch);
    }

    // ---- Drag wiring (the raw press/move/release drag of ExtensionCatalogView) ----

    private void OnPress(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed || e.Source is not Visual v) return;
        _pressPos = e.GetPosition(this);
        // The swatch opens the colour picker and the rename box takes text: neither starts a drag.
        if (FindFolderButton(v) is { Tag: FolderViewModel folder } row)
        {
            if (FindSwatch(v) is null && !folder.IsEditing) (_pressedFolder, _folderDragSource) = (folder, row);
        }
        else (_pressedManga, _mangaDragSource) = FindMangaItemAndPanel(v);
    }

    private void OnMove(object? sender, PointerEventArgs e)
    {
        if (_pressedFolder is not null) OnFolderPointerMoved(e);
        else if (_pressedManga is not null) OnMangaPointerMoved(e);
    }

    // A card drag: past 8 px its cover follows the pointer, and the folder row under it lights up.
    private void OnMangaPointerMoved(PointerEventArgs e)
    {
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) { e.Pointer.Capture(null); ResetDrag(); return; }
        var p = e.GetPosition(this);
        if (_mangaGhost is null)
        {
            if (System.Math.Abs(p.X - _pressPos.X) < 8 && System.Math.Abs(p.Y - _pressPos.Y) < 8) return;
            _mangaDragging = true;
            e.Pointer.Capture(this);
            Cursor = new Cursor(StandardCursorType.Hand);
            if (_mangaDragSource is not null) _mangaDragSource.Opacity = 0;
            _mangaGhost = new Border { Width = 138, Height = 190, Opacity = 0.85, CornerRadius = new CornerRadius(12),
                ClipToBounds = true, IsHitTestVisible = false, BoxShadow = BoxShadows.Parse("0 8 24 #AA000000"),
                Background = new SolidColorBrush(Color.Parse("#14151c")),
                Child = new Image { Source = _pressedManga?.CoverBitmap, Stretch = Stretch.UniformToFill } };
            this.FindControl<Canvas>("DragOverlay")?.Children.Add(_mangaGhost);
        }
        Canvas.SetLeft(_mangaGhost, p.X - 69);
        Canvas.SetTop(_mangaGhost, p.Y - 95);
        var row = FindFolderButton(this.InputHitTest(p) as Visual);
        if (row == _highlightedFolder) return;
        ClearFolderHighlight();
        if (row is null) return;
        row.BorderBrush = new SolidColorBrush(DropBarColor());
        row.Background = new SolidColorBrush(DropBarColor(), 0.15);
        _highlightedFolder = row;
    }

    // A folder drops above the glowing row (below the last one); a card drops into the lit folder,
    // before the card under it, or at the end on the grid's free space.
    private void OnRelease(object? sender, PointerReleasedEventArgs e)
    {
        if (DataContext is HomeViewModel vm && (_folderDragging || _mangaDragging))
        {
            e.Pointer.Capture(null);
            var hit = this.InputHitTest(e.GetPosition(this)) as Visual;
            if (_pressedFolder is not null && _highlightedFolderRow?.Tag is FolderViewModel target)
                vm.ReorderFolder(_pressedFolder, target, _folderDropAtEnd);
            else if (_pressedManga is not null && _highlightedFolder?.Tag is FolderViewModel folder)
            {
                vm.SetContextItemCommand.Execute(_pressedManga);
                vm.MoveMangaToFolderCommand.Execute(folder);
            }
            else if (_pressedManga is not null && hit is not null && FindMangaItemAndPanel(hit).item is { } other)
                vm.ReorderManga(_pressedManga, other);
            else if (_pressedManga is not null && hit is not null && IsWithin(hit, "LibraryScroll"))
                vm.MoveMangaToEnd(_pressedManga);
        }
        ResetDrag();
    }

    // End any drag: ghosts gone, rows and cards back in place, nothing highlighted.
    private void ResetDrag()
    {
        HideFolderGlow();
        RemoveFolderGhost();
        ClearFolderReflow();
        ClearFolderHighlight();
        if (_mangaGhost is not null) this.FindControl<Canvas>("DragOverlay")?.Children.Remove(_mangaGhost);
        if (_mangaDragSource is not null) _mangaDragSource.Opacity = 1;
        (_mangaGhost, _mangaDragSource, _pressedManga, _mangaDragging) = (null, null, null, false);
        (_highlightedFolderRow, _folderDropAtEnd, _pressedFolder, _folderDragging) = (null, false, null, false);
        Cursor = Cursor.Default;
    }

    // Slide a row by (dx, dy) from its slot, easing in with a slight overshoot.
    private static async Task SlideToAsync(Control row, double dx, double dy)
    {
        var t = new TranslateTransform();
        row.RenderTransform = t;
        for (int step = 1; step <= 12; step++)
        {
            double k = EaseOutBack(step / 12.0);
            (t.X, t.Y) = (dx * k, dy * k);
            await Task.Delay(15);
        }
    }

    // The drop bar's colour: the theme's DropBarColor (ThemeService writes a Color), else the accent.
    private static Color DropBarColor() =>
        Application.Current?.TryFindResource("DropBarColor", out var v) == true && v is Color c ? c : Color.Parse("#4ec5e6");

    // The drop bar's glow in its colour, e.g. (16, 4, 153) gives "0 0 16 4 #994ec5e6".
    private static string DropGlowShadow(double blur, double spread, int alpha)
    {
        var c = DropBarColor();
        return string.Create(CultureInfo.InvariantCulture, $"0 0 {blur:0.#} {spread:0.#} #{alpha:X2}{c.R:X2}{c.G:X2}{c.B:X2}");
    }

    // The back-ease overshoot curve the extension rows slide with.
    private static double EaseOutBack(double t) => ExtensionCatalogView.EaseOutBack(t);

    // Report the cards in view (150 x 295 slots, 22 px side margins) so the view model loads the
    // covers near them and releases the far ones.
    private void LibraryScroll_ScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        if (sender is not ScrollViewer sv || DataContext is not HomeViewModel vm) return;
        int cols = System.Math.Max(1, (int)((sv.Viewport.Width - 44) / 150));
        vm.UpdateVisibleRange((int)(sv.Offset.Y / 295) * cols, ((int)((sv.Offset.Y + sv.Viewport.Height) / 295) + 1) * cols - 1);
    }
}
