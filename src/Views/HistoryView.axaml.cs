/*
 * Code-behind for an Avalonia user control whose constructor builds its XAML-defined visual tree.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Tanuki.Views
{
    public partial class HistoryView : UserControl
    {
        public HistoryView()
        {
            // Loads the paired XAML markup, so named controls are usable afterward.
            InitializeComponent();
        }
    }
}
