using System.Net.Http;
using System.Text.Json;
using Tanuki.Models;
using Tanuki.Services.Sources;

namespace Tanuki.Services.Extensions;

/// <summary>
/// The catalogue of built-in sources and the set the user installed, kept in installed_sources.json
/// so that the sources are registered again at start.
/// </summary>
public sealed class ExtensionManager
{
    public static string[] Categories { get; } = ["Manga", "Comics & Magazines", "Books", "Audiobooks"];

    private static readonly (string Category, Func<HttpClient, IMangaSource> Create)[] Builtins =
    [
        ("Manga", http => new MangaDexSource(http)),
        ("Manga", http => new ManhwaSource(http)),
        ("Manga", http => new ToonComicsSource(http)),
        ("Comics & Magazines", http => new ArchiveComicsSource(http)),
        ("Comics & Magazines", http => new ArchiveScannedMagazinesSource(http)),
        ("Comics & Magazines", http => new ArchiveNewspapersSource(http)),
        ("Books", http => new GutenbergSource(http)),
        ("Books", http => new OpenLibrarySource(http)),
        ("Books", http => new ArchiveTextbooksSource(http)),
        ("Audiobooks", http => new LibriVoxSource(http)),
        ("Audiobooks", http => new ArchiveAudiobooksSource(http)),
    ];

    private readonly string _path;
    private readonly List<string> _installed = new();
    private List<ExtensionEntry>? _catalog;

    public IEnumerable<string> InstalledIds => _installed;

    public ExtensionManager()
    {
        Directory.CreateDirectory(AppPaths.DataRoot);
        _path = Path.Combine(AppPaths.DataRoot, "installed_sources.json");
        try
        {
            if (File.Exists(_path))
                _installed = JsonSerializer.Deserialize<List<string>>(File.ReadAllText(_path)) ?? new();
        }
        catch { _installed = new(); }
    }

    public List<ExtensionEntry> GetCatalog()
    {
        // Entries take their values from a source built without a client; building sends no request.
        _catalog ??= Builtins.Select(b =>
        {
            var info = b.Create(null!).Info;
            return new ExtensionEntry
            {
                Id = info.Id, Name = info.Name, Version = info.Version, Author = info.Author,
                Description = info.Description, WebsiteBaseUrl = info.WebsiteBaseUrl ?? "", RepoName = b.Category
            };
        }).ToList();
        return _catalog.ToList();
    }

    public IMangaSource? CreateSource(string id, HttpClient http)
    {
        return Builtins.Select(b => b.Create(http)).FirstOrDefault(s => s.Info.Id == id);
    }

    public bool IsInstalled(string id) => _installed.Contains(id);

    public void Install(string id)
    {
        if (IsInstalled(id)) return;
        _installed.Add(id);
        Save();
    }

    public void Uninstall(string id)
    {
        if (_installed.Remove(id)) Save();
    }

    private void Save()
    {
        try { File.WriteAllText(_path, JsonSerializer.Serialize(_installed)); }
        catch { }
    }
}
