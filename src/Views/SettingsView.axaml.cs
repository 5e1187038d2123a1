using Avalonia.Controls;

namespace Tanuki.Views;

public partial class SettingsView : UserControl
{
    // Loads the paired AXAML; its compiled bindings expect a SettingsViewModel DataContext.
    public SettingsView() => InitializeComponent();
}
