using Avalonia.Controls;

namespace Tanuki.Views;

public partial class BrowseView : UserControl
{
    public BrowseView()
    {
        // Loads the paired AXAML; its compiled bindings expect a BrowseViewModel DataContext.
        InitializeComponent();
    }
}
