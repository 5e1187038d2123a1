using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Tanuki.ViewModels;

namespace Tanuki.Views;

public partial class HomeView : UserControl
{
    public HomeView()
    {
        // The view's converters, set before the AXAML loads so its StaticResource lookups find them.
        Resources["ActiveModeBg"] = ActiveModeBgBuilder.Build(null!);
        Resources["ActiveModeBorder"] = ActiveModeBorderBuilder.Build(null!);
        Resources["ActiveModeFg"] = ActiveModeFgBuilder.Build(null!);
        Resources["HexToBrush"] = HexToBrushBuilder.Build(null!);
        Resources["SelectedFolderBg"] = SelectedFolderBgBuilder.Build(null!);
        Resources["SelectedFolderBorder"] = SelectedFolderBorderBuilder.Build(null!);
        Resources["FolderDisplayName"] = FolderDisplayNameBuilder.Build(null!);
        // Loads the AXAML; named controls stay null until this runs.
        InitializeComponent();
        LibraryGrid.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)ItemsPanelBuilder.Build(null!));
        LibraryGrid.ItemTemplate = new FuncDataTemplate<LibraryItem>((_, ns) => (Control)LibraryItemTemplateBuilder.Build(new TemplateServices(this, ns)));
        FolderItems.ItemTemplate = new FuncDataTemplate<FolderViewModel>((_, ns) => (Control)FolderTemplateBuilder.Build(new TemplateServices(this, ns)));
        // handledEventsToo: the rows and cards are buttons, which mark their presses handled.
        AddHandler(PointerPressedEvent, OnPress, RoutingStrategies.Direct | RoutingStrategies.Bubble, true);
        AddHandler(PointerMovedEvent, OnMove, RoutingStrategies.Direct | RoutingStrategies.Bubble, true);
        AddHandler(PointerReleasedEvent, OnRelease, RoutingStrategies.Direct | RoutingStrategies.Bubble, true);
    }

    // What the template builders ask of their service provider: this view as root, and the row's name scope.
    private sealed class TemplateServices(HomeView root, INameScope scope) : IServiceProvider, IRootObjectProvider
    {
        public object RootObject => root;
        public object IntermediateRootObject => root;
        public object? GetService(Type t) => t == typeof(IRootObjectProvider) ? this : t == typeof(INameScope) ? scope : null;
    }
}
