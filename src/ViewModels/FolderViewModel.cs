/*
 * Holds a folder's editable display state and keeps its colour in step in two forms, the hex
 * string Color and the Avalonia PickerColor, with each change handler updating the other.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Tanuki.ViewModels;

public sealed partial class FolderViewModel : ObservableObject
{
    public required string Id { get; set; }

    [ObservableProperty] private string _name = "";

    [ObservableProperty]
    private string _color = "#4ec5e6";

    [ObservableProperty] private int _mangaCount;

    [ObservableProperty] private bool _isEditing;

    [ObservableProperty] private bool _isSelected;

    public bool IsDefault { get; set; }

    [ObservableProperty]
    private Color _pickerColor = Avalonia.Media.Color.Parse("#4ec5e6");

    /// <summary>
    /// Set while one colour property writes the other, so the echoed change handler returns instead
    /// of writing back.
    /// </summary>
    private bool _syncingColor;

    partial void OnColorChanged(string value)
    {
        if (_syncingColor) return;
        // An unparsable string leaves PickerColor at its last valid value.
        if (Avalonia.Media.Color.TryParse(value, out var c))
        {
            _syncingColor = true;
            PickerColor = c;
            _syncingColor = false;
        }
    }

    partial void OnPickerColorChanged(Avalonia.Media.Color value)
    {
        if (_syncingColor) return;
        _syncingColor = true;
        Color = value.ToString();
        _syncingColor = false;
    }
}
