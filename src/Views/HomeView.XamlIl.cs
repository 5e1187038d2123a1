/*
 * Builds, in code, the visual tree for one folder row in HomeView's folder list, with a
 * FolderViewModel as the row's data context. Build gets the owning HomeView and the name scope
 * from the service provider. It then creates a button that holds a color swatch, a name label, a
 * rename box and a count label, and wires each one to HomeView resources, HomeView event handlers
 * and the HomeViewModel found on the enclosing ItemsControl. FolderBindingProps supplies the
 * property descriptors that these compiled bindings read and write.
 */
#pragma warning disable 1591
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Data.Core;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Tanuki.Services;
using Tanuki.ViewModels;

namespace Tanuki.Views;

partial class HomeView
{
    private partial class FolderTemplateBuilder
    {
        /// <summary>
        /// Returns the root button of a new row. Each call builds a fresh, independent tree, so
        /// every folder item gets its own controls and bindings.
        /// </summary>
        public static object Build(IServiceProvider sp)
        {
            HomeView root = null;
            INameScope nameScope = null;
            // A null provider leaves both root and nameScope null. Every later use of root (event
            // hookups and FindResource) needs the root object to be a HomeView, so Build depends
            // on sp supplying one.
            if (sp != null)
            {
                if (sp.GetService(typeof(IRootObjectProvider)) is IRootObjectProvider rootProvider)
                    root = (HomeView)rootProvider.RootObject;
                nameScope = sp.GetService(typeof(INameScope)) as INameScope;
            }

