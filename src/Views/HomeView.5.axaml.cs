/*
 * Builds, in code, the visual tree for one library card in a HomeView item list, standing in for a
 * XAML data template. Build reads the hosting HomeView from the service provider so that the view
 * can hook each card's context menu as it opens. Every visual binds to the card's data context:
 * the title, cover bitmap, progress badge, download status and chapter count. The open command is
 * taken from the surrounding ItemsControl's data context instead. Each call makes a fresh tree
 * with its own name scope, so names repeat safely from card to card.
 */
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
    private partial class LibraryItemTemplateBuilder
    {
        /// <summary>
        /// Called once per realised item, so each card gets separate controls, a separate menu and
        /// a separate name scope.
        /// </summary>
        public static object Build(IServiceProvider serviceProvider)
        {
            // If the provider is null or its root object is not a HomeView, root stays null and
            // the card is still built, but its menu's Opened event has no handler.
            var root = (serviceProvider?.GetService(typeof(IRootObjectProvider)) as IRootObjectProvider)?.RootObject as HomeView;
            // A scope per card keeps the names "MangaCardPanel", "UpdateMenuItem" and
            // "AppendMenuItem" unique within one card, even though every card registers the same
            // names.
            var nameScope = new NameScope();

            var cardPanel = new StackPanel
            {
                Name = "MangaCardPanel",
                Margin = new Thickness(0, 0, 12, 12),
                MaxWidth = 138
            };
            NameScope.SetNameScope(cardPanel, nameScope);
            nameScope.Register("MangaCardPanel", cardPanel);
            // An empty Binding binds to the data context itself, so the panel's Tag holds the
            // card's item.
            cardPanel.Bind(Control.TagProperty, new Binding());

            var cardButton = new Button
            {
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(0),
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            // The card's own data context is the item, not the page, so the command path walks up
            // to the nearest ItemsControl and reads OpenMangaCommand from its data context.
            cardButton.Bind(Button.CommandProperty, new Binding("DataContext.OpenMangaCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
            });
            // The item itself becomes the command parameter, so the shared command knows which
            // card was clicked.
            cardButton.Bind(Button.CommandParameterProperty, new Binding());
            cardPanel.Children.Add(cardButton);

            // Card context menu
            var contextMenu = new ContextMenu { Placement = PlacementMode.Bottom };
            // Subscribing here, before any item exists, means the handler runs on every opening of
            // any card's menu.
            if (root != null)
                contextMenu.Opened += root.MangaContextMenu_Opened;

            // The registered name lets this item be found through the card's name scope as well as
            // by its header.
            var updateMenuItem = new MenuItem { Header = "Check for Updates", Name = "UpdateMenuItem" };
            nameScope.Register("UpdateMenuItem", updateMenuItem);
            // MangaContextMenu_Opened wires the items by their headers, so those must stay in step.
            var appendMenuItem = new MenuItem { Header = "Append", Name = "AppendMenuItem" };
            nameScope.Register("AppendMenuItem", appendMenuItem);
            var deleteMenuItem = new MenuItem { Header = "Delete" };
            deleteMenuItem.Classes.Add("danger");

            // The items are added in display order: update, move, append, a separator, and then
            // Delete, styled with the "danger" class.
            contextMenu.Items.Add(updateMenuItem);
            contextMenu.Items.Add(new MenuItem { Header = "Move to Folder" });
            contextMenu.Items.Add(appendMenuItem);
            contextMenu.Items.Add(new Separator());
            contextMenu.Items.Add(deleteMenuItem);
            // The menu belongs to the button, so a right-click on the card opens it, placed below
            // the card.
            cardButton.ContextMenu = contextMenu;

            // The fixed width matches the panel's MaxWidth of 138, so the cover and text line up
            // inside the 12-unit right and bottom margin.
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

            // A Panel stacks its children on top of each other in the order they are added. The
            // layers are placeholder, cover image, progress badge and download strip.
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

            // Added after the placeholder so it draws on top of it. Until CoverBitmap is set, the
            // gradient shows through.
            var coverImage = new Image { Stretch = Stretch.UniformToFill };
            coverImage.Bind(Image.SourceProperty, new Binding("CoverBitmap"));
            coverPanel.Children.Add(coverImage);

            // Reading-progress badge (top right)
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
            // The badge is shown only when HasProgress is true, so unread cards have no empty
            // pill.
            badgeBorder.Bind(Visual.IsVisibleProperty, new Binding("HasProgress"));
            // The badge is aligned top right inside the cover, 6 units in from each edge.
            coverPanel.Children.Add(badgeBorder);

            var badgeText = new TextBlock
            {
                FontSize = 7.5,
                Foreground = Brush.Parse("#FF4EC5E6")
            };
            badgeText.Bind(TextBlock.TextProperty, new Binding("ProgressBadge"));
            // A DynamicResource lookup follows later changes to MonoFont, unlike a value read once
            // at build time.
            badgeText.Bind(TextBlock.FontFamilyProperty, new DynamicResourceExtension("MonoFont"));
            badgeBorder.Child = badgeText;

            // Download status strip (bottom)
            var statusBorder = new Border
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Bottom,
                Padding = new Thickness(8, 5, 8, 5),
                Background = Brush.Parse("#E60F111A"),
                BorderThickness = new Thickness(0, 1, 0, 0)
            };
            // The strip covers the bottom of the cover only while a download is active for this
            // item.
            statusBorder.Bind(Visual.IsVisibleProperty, new Binding("IsDownloadActive"));
            // The top border line and the status text both use AccentBrush, so a theme change
            // recolours them together.
            statusBorder.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("AccentBrush"));
            coverPanel.Children.Add(statusBorder);

            var statusText = new TextBlock
            {
                FontSize = 9,
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            statusText.Bind(TextBlock.TextProperty, new Binding("DownloadBadge"));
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
            // MaxLines of 2 with character ellipsis cuts a long title at the end of its second
            // line.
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
            // The MultiBinding passes ChapterCount through StringFormat. For example, a
            // ChapterCount of 42 shows as "42 chapters".
            chaptersText.Bind(TextBlock.TextProperty, new MultiBinding
            {
                StringFormat = "{0} chapters",
                Bindings = { new Binding("ChapterCount") }
            });
            cardContent.Children.Add(chaptersText);

            // The outer panel is returned as the template root, and it carries both the name scope
            // and the Tag binding.
            return cardPanel;
        }
    }
}
