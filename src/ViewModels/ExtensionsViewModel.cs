/*
 * Models extensions for display in category groups: each group holds a name, a custom flag and an
 * observable list of items, and each item pairs its ExtensionEntry with fixed text metadata.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Net.Http;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Tanuki.Models;
using Tanuki.Services;

namespace Tanuki.ViewModels;

public sealed class ExtensionCategoryGroup : ObservableObject
{
    public required string Name { get; init; }
    public ObservableCollection<ExtensionItemViewModel> Extensions { get; } = [];
    public bool IsCustom { get; init; }
}

public sealed partial class ExtensionItemViewModel : ObservableObject
{
    public required ExtensionEntry Entry { get; init; }
    public required string Name      { get; init; }
    public required string Author    { get; init; }
    public required string Description { get; init; }
    public required string Version   { get; init; }
    public required string RepoName  { get; init; }
    public          string WebsiteUrl { get; init; } = "";

    /// <summary>
    /// The generated IsInstalled and IsWorking properties raise change notifications, unlike the
    /// init-only members above.
    /// </summary>
    [ObservableProperty] private bool _isInstalled;
    [ObservableProperty] private bool _isWorking;
}
