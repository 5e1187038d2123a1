/*
 * One editable theme color, kept in three linked forms: hex text, a picker Color and a preview
 * brush. Editing the text or the picker updates the other two. The _syncing flag stops the two
 * change handlers from triggering each other.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Tanuki.ViewModels;

public sealed partial class ThemeColorItem : ObservableObject
{
    [ObservableProperty] private string _hexValue = "#FFFFFF";
    [ObservableProperty] private Color _pickerColor = Colors.White;
    [ObservableProperty] private SolidColorBrush _previewBrush = new(Colors.White);

    public required string Key { get; set; }
    public required string Label { get; set; }
    public required string Description { get; set; }

    private bool _syncing;

    partial void OnHexValueChanged(string value)
    {
        if (_syncing) return;
        // Text that doesn't parse leaves the picker and preview unchanged.
        if (Color.TryParse(value, out var c))
        {
            _syncing = true;
            PickerColor = c;
            PreviewBrush = new SolidColorBrush(c);
            _syncing = false;
        }
    }

    partial void OnPickerColorChanged(Color value)
    {
        if (_syncing) return;
        _syncing = true;
        HexValue = value.ToString();
        PreviewBrush = new SolidColorBrush(value);
        _syncing = false;
    }

    /// <summary>
    /// Runs outside the _syncing guard. If the parsed color differs from PickerColor, the picker
    /// handler also rewrites HexValue in Color's own string form.
    /// </summary>
    public void UpdatePreview()
    {
        if (Color.TryParse(HexValue, out var c))
        {
            PickerColor = c;
            PreviewBrush = new SolidColorBrush(c);
        }
    }
}
