using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Tanuki.ViewModels;

namespace Tanuki.Views;

public partial class ReaderView : UserControl
{
    private ReaderViewModel? _vm;
    // Set when LongStrip is entered: the strip goes back to the saved offset (or the current page)
    // once the pages above it have loaded, and only then reports its own scrolling.
    private bool _restorePending;

    public ReaderView()
    {
        InitializeComponent();
        KeyDown += OnKeyDown;
        Paged.PointerPressed += OnPagedPressed;
        Paged.PointerWheelChanged += (_, e) =>
        {
            if (e.Delta.Y < 0) _vm?.NextPageCommand.Execute(null);
            else if (e.Delta.Y > 0) _vm?.PreviousPageCommand.Execute(null);
        };
        Strip.ScrollChanged += (_, _) => OnStripScrolled();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (_vm is not null) _vm.PropertyChanged -= OnVmChanged;
        _vm = DataContext as ReaderViewModel;
        if (_vm is not null) _vm.PropertyChanged += OnVmChanged;
    }

    private void OnVmChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_vm is null) return;
        switch (e.PropertyName)
        {
            case nameof(ReaderViewModel.IsOpen) when _vm.IsOpen:
                Dispatcher.UIThread.Post(() => Focus());
                break;
            case nameof(ReaderViewModel.IsStrip) when _vm.IsStrip:
                _restorePending = true;
                Dispatcher.UIThread.Post(OnStripScrolled, DispatcherPriority.Loaded);
                break;
            case nameof(ReaderViewModel.CurrentSection):
                Book.Offset = default;
                break;
        }
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (_vm is null || !_vm.IsOpen || _vm.IsAudio) return;
        // The focus is on this view, not on the scroll views: Space, the page keys and Up/Down scroll
        // the strip or an EPUB section here; Left and Right turn paged pages and sections.
        var scroll = _vm.IsStrip ? Strip : _vm.IsEpub ? Book : null;
        if (scroll is not null && e.Key is Key.PageDown or Key.Space or Key.Down or Key.PageUp or Key.Up)
        {
            Action step = e.Key switch { Key.PageUp => scroll.PageUp, Key.Up => scroll.LineUp, Key.Down => scroll.LineDown, _ => scroll.PageDown };
            step();
            e.Handled = true;
            return;
        }
        if (_vm.IsStrip) return;
        var paged = _vm.IsPaged;
        if (e.Key is Key.Right || paged && e.Key is Key.PageDown or Key.Space or Key.Down)
            _vm.NextPageCommand.Execute(null);
        else if (e.Key is Key.Left || paged && e.Key is Key.PageUp or Key.Up)
            _vm.PreviousPageCommand.Execute(null);
        else return;
        e.Handled = true;
    }

    private void OnPagedPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.GetPosition(Paged).X < Paged.Bounds.Width / 2) _vm?.PreviousPageCommand.Execute(null);
        else _vm?.NextPageCommand.Execute(null);
    }

    private void OnStripScrolled()
    {
        if (_vm is not { IsStrip: true } vm) return;
        if (_restorePending)
        {
            if (vm.Pages.Take(vm.PageIndex + 1).Any(p => p.IsLoading)) return;
            _restorePending = false;
            var top = StripItems.ContainerFromIndex(vm.PageIndex)?.Bounds.Top ?? 0;
            Strip.Offset = new Vector(0, vm.ScrollOffset > 0 ? vm.ScrollOffset : top);
            return;
        }
        vm.ScrollOffset = Strip.Offset.Y;
        // The page reached is the last one starting above a third of the viewport.
        var y = Strip.Offset.Y + Strip.Viewport.Height / 3;
        var index = 0;
        for (var i = 0; i < vm.Pages.Count; i++)
            if (StripItems.ContainerFromIndex(i) is { } c && c.Bounds.Top <= y) index = i;
        vm.PageIndex = index;
    }
}
