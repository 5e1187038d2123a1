using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System.Globalization;
using Tanuki.ViewModels;

namespace Tanuki.Views;

public partial class ExtensionCatalogView : UserControl
{
    /// <summary>
    /// Drag-and-drop via raw PointerPressed/Moved/Released.
    /// </summary>
    private Point _pressPos;
    private ExtensionItemViewModel? _pressedItem;
    private bool _dragging;

    /// <summary>Highlighted category drop border (swaps the accent on hover).</summary>
    private Border? _highlightedBorder;
    /// <summary>Highlighted extension target row (for between-extension reorder).</summary>
    private Border? _highlightedItem;
    private Border? _ghost;
    private Border? _dragSourceBorder;

    /// <summary>Instagram-style drop glow (horizontal line between rows).</summary>
    private Border? _dropGlow;
    private bool _glowVisible;
    private int _glowGen; // cancels in-flight fade-in animations
    private bool _dropAtEnd;

    public ExtensionCatalogView()
    {
        InitializeComponent();
        // Registered with handledEventsToo so presses, moves and releases still arrive after a
        // child control inside a row has marked them handled.
        AddHandler(PointerPressedEvent, OnPress,
            handledEventsToo: true, routes: Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble);
        AddHandler(PointerMovedEvent, OnMove,
            handledEventsToo: true, routes: Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble);
        AddHandler(PointerReleasedEvent, OnRelease,
            handledEventsToo: true, routes: Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble);
    }

    // ── Press ────────────────────────────────────────────────────────

    private void OnPress(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;

        var item = FindItem(e.Source as Visual);
        if (item == null) return;

        _pressPos = e.GetPosition(this);
        _pressedItem = item;
        _dragging = false;
    }

    // ── Move ─────────────────────────────────────────────────────────

    private void OnMove(object? sender, PointerEventArgs e)
    {
        if (_pressedItem == null) return;
        // The left button is no longer held, so the release was never seen here. Drop all drag
        // state instead of leaving it half-active.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            ResetDrag();
            return;
        }

        var pos = e.GetPosition(this);

        if (!_dragging)
        {
            // A drag starts only once the pointer moves at least 8 px on either axis. A move of
            // (5, 7) stays a click, while (9, 0) starts the drag.
            if (Math.Abs(pos.X - _pressPos.X) < 8 && Math.Abs(pos.Y - _pressPos.Y) < 8) return;

            _dragging = true;
            // Capturing the pointer keeps moves and the release coming to this view after the
            // pointer leaves the row.
            e.Pointer.Capture(this);
            Cursor = new Cursor(StandardCursorType.Hand);
            StartExtGhost(pos);
        }

        if (_ghost != null)
        {
            // The ghost is horizontally centred on the pointer: with Width 320 the left edge sits
            // at pos.X - 160, matching the initial placement in StartExtGhost.
            Canvas.SetLeft(_ghost, pos.X - _ghost.Width / 2);
            Canvas.SetTop(_ghost, pos.Y - 20);
        }

        // Hit-test for drop targets: category borders for group-move,
        // extension rows for within-group reorder.
        var hit = this.InputHitTest(pos) as Visual;

        // ── Category target ──
        var dropBorder = FindDropBorder(hit);
        if (dropBorder != _highlightedBorder)
        {
            // Clear the old highlight before applying the new one so that at most one category
            // border carries the accent.
            ClearHighlight();
            if (dropBorder != null)
            {
                dropBorder.BorderBrush = new SolidColorBrush(Color.Parse("#604ec5e6"), 1);
                dropBorder.Background = new SolidColorBrush(Color.Parse("#104ec5e6"), 1);
            }
            _highlightedBorder = dropBorder;
        }

        // ── Extension-row target (reorder within same category) ──
        var itemBorder = FindItemBorder(hit);
        // The dragged row never targets itself, so hovering it falls through to a category drop.
        if (itemBorder?.Tag is ExtensionItemViewModel targetVm && targetVm == _pressedItem)
            itemBorder = null; // don't target self
        bool dropAtEnd = false;
        if (itemBorder?.Tag is ExtensionItemViewModel tv &&
            DataContext is ExtensionCatalogViewModel vm)
        {
            var group = vm.CategoryGroups.FirstOrDefault(g => g.Extensions.Contains(tv));
            if (group?.Extensions.Count > 0)
            {
                // Drop at very bottom last item → move to end
                var last = group.Extensions[^1];
                // Only the lower half of a group's last row means "move to end". Any other row hit
                // places the glow at the row's top edge, which means "insert before this row".
                if (ReferenceEquals(last, tv) && IsLowerHalf(pos, itemBorder))
                    dropAtEnd = true;
            }
        }

