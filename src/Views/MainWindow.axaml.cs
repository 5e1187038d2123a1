using System;
using System.IO;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Tanuki.Platform;
using Tanuki.Services;
using Tanuki.ViewModels;

namespace Tanuki.Views;

public partial class MainWindow : Window
{
    // The window icon is PNG bytes. On Windows, setting a PNG leaves the
    // title-bar/taskbar icon invisible (only the alt-tab preview showed it),
    // so on Windows the icon is handed to Win32 as a loaded HICON. Other
    // platforms take Avalonia's own WindowIcon.
    private static readonly Uri DefaultIconUri =
        new("avares://Tanuki/Assets/tanuki-icon.png");

    private string _appIconPath;
    private bool _iconPending;
    private nint _smallIcon;
    private nint _bigIcon;

    public MainWindow()
    {
        InitializeComponent();
        KeyDown += OnKeyDown;
        // Arabic lays the window out right to left.
        FlowDirection = Localizer.Instance.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        Localizer.Instance.LanguageChanged += () =>
            FlowDirection = Localizer.Instance.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

        // Close an open reader before the window goes away.
        Closing += (_, _) =>
        {
            if (DataContext is MainWindowViewModel vm && vm.Reader.IsOpen)
                vm.Reader.CloseCommand.Execute(null);
        };

        DataContextChanged += (_, _) =>
        {
            if (DataContext is MainWindowViewModel vm)
            {
                vm.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName == nameof(MainWindowViewModel.AppIconPath))
                        ApplyAppIcon(vm.AppIconPath);
                };
                // Apply at once: PropertyChanged only reports later changes, not the value already
                // loaded.
                ApplyAppIcon(vm.AppIconPath);
            }
        };

        // Re-apply once a handle exists, in case settings loaded before the
        // window was opened (HWND not available then).
        Opened += (_, _) =>
        {
            if (_iconPending)
            {
                // Cleared before retrying. If the handle is still missing, ApplyAppIcon sets the
                // flag again.
                _iconPending = false;
                ApplyAppIcon(_appIconPath);
            }
        };

        Closed += (_, _) =>
        {
            WindowsIcon.Destroy(_smallIcon);
            WindowsIcon.Destroy(_bigIcon);
        };
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    private void ApplyAppIcon(string path)
    {
        // Stored so the Opened handler can retry with the same path when no handle exists yet.
        _appIconPath = path;
        // A null, empty or missing path falls back to the bundled default icon.
        var custom = !string.IsNullOrEmpty(path) && File.Exists(path);

        if (!OperatingSystem.IsWindows())
        {
            // A path that exists but is not a readable image throws, and the window is left
            // without an icon.
            try { Icon = custom ? new WindowIcon(path!) : new WindowIcon(DefaultIconBitmap()); }
            catch { Icon = null; }
            return;
        }

        var hwnd = TryGetPlatformHandle()?.Handle ?? IntPtr.Zero;

        if (hwnd == IntPtr.Zero)
        {
            _iconPending = true;
            return;
        }

        // The native icons below are the only ones the window carries.
        Icon = null;

        // Keep the old handles so they can be released after the replacement is on the window. If
        // Apply throws, the old icons stay on the window and in the fields, for the Closed handler
        // to destroy.
        var previousSmall = _smallIcon;
        var previousBig = _bigIcon;
        try
        {
            if (custom)
            {
                (_smallIcon, _bigIcon) = WindowsIcon.Apply(hwnd, path!);
            }
            else
            {
                using var defaultIcon = DefaultIconBitmap();
                (_smallIcon, _bigIcon) = WindowsIcon.Apply(hwnd, defaultIcon);
            }
        }
        catch
        {
            return;
        }

        // Only once the new icons are on the window: destroying an HICON that
        // is still assigned leaves the window briefly pointing at dead handles.
        WindowsIcon.Destroy(previousSmall);
        WindowsIcon.Destroy(previousBig);
    }

    private static Bitmap DefaultIconBitmap()
    {
        using var stream = AssetLoader.Open(DefaultIconUri);
        return new Bitmap(stream);
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Before a view model is assigned, every key is left unhandled.
        if (DataContext is not MainWindowViewModel vm)
            return;

        // Exact match: Ctrl+Shift+1 and similar combinations fall through. Only the top-row digits
        // match, not the numpad.
        if (e.KeyModifiers == KeyModifiers.Control)
        {
            switch (e.Key)
            {
                case Key.D1:
                    vm.NavigateHomeCommand.Execute(null);
                    e.Handled = true;
                    break;
                case Key.D2:
                    vm.NavigateBrowseCommand.Execute(null);
                    e.Handled = true;
                    break;
                case Key.D3:
                    vm.NavigateDownloadsCommand.Execute(null);
                    e.Handled = true;
                    break;
                case Key.D4:
                    vm.NavigateHistoryCommand.Execute(null);
                    e.Handled = true;
                    break;
                case Key.D5:
                    vm.NavigateSettingsCommand.Execute(null);
                    e.Handled = true;
                    break;
                case Key.R:
                    vm.Home.ResumeHeroCommand.Execute(null);
                    e.Handled = true;
                    break;
            }
        }

        // Checked whatever modifiers are held, after the Ctrl shortcuts.
        if (e.Key == Key.Escape && vm.Reader.IsOpen)
        {
            vm.Reader.CloseCommand.Execute(null);
            e.Handled = true;
        }
    }
}