            // Folder row button
            var folderButton = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Padding = new Thickness(0, 0, 0, 0),
                CornerRadius = new CornerRadius(10, 10, 10, 10),
                Cursor = new Cursor(StandardCursorType.Hand),
                Margin = new Thickness(0, 2, 0, 2),
                Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
                BorderBrush = new ImmutableSolidColorBrush(0x00FFFFFFu),
                BorderThickness = new Thickness(1, 1, 1, 1),
                Name = "FolderButton"
            };
            // Registration is skipped when there is no name scope, so lookups by name only work
            // when the provider gave one.
            nameScope?.Register("FolderButton", folderButton);
            // An empty compiled binding targets the data context itself, so Tag holds this row's
            // FolderViewModel.
            folderButton.Bind(Control.TagProperty, new CompiledBindingExtension());
            DragDrop.SetAllowDrop(folderButton, true);
            // Walks up to the nearest ItemsControl, casts its DataContext to HomeViewModel and
            // binds to the command that cup() reads. Clicking the row therefore runs that command
            // with the folder passed below.
            folderButton.Bind(Button.CommandProperty, new CompiledBindingExtension(new CompiledBindingPathBuilder()
                .Ancestor(typeof(ItemsControl), 0)
                .Property(StyledElement.DataContextProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                .TypeCast<HomeViewModel>()
                .Property(FolderBindingProps.cup(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build()));
            folderButton.Bind(Button.CommandParameterProperty, new CompiledBindingExtension());

            // Context menu
            var contextMenu = new ContextMenu();
            folderButton.ContextMenu = contextMenu;
            // Hooks the handler on the owning view; a null root would throw here.
            contextMenu.Opened += root.FolderContextMenu_Opened;
            contextMenu.Placement = PlacementMode.Bottom;

            contextMenu.Items.Add(new MenuItem { Header = "Rename" });

            var recolorMenuItem = new MenuItem { Header = "Recolor…", Name = "RecolorMenuItem" };
            contextMenu.Items.Add(recolorMenuItem);
            nameScope?.Register("RecolorMenuItem", recolorMenuItem);

            contextMenu.Items.Add(new Separator());

            var deleteMenuItem = new MenuItem { Header = "Delete" };
            // The "danger" class lets style selectors give Delete its own look.
            deleteMenuItem.Classes.Add("danger");
            contextMenu.Items.Add(deleteMenuItem);

            // Row content
            var border = new Border
            {
                CornerRadius = new CornerRadius(10, 10, 10, 10),
                Padding = new Thickness(8, 7, 8, 7),
                BorderThickness = new Thickness(1, 1, 1, 1)
            };
            folderButton.Content = border;
            // IsSelected drives both background and border through converters looked up from the
            // view's resources, so a selected row restyles when the flag changes.
            border.Bind(Border.BackgroundProperty, new CompiledBindingExtension(PathTo(FolderBindingProps.cus()))
            {
                Converter = (IValueConverter)root.FindResource("SelectedFolderBg")
            });
            border.Bind(Border.BorderBrushProperty, new CompiledBindingExtension(PathTo(FolderBindingProps.cus()))
            {
                Converter = (IValueConverter)root.FindResource("SelectedFolderBorder")
            });

            // The swatch and count take their natural width, and the name column fills what is
            // left between them.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
            border.Child = grid;

            // Color swatch
            var colorSwatch = new Button
            {
                Name = "FolderColorSwatch",
                Padding = new Thickness(0, 0, 0, 0),
                Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
                BorderThickness = new Thickness(0, 0, 0, 0),
                Cursor = new Cursor(StandardCursorType.Hand),
                VerticalAlignment = VerticalAlignment.Center
            };
            grid.Children.Add(colorSwatch);
            Grid.SetColumn(colorSwatch, 0);
            nameScope?.Register("FolderColorSwatch", colorSwatch);
            ToolTip.SetTip(colorSwatch, "Click to recolor");

            var colorView = new ColorView();
            // TwoWay lets a pick in the flyout write PickerColor back through the setter that
            // cuv() supplies.
            colorView.Bind(ColorView.ColorProperty, new CompiledBindingExtension(PathTo(FolderBindingProps.cuv()))
            {
                Mode = BindingMode.TwoWay
            });
            // The view also gets ColorChanged directly, alongside the two-way binding.
            colorView.ColorChanged += root.OnFolderColorChanged;
            colorSwatch.Flyout = new Flyout
            {
                Placement = PlacementMode.BottomEdgeAlignedLeft,
                Content = colorView
            };

            var swatchDot = new Ellipse { Width = 12, Height = 12 };
            colorSwatch.Content = swatchDot;
            // The dot shows the hex Color string, so it follows Color rather than PickerColor.
            swatchDot.Bind(Shape.FillProperty, new CompiledBindingExtension(PathTo(FolderBindingProps.cuy()))
            {
                Converter = (IValueConverter)root.FindResource("HexToBrush")
            });

            // Folder name
            var nameText = new TextBlock();
            grid.Children.Add(nameText);
            Grid.SetColumn(nameText, 1);
            // Shown only while IsEditing is false; the rename box in the same column uses the
            // opposite condition, so the two swap in place.
            nameText.Bind(Visual.IsVisibleProperty, new CompiledBindingExtension(new CompiledBindingPathBuilder()
                .Not()
                .Property(FolderBindingProps.cvb(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build()));
            nameText.Classes.Add("body");
            nameText.FontSize = 12;
            nameText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("InkBrush"));
            nameText.VerticalAlignment = VerticalAlignment.Center;
            nameText.Margin = new Thickness(10, 0, 0, 0);
            nameText.TextTrimming = TextTrimming.CharacterEllipsis;

            // The converter receives Name, IsDefault and the current language in that order.
            var displayNameBinding = new MultiBinding
            {
                Converter = (IMultiValueConverter)root.FindResource("FolderDisplayName")
            };
            displayNameBinding.Bindings.Add(new CompiledBindingExtension(PathTo(FolderBindingProps.cvh())));
            displayNameBinding.Bindings.Add(new CompiledBindingExtension(PathTo(FolderBindingProps.cvk())));
            displayNameBinding.Bindings.Add(new CompiledBindingExtension(PathTo(FolderBindingProps.cvm()))
            {
                // Taking the language from the shared Localizer makes the label update when
                // Language changes, even if the folder itself is unchanged.
                Source = Localizer.Instance
            });
            nameText.Bind(TextBlock.TextProperty, displayNameBinding);

            // Rename box
            var nameBox = new TextBox();
            grid.Children.Add(nameBox);
            Grid.SetColumn(nameBox, 1);
            // TwoWay edits write straight into Name through the setter that cvh() supplies.
            nameBox.Bind(TextBox.TextProperty, new CompiledBindingExtension(PathTo(FolderBindingProps.cvh()))
            {
                Mode = BindingMode.TwoWay
            });
            nameBox.Bind(Visual.IsVisibleProperty, new CompiledBindingExtension(PathTo(FolderBindingProps.cvb())));
            nameBox.Bind(TemplatedControl.FontFamilyProperty, new DynamicResourceExtension("BodyFont"));
            nameBox.FontSize = 12;
            nameBox.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("InkBrush"));
            nameBox.Background = new ImmutableSolidColorBrush(0x00FFFFFFu);
            nameBox.BorderThickness = new Thickness(0, 0, 0, 1);
            nameBox.Bind(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("AccentBrush"));
            nameBox.VerticalAlignment = VerticalAlignment.Center;
            nameBox.Margin = new Thickness(10, 0, 0, 0);
            nameBox.Padding = new Thickness(0, 2, 0, 2);
            nameBox.MinHeight = 0;
            // Key presses and focus loss are handled by the owning view, which is where editing
            // ends.
            nameBox.KeyDown += root.FolderNameTextBox_KeyDown;
            nameBox.LostFocus += root.FolderNameTextBox_LostFocus;

            // Detail label
            var detailText = new TextBlock();
            grid.Children.Add(detailText);
            Grid.SetColumn(detailText, 2);
            detailText.Classes.Add("mono");
            detailText.FontSize = 10;
            detailText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("InkFaintBrush"));
            detailText.VerticalAlignment = VerticalAlignment.Center;

            // The "{0}" format turns the integer MangaCount into display text.
            var detailBinding = new MultiBinding { StringFormat = "{0}" };
            detailBinding.Bindings.Add(new CompiledBindingExtension(PathTo(FolderBindingProps.cvp())));
            detailText.Bind(TextBlock.TextProperty, detailBinding);

            return folderButton;
        }

        /// <summary>
        /// Builds a one-step path from the current data context, read through the
        /// INotifyPropertyChanged accessor so that the target updates when the property changes.
        /// </summary>
        private static CompiledBindingPath PathTo(IPropertyInfo property) =>
            new CompiledBindingPathBuilder()
                .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build();
    }
}
/// <summary>
/// The property infos FolderTemplateBuilder binds through (named apart from the XamlIlHelpers type
/// Avalonia's compiler emits).
/// </summary>
internal static class FolderBindingProps
{
    /// <summary>
    /// The getter casts the source object to T. When no setter is given, the descriptor is
    /// read-only.
    /// </summary>
    private static IPropertyInfo P<T, V>(string name, Func<T, V> get, Action<T, V>? set = null) =>
        new ClrPropertyInfo(name, o => get((T)o), set is null ? null : (o, v) => set((T)o, (V)v!), typeof(V));