        // Both values are compared, so the glow jumps from top to bottom edge when the pointer
        // crosses the middle of the last row, even though the row hasn't changed.
        if (itemBorder != _highlightedItem || dropAtEnd != _dropAtEnd)
        {
            // ClearItemHighlight hides the glow, so ShowDropGlow sees it as hidden and replays the
            // fade-in for every new target.
            ClearItemHighlight();
            _highlightedItem = itemBorder;
            _dropAtEnd = dropAtEnd;
            if (itemBorder != null)
                ShowDropGlow(itemBorder, dropAtEnd);
        }
    }

    /// <summary>Shows an Instagram-style horizontal glow line between rows.</summary>
    private void ShowDropGlow(Border targetRow, bool bottomEdge)
    {
        var overlay = this.FindControl<Canvas>("ExtDragOverlay");
        if (overlay == null) return;

        var pos = targetRow.TranslatePoint(new Point(0, 0), overlay);
        if (pos == null) return;

        if (_dropGlow == null)
        {
            _dropGlow = new Border
            {
                Height = 4,
                CornerRadius = new CornerRadius(2),
                IsHitTestVisible = false,
                Background = new SolidColorBrush(Color.Parse("#4ec5e6"), 1),
                BoxShadow = BoxShadows.Parse("0 0 16 4 #994ec5e6"),
            };
            overlay.Children.Add(_dropGlow);
        }

        // Animate the fade-in only when the glow line was hidden before
        bool animate = !_glowVisible;

        // The 4 px line is centred on the edge. For a row at Y=100 with height 60, the bottom edge
        // gives 158 and the top edge gives 98.
        double glowY = bottomEdge
            ? pos.Value.Y + targetRow.Bounds.Height - 2
            : pos.Value.Y - 2;
        // Inset 4 px on each side, never narrower than 40. A 320-wide row gives a 312-wide line
        // starting at X+4.
        _dropGlow.Width = Math.Max(40, targetRow.Bounds.Width - 8);
        Canvas.SetLeft(_dropGlow, pos.Value.X + 4);
        Canvas.SetTop(_dropGlow, glowY);
        _dropGlow.IsVisible = true;
        _glowVisible = true;
        if (animate)
            AnimateGlowIn();
    }

    private void HideDropGlow()
    {
        _glowGen++; // cancel any pending fade-in
        _glowVisible = false;
        if (_dropGlow != null)
            _dropGlow.IsVisible = false;
    }

    /// <summary>
    /// Scales the glow line in along the X-axis with an overshoot
    /// (Instagram-style).
    /// </summary>
    private async void AnimateGlowIn()
    {
        if (_dropGlow == null) return;

        // Custom spring/overshoot animation, driving the transform manually.
        var scale = new ScaleTransform(0, 1);
        _dropGlow.RenderTransform = scale;
        _dropGlow.RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative);

        // Any newer call, or HideDropGlow, bumps _glowGen. The loop checks the generation on every
        // step and stops once it no longer matches.
        int gen = ++_glowGen; // new generation — cancels prior fade-ins
        // 16 steps of at least 15 ms each take roughly 240 ms in total.
        const int steps = 16;

        for (int i = 1; i <= steps; i++)
        {
            if (gen != _glowGen || _dropGlow == null) break; // interrupted

            double t = (double)i / steps;
            // Ease-out with slight overshoot (peak ~1.1) settling to 1.0
            scale.ScaleX = EaseOutBack(t);

            // Fade in
            _dropGlow.Opacity = Math.Min(1, t * 1.6);

            // Shrink the glow blur and spread as the line settles
            double glowRadius = 8 + (18 * (1 - t));
            // The fourth BoxShadow value is the spread, easing from about 7.7 down to 3. The blur
            // eases from about 24.9 down to 8.
            double glowOpacity = 3 + (5 * (1 - t));
            _dropGlow.BoxShadow = BoxShadows.Parse(
                $"0 0 {glowRadius.ToString("0.#", CultureInfo.InvariantCulture)} {glowOpacity.ToString("0.#", CultureInfo.InvariantCulture)} #994ec5e6");

            await Task.Delay(15);
        }

        // Settle into the final resting state
        if (gen == _glowGen && _dropGlow != null)
        {
            scale.ScaleX = 1;
            _dropGlow.Opacity = 1;
            _dropGlow.BoxShadow = BoxShadows.Parse("0 0 10 3 #994ec5e6");
        }
    }

    /// <summary>Back-ease overshoot curve: 0→1 with peak ~1.1.</summary>
    internal static double EaseOutBack(double t)
    {
        const double c1 = 1.70158;
        const double c3 = c1 + 1;
        // For t = 0 this gives 0 and for t = 1 it gives 1. The peak is about 1.10 near t = 0.58.
        return 1 + c3 * Math.Pow(t - 1, 3) + c1 * Math.Pow(t - 1, 2);
    }

    /// <summary>Returns true when the pointer is in the bottom half of the row.</summary>
    private bool IsLowerHalf(Point pos, Border row)
    {
        var rowPos = row.TranslatePoint(new Point(0, 0), this);
        if (rowPos == null) return false;
        // Both the pointer and the row's origin are in this control's coordinates.
        return pos.Y > rowPos.Value.Y + row.Bounds.Height / 2;
    }

    // ── Release / Drop ───────────────────────────────────────────────

    private void OnRelease(object? sender, PointerReleasedEventArgs e)
    {
        // Nothing is dropped unless the movement threshold was crossed. A plain click only resets.
        if (_dragging && _pressedItem != null && DataContext is ExtensionCatalogViewModel vm)
        {
            var pos = e.GetPosition(this);
            e.Pointer.Capture(null);

            var hit = this.InputHitTest(pos) as Visual;

            // First: extension-row drop (reorder within category)
            var targetExt = _highlightedItem?.Tag as ExtensionItemViewModel;
            // A highlighted row takes precedence over a category. The last hovered row is used
            // rather than a fresh hit test.
            if (targetExt != null && targetExt != _pressedItem)
            {
                if (_dropAtEnd)
                {
                    // Drop at very bottom → move to end of group
                    var group = vm.CategoryGroups.FirstOrDefault(g => g.Extensions.Contains(targetExt));
                    // If the target no longer belongs to any group, the drop is ignored.
                    if (group != null)
                        vm.ReorderExtensionToEnd(_pressedItem, group);
                }
                else
                {
                    vm.ReorderExtension(_pressedItem, targetExt);
                }
            }
            else
            {
                // Second: category drop (group-move)
                var targetCategory = FindCategory(hit);
                if (targetCategory != null)
                    vm.MoveSourceToCategory(_pressedItem.Entry.Id, targetCategory.Name);
            }
        }

        // Always reset, so a click without a drag still clears _pressedItem.
        ResetDrag();
    }

    // ── Ghost overlay ────────────────────────────────────────────────

    /// <summary>
    /// Semi-transparent card that follows the cursor during drag.
    /// </summary>
    private void StartExtGhost(Point pos)
    {
        if (_pressedItem == null) return;

        // Hide the source row while it is being dragged
        _dragSourceBorder = FindItemBorderByVm(_pressedItem);
        // The row is restored in RemoveExtGhost, which ResetDrag always calls, even if the overlay
        // lookup below fails.
        if (_dragSourceBorder != null) _dragSourceBorder.IsVisible = false;

        var overlay = this.FindControl<Canvas>("ExtDragOverlay");
        if (overlay == null) return;

        // Ghost border
        _ghost = new Border
        {
            Width = 320,
            Opacity = 0.85,
            CornerRadius = new CornerRadius(8),
            ClipToBounds = true,
            IsHitTestVisible = false,
            BoxShadow = global::Avalonia.Media.BoxShadows.Parse("0 8 24 #AA000000"),
            Background = new SolidColorBrush(Color.Parse("#14151c"), 1),
            BorderBrush = new SolidColorBrush(Color.Parse("#404ec5e6"), 1),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(14, 10),
        };

        var sp = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };

        // Icon placeholder
        sp.Children.Add(new Border
        {
            Width = 34, Height = 34,
            CornerRadius = new CornerRadius(8),
            Background = new SolidColorBrush(Color.Parse("#10FFFFFF"), 1),
            Child = new TextBlock
            {
                Text = _pressedItem.Name.Length > 0 ? _pressedItem.Name.Substring(0, 1) : "?",
                FontSize = 14, FontWeight = FontWeight.Bold,
                Foreground = new SolidColorBrush(Color.Parse("#4ec5e6"), 1),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        });

        sp.Children.Add(new StackPanel
        {
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new TextBlock { Text = _pressedItem.Name, FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Brushes.White },
                new TextBlock { Text = _pressedItem.Description, FontSize = 10,
                    Foreground = new SolidColorBrush(Color.Parse("#88FFFFFF"), 1),
                    TextTrimming = TextTrimming.CharacterEllipsis, MaxLines = 1 }
            }
        });

        _ghost.Child = sp;

        // Initial position
        Canvas.SetLeft(_ghost, pos.X - 160);
        Canvas.SetTop(_ghost, pos.Y - 20);
        overlay.Children.Add(_ghost);
    }

    /// <summary>
    /// Removes the drag ghost overlay.
    /// </summary>
    private void RemoveExtGhost()
    {
        if (_ghost != null)
        {
            var overlay = this.FindControl<Canvas>("ExtDragOverlay");
            overlay?.Children.Remove(_ghost);
            _ghost = null;
        }

        // Restore the source row visibility
        if (_dragSourceBorder != null)
        {
            _dragSourceBorder.IsVisible = true;
            _dragSourceBorder = null;
        }
    }

    /// <summary>
    /// Finds the ExtensionDragSource border wrapping a specific ViewModel.
    /// </summary>
    private Border? FindItemBorderByVm(ExtensionItemViewModel vm)
    {
        // Matches the row by reference on Tag, scanning the whole visual tree.
        return this.GetVisualDescendants()
            .OfType<Border>()
            .FirstOrDefault(b => b.Name == "ExtensionDragSource" && b.Tag == vm);
    }

    // ── Reset ────────────────────────────────────────────────────────

    private void ResetDrag()
    {
        ClearHighlight();
        ClearItemHighlight();
        RemoveExtGhost();
        _dropAtEnd = false;
        _pressedItem = null;
        _dragging = false;
        Cursor = Cursor.Default;
    }

    private void ClearItemHighlight()
    {
        HideDropGlow();
        _highlightedItem = null;
    }

    private void ClearHighlight()
    {
        if (_highlightedBorder == null) return;
        // This always resets to these fixed colours, regardless of what the border showed before
        // highlighting.
        _highlightedBorder.BorderBrush = new SolidColorBrush(Color.Parse("#14FFFFFF"), 1);
        _highlightedBorder.Background = new SolidColorBrush(Color.Parse("#06FFFFFF"), 1);
        _highlightedBorder = null;
    }

    // ── Hit-test helpers ─────────────────────────────────────────────

    /// <summary>
    /// Find the ExtensionItemViewModel from a visual event source,
    /// only when it comes from an ExtensionDragSource border.
    /// </summary>
    private static ExtensionItemViewModel? FindItem(Visual? v)
    {
        for (var cur = v; cur != null; cur = cur.GetVisualParent())
        {
            // Stop at any Button — clicking a button must not start a drag
            if (cur is Button) return null;

            // Each template instance has its own name scope, so many rows share this name. The Tag
            // decides which item was hit.
            if (cur is Border b && cur.Name == "ExtensionDragSource")
            {
                if (b.Tag is ExtensionItemViewModel vm) return vm;
            }
        }
        return null;
    }

    /// <summary>Walk up the visual tree to find the ExtensionCategoryGroup DataContext.</summary>
    private static ExtensionCategoryGroup? FindCategory(Visual? v)
    {
        for (var cur = v; cur != null; cur = cur.GetVisualParent())
        {
            if (cur.DataContext is ExtensionCategoryGroup cat)
                return cat;
        }
        return null;
    }

    /// <summary>Find tagged drop target border ancestor.</summary>
    private static Border? FindDropBorder(Visual? v)
    {
        for (var cur = v; cur != null; cur = cur.GetVisualParent())
        {
            if (cur is Border b && cur.Name == "CategoryDropTarget")
                return b;
            // The category body also sets DragDrop.AllowDrop, so hovering anywhere in the body
            // highlights it too.
            if (cur is Border b2 && DragDrop.GetAllowDrop(b2))
                return b2;
        }
        return null;
    }

    /// <summary>
    /// Find the tagged ExtensionDragSource border ancestor (for drop highlight).
    /// </summary>
    private static Border? FindItemBorder(Visual? v)
    {
        for (var cur = v; cur != null; cur = cur.GetVisualParent())
        {
            if (cur is Border b && cur.Name == "ExtensionDragSource" &&
                b.Tag is ExtensionItemViewModel)
                return b;
        }
        return null;
    }

    // ── Text-box enter handlers ──────────────────────────────────

    /// <summary>
    /// Enter in the search box triggers the Search command.
    /// </summary>
    private void SearchBox_KeyDown(object? sender, Avalonia.Input.KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            if (DataContext is ExtensionCatalogViewModel vm)
            {
                vm.SearchCommand.Execute(null);
                e.Handled = true;
            }
        }
    }

    /// <summary>
    /// Enter confirms new category; Escape cancels.
    /// </summary>
    private void NewCategoryTextBox_KeyDown(object? sender, Avalonia.Input.KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            if (DataContext is ExtensionCatalogViewModel vm)
            {
                vm.CommitCreateCategoryCommand.Execute(null);
                e.Handled = true;
            }
        }
        else if (e.Key == Key.Escape)
        {
            if (DataContext is ExtensionCatalogViewModel vm)
            {
                vm.CancelCreateCategoryCommand.Execute(null);
                e.Handled = true;
            }
        }
    }
}
