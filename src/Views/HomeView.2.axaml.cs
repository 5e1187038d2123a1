/*
 * Handles folder recolor and inline rename events in the home view and passes them to commands on
 * the view model. Pressing Return and losing focus both lead to one commit method.
 */
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Controls;
using Tanuki.ViewModels;

namespace Tanuki.Views
{
    public partial class HomeView : UserControl
    {
        private void OnFolderColorChanged(object? sender, ColorChangedEventArgs e)
        {
            // The recolor command takes a single string, the folder id and the new color joined by
            // a bar.
            if (sender is Control c && c.DataContext is FolderViewModel folder &&
                DataContext is HomeViewModel vm)
                vm.RecolorFolderCommand.Execute($"{folder.Id}|{e.NewColor}");
        }

        // ---- inline rename --------------------------------------------
        private void FolderNameTextBox_KeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return && sender is TextBox tb &&
                tb.DataContext is FolderViewModel folder)
            {
                CommitFolderRename(folder);
                // Marks Return as handled so it goes no further.
                e.Handled = true;
            }
        }

        private void FolderNameTextBox_LostFocus(object? sender, RoutedEventArgs e)
        {
            if (sender is TextBox tb && tb.DataContext is FolderViewModel folder)
                CommitFolderRename(folder);
        }

        private void CommitFolderRename(FolderViewModel folder)
        {
            // A name box that loses focus while its folder is not in edit mode commits nothing.
            if (!folder.IsEditing) return;
            if (DataContext is HomeViewModel vm) vm.CommitFolderRenameCommand.Execute(folder);
        }
    }
}
