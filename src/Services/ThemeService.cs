/*
 * Writes theme colors into the running Avalonia application's resources under fixed keys.
 * ApplyThemeColors copies caller-supplied hex overrides, ResetAll copies the built-in Defaults,
 * and GetCurrentHex reports the value a key would have given the same overrides. EditableColors
 * lists the keys offered for editing, with a label and description for each. Defaults also holds
 * PanelStrongColor and PanelEdgeStrongColor, which ResetAll sets but which are not in that list.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Styling;

namespace Tanuki.Services;

/// <summary>
/// Applies color customization overrides to the app's theme resources.
/// Allows users to adjust the visual appearance without modifying source code.
/// </summary>
public sealed class ThemeService
{
    public static readonly ThemeColorEntry[] EditableColors =
    {
        new("AccentColor", "Buttons & Active", "Primary buttons, active dock tab, progress bar"),
        new("Accent2Color", "Accent Gradient", "Button gradient end (indigo)"),
        new("Accent3Color", "Stats Highlight", "Amber accent used in stats counters"),
        new("Accent4Color", "Lantern Accent", "Warm amber highlight"),
        new("DropBarColor", "Drop Indicator", "Glowing bar marking where a dragged book will drop"),
        new("InkColor", "Title Text", "Manga titles, headings, main text"),
        new("InkDimColor", "Body Text", "Descriptions, author names, secondary text"),
        new("InkFaintColor", "Labels & Tags", "Section labels, metadata, faint text"),
        new("PanelColor", "Panel Background", "Glass panel fill behind content"),
        new("PanelEdgeColor", "Panel Border", "Glass panel edge highlight"),
        new("OkColor", "Online / Success", "Online indicator, download complete"),
        new("DangerColor", "Danger / Remove", "Clear history, uninstall buttons"),
        new("Bg0Color", "Background Dark", "Base background gradient start"),
        new("Bg1Color", "Background Light", "Base background gradient end"),
    };

    /// <summary>
    /// Eight-digit values are parsed by Color.TryParse as #AARRGGBB, so the panel and panel-edge
    /// colors carry alpha.
    /// </summary>
    private static readonly Dictionary<string, string> Defaults = new()
    {
        ["AccentColor"] = "#4ec5e6",
        ["Accent2Color"] = "#6a78f0",
        ["Accent3Color"] = "#f0a868",
        ["Accent4Color"] = "#5fe0e0",
        ["InkColor"] = "#f7f8fb",
        ["InkDimColor"] = "#c2c6d2",
        ["InkFaintColor"] = "#7b808f",
        ["PanelColor"] = "#8C13151f",
        ["PanelStrongColor"] = "#BF13151f",
        ["PanelEdgeColor"] = "#14FFFFFF",
        ["PanelEdgeStrongColor"] = "#2EFFFFFF",
        ["OkColor"] = "#6ed29a",
        ["DangerColor"] = "#ec6a6a",
        ["DropBarColor"] = "#4ec5e6",
        ["Bg0Color"] = "#0a0b10",
        ["Bg1Color"] = "#0f111a",
    };

    /// <summary>
    /// Does nothing until Application.Current exists. A value that fails to parse is skipped and
    /// leaves its resource as it was. Keys absent from overrides are not touched, so removing an
    /// override has no effect until ResetAll runs.
    /// </summary>
    public static void ApplyThemeColors(Dictionary<string, string> overrides)
    {
        var app = Application.Current;
        if (app is null) return;

        foreach (var (key, hex) in overrides)
        {
            if (Color.TryParse(hex, out var color))
                app.Resources[key] = color;
        }
    }

    /// <summary>
    /// A key with no built-in default, such as an unknown key, reports white.
    /// </summary>
    public static string GetDefault(string key) =>
        Defaults.GetValueOrDefault(key, "#FFFFFF");

    /// <summary>
    /// The override is returned without being parsed, so this can report text that ApplyThemeColors
    /// would skip.
    /// </summary>
    public static string GetCurrentHex(string key, Dictionary<string, string> overrides) =>
        overrides.TryGetValue(key, out var hex) ? hex : GetDefault(key);

    /// <summary>
    /// Only the app's resources are rewritten. Any overrides dictionary held by the caller is left
    /// as it is.
    /// </summary>
    public static void ResetAll()
    {
        var app = Application.Current;
        if (app is null) return;

        foreach (var (key, hex) in Defaults)
        {
            if (Color.TryParse(hex, out var color))
                app.Resources[key] = color;
        }
    }
}

public sealed record ThemeColorEntry(string Key, string Label, string Description);
