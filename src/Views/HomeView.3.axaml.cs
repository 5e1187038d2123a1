using Avalonia.Controls;
using Avalonia.Interactivity;
using Tanuki.ViewModels;

namespace Tanuki.Views;

public partial class HomeView : UserControl
{
    public HomeView()
    {
        // Loads the AXAML; named controls stay null until this runs.
        InitializeComponent();
    }
}
