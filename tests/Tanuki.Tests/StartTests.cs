/*
 * Starts the main window the way the app does, through App.CreateMainWindow on App.BuildServices,
 * and checks it at start. It covers tab switching by command and by Ctrl+digit, resuming with
 * Ctrl+R and closing with Escape. It also checks that a saved wallpaper and icon are applied, that
 * theme colours reach the brushes and that a saved right-to-left language shows. Visible finds the
 * single user control showing outside the reader, which is how the tests tell which tab is on
 * screen.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using Tanuki.Services;
using Tanuki.ViewModels;
using Tanuki.Views;
using Xunit;

namespace Tanuki.Tests;

public class StartTests
{
    /// <summary>
    /// Returns the shown window with its view model, taken from DataContext.
    /// </summary>
    private static (MainWindow, MainWindowViewModel) Open()
    {
        var window = App.CreateMainWindow(App.BuildServices());
        window.Show();
        return (window, (MainWindowViewModel)window.DataContext!);
    }

    private static Control Visible(Window w) =>
        w.GetVisualDescendants().OfType<UserControl>().Single(c => c.IsEffectivelyVisible && c is not ReaderView);

    [AvaloniaFact]
    public void Main_window_opens_with_the_library_and_switches_tabs()
    {
        var (window, vm) = Open();
        Assert.IsType<HomeView>(Visible(window));
        Assert.Equal(DateTime.Now.ToString("HH:mm"), vm.SystemClock);
        Assert.False(vm.Reader.IsOpen);

        vm.NavigateExtensionsCommand.Execute(null);
        Assert.IsType<ExtensionCatalogView>(Visible(window));

        // Ctrl+2 to Ctrl+5 step through Browse, Downloads, History and Settings, and Ctrl+1
        // returns to Home.
        window.KeyPressQwerty(PhysicalKey.Digit2, RawInputModifiers.Control);
        Assert.IsType<BrowseView>(Visible(window));
        window.KeyPressQwerty(PhysicalKey.Digit3, RawInputModifiers.Control);
        Assert.IsType<DownloadsView>(Visible(window));
        window.KeyPressQwerty(PhysicalKey.Digit4, RawInputModifiers.Control);
        Assert.IsType<HistoryView>(Visible(window));
        window.KeyPressQwerty(PhysicalKey.Digit5, RawInputModifiers.Control);
        Assert.IsType<SettingsView>(Visible(window));
        window.KeyPressQwerty(PhysicalKey.Digit1, RawInputModifiers.Control);
        Assert.IsType<HomeView>(Visible(window));
        window.Close();
    }

    [AvaloniaFact]
    public async Task Ctrl_R_resumes_the_last_read_series_and_Esc_closes_the_reader()
    {
        var services = App.BuildServices();
        var page = Path.Combine(Directory.CreateTempSubdirectory("tanuki-start-").FullName, "Resume Me.png");
        File.WriteAllBytes(page, TestSetup.Png);
        var (id, _) = await services.GetRequiredService<DownloadService>().ImportFilesAsync([page], new Progress<double>());
        // A history entry gives Ctrl+R a series to resume.
        services.GetRequiredService<HistoryService>().Record("local", id, "Resume Me", "Resume Me", "Chapter 1");
        var window = App.CreateMainWindow(services);
        window.Show();
        var vm = (MainWindowViewModel)window.DataContext!;
        await vm.Home.RefreshCommand.ExecuteAsync(null);

        window.KeyPressQwerty(PhysicalKey.R, RawInputModifiers.Control);
        // The key handler starts an open that is not awaited, so the test polls until the
        // single-page chapter is shown.
        await TestSetup.Until(() => vm.Reader.IsOpen && vm.Reader.TotalPages == 1);
        Assert.Equal("Resume Me", vm.Reader.Title);
        window.KeyPressQwerty(PhysicalKey.Escape, RawInputModifiers.None);
        // Escape closes the reader at once, with no wait needed.
        Assert.False(vm.Reader.IsOpen);
        window.Close();
    }

    [AvaloniaFact]
    public void Saved_wallpaper_and_icon_are_applied_at_start()
    {
        var png = Path.Combine(TestSetup.DataDir, "picked.png");
        File.WriteAllBytes(png, TestSetup.Png);
        var settings = new AppSettingsService();
        settings.SetWallpaper(png);
        settings.SetAppIcon(png);
        var (window, vm) = Open();
        Assert.True(vm.HasWallpaperImage);
        // An image file sets the image wallpaper flag, not the video one.
        Assert.False(vm.HasWallpaperVideo);
        Assert.NotNull(vm.AppIconPath);
        Assert.NotNull(window.Icon);
        settings.SetWallpaper("");
        settings.SetAppIcon("");
        window.Close();
    }

    [AvaloniaFact]
    public void Theme_colours_reach_the_brushes_and_a_saved_language_shows()
    {
        ThemeService.ApplyThemeColors(new Dictionary<string, string> { ["AccentColor"] = "#ff0000" });
        // Applying a colour replaces the AccentBrush resource that views look up.
        Assert.Equal(Avalonia.Media.Colors.Red, ((Avalonia.Media.ISolidColorBrush)Application.Current!.FindResource("AccentBrush")!).Color);
        ThemeService.ResetAll();
        // ResetAll puts the accent brush back to its default colour.
        Assert.Equal(Avalonia.Media.Color.Parse("#4ec5e6"), ((Avalonia.Media.ISolidColorBrush)Application.Current!.FindResource("AccentBrush")!).Color);

        // Saved before the window opens, so it is applied at start and flips the layout to right
        // to left.
        new AppSettingsService().SetLanguage("ar");
        var (window, _) = Open();
        Assert.Equal("ar", Localizer.Instance.Language);
        Assert.Equal(FlowDirection.RightToLeft, window.FlowDirection);
        new AppSettingsService().SetLanguage("en");
        Localizer.Instance.SetLanguage("en");
        // Switching Localizer alone flips the open window back, and the saved setting was restored
        // on the line before for later tests.
        Assert.Equal(FlowDirection.LeftToRight, window.FlowDirection);
        window.Close();
    }
}