    public static IPropertyInfo cup() => P<HomeViewModel, CommunityToolkit.Mvvm.Input.IRelayCommand<FolderViewModel?>>(nameof(HomeViewModel.SelectFolderCommand), x => x.SelectFolderCommand);
    public static IPropertyInfo cus() => P<FolderViewModel, bool>(nameof(FolderViewModel.IsSelected), x => x.IsSelected);
    /// <summary>
    /// Only this descriptor and cvh() have setters, matching the two TwoWay bindings in Build.
    /// </summary>
    public static IPropertyInfo cuv() => P<FolderViewModel, Color>(nameof(FolderViewModel.PickerColor), x => x.PickerColor, (x, v) => x.PickerColor = v);
    public static IPropertyInfo cuy() => P<FolderViewModel, string>(nameof(FolderViewModel.Color), x => x.Color);
    public static IPropertyInfo cvb() => P<FolderViewModel, bool>(nameof(FolderViewModel.IsEditing), x => x.IsEditing);
    public static IPropertyInfo cvh() => P<FolderViewModel, string>(nameof(FolderViewModel.Name), x => x.Name, (x, v) => x.Name = v);
    public static IPropertyInfo cvk() => P<FolderViewModel, bool>(nameof(FolderViewModel.IsDefault), x => x.IsDefault);
    /// <summary>
    /// Reads from a Localizer instance, so any binding that uses it must set Localizer as its
    /// Source.
    /// </summary>
    public static IPropertyInfo cvm() => P<Localizer, string>(nameof(Localizer.Language), x => x.Language);
    public static IPropertyInfo cvp() => P<FolderViewModel, int>(nameof(FolderViewModel.MangaCount), x => x.MangaCount);
}
#pragma warning restore 1591
