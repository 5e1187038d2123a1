using System.Net.Http;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Microsoft.Extensions.DependencyInjection;
using Tanuki.Services;
using Tanuki.Services.Extensions;
using Tanuki.ViewModels;
using Tanuki.Views;

namespace Tanuki;

public partial class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
        // The theme's styles, once, after FluentTheme; then the colours the brushes follow.
        CompiledAvaloniaXaml.ThemeStyles.Populate(null!, Styles);
        ThemeService.ResetAll();
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = CreateMainWindow(BuildServices());
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>The saved language first, then the main window over MainWindowViewModel.</summary>
    public static MainWindow CreateMainWindow(IServiceProvider services)
    {
        Localizer.Instance.SetLanguage(services.GetRequiredService<AppSettingsService>().GetLanguage());
        return new MainWindow { DataContext = services.GetRequiredService<MainWindowViewModel>() };
    }

    /// <summary>The composition root: one HttpClient for the whole app, every service and view model once.</summary>
    public static ServiceProvider BuildServices() => new ServiceCollection()
        .AddSingleton<HttpClient>(_ => WebStandIn.CreateClient())
        .AddSingleton<AppSettingsService>()
        .AddSingleton<HistoryService>()
        .AddSingleton<FolderService>()
        .AddSingleton<LibraryOrderService>()
        .AddSingleton<ExtensionCategoryService>()
        .AddSingleton<ExtensionManager>()
        .AddSingleton<SourceManager>()
        .AddSingleton<DownloadService>()
        .AddSingleton<DownloadQueueService>()
        .AddSingleton<EntitlementService>()
        .AddSingleton<HomeViewModel>()
        .AddSingleton<BrowseViewModel>()
        .AddSingleton<DownloadsViewModel>()
        .AddSingleton<HistoryViewModel>()
        .AddSingleton<SettingsViewModel>()
        .AddSingleton<ExtensionCatalogViewModel>()
        .AddSingleton<ReaderViewModel>()
        .AddSingleton<MainWindowViewModel>()
        .BuildServiceProvider();
}
