using Avalonia.Controls;

namespace Tanuki.Views;

public partial class DownloadsView : UserControl
{
    // Loads the paired AXAML; its compiled bindings expect a DownloadsViewModel DataContext.
    public DownloadsView() => InitializeComponent();
}
