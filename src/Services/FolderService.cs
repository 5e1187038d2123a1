/*
 * Keeps an ordered list of manga folders and a map from "sourceId::mangaId" keys to folder ids,
 * both stored as indented JSON under AppPaths.DataRoot and rewritten by Save after each change.
 * The constructor loads the files and then calls EnsureDefaultFolder, so a folder flagged
 * IsDefault exists before any public method runs; GetDefaultFolder, DeleteFolder and
 * GetFolderForManga depend on that. A manga with no assignment, or one pointing at an id not in
 * the list, resolves to the default folder.
 */
namespace Tanuki.Services;

public sealed class MangaFolder
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Color { get; set; } = "#4ec5e6";
    public bool IsDefault { get; set; }
}

public sealed class FolderService
{
    private readonly string _foldersPath;
    private readonly string _assignmentsPath;

    // Name and starter colour for the default folder.
    public const string DefaultFolderName = "Library";
    public const string DefaultFolderColor = "#4ec5e6";

    private List<MangaFolder> _folders = new();
    private Dictionary<string, string> _assignments = new(); // "sourceId::mangaId" -> folderId

    public IReadOnlyList<MangaFolder> Folders => _folders;
    public IReadOnlyDictionary<string, string> Assignments => _assignments;

    public FolderService()
    {
        var dir = AppPaths.DataRoot;
        Directory.CreateDirectory(dir);
        _foldersPath = Path.Combine(dir, "folders.json");
        _assignmentsPath = Path.Combine(dir, "folder_assignments.json");
        Load();
        EnsureDefaultFolder();
    }

    /// <summary>
    /// Seeds a default only when no loaded folder carries the flag, inserting it at index 0 with a
    /// fresh GUID and saving at once, so a first run writes folders.json.
    /// </summary>
    private void EnsureDefaultFolder()
    {
        if (!_folders.Any(f => f.IsDefault))
        {
            _folders.Insert(0, new MangaFolder
            {
                Id = Guid.NewGuid().ToString(),
                Name = DefaultFolderName,
                Color = DefaultFolderColor,
                IsDefault = true
            });
            Save();
        }
    }

    /// <summary>
    /// First throws when no folder is flagged default, so this relies on the constructor and
    /// DeleteFolder keeping one.
    /// </summary>
    public MangaFolder GetDefaultFolder() => _folders.First(f => f.IsDefault);

    public MangaFolder CreateFolder(string name, string color = "#A6A6AE")
    {
        var folder = new MangaFolder
        {
            Id = Guid.NewGuid().ToString(),
            Name = name,
            Color = color,
            IsDefault = false
        };
        _folders.Add(folder);
        Save();
        return folder;
    }

    public void DeleteFolder(string folderId)
    {
        var folder = _folders.FirstOrDefault(f => f.Id == folderId);
        if (folder == null) return;

        _folders.Remove(folder);

        // If deleted the default, promote the first remaining folder
        if (folder.IsDefault && _folders.Count > 0)
            _folders[0].IsDefault = true;

        // If no folders remain, re-seed the default folder
        if (_folders.Count == 0)
            EnsureDefaultFolder();

        // Move assignments from deleted folder to default
        var defaultFolder = GetDefaultFolder();
        // Assignments are redirected only after the default is settled. Example: with [Library
        // (default), A, B], deleting Library makes A the default, and every assignment holding
        // Library's id now holds A's.
        var toMove = _assignments.Where(kv => kv.Value == folderId).Select(kv => kv.Key).ToList();
        foreach (var key in toMove)
            _assignments[key] = defaultFolder.Id;

        Save();
    }

    /// <summary>
    /// Removing each id from the map as it is taken skips unknown ids and places a repeated id
    /// once; folders left out keep their prior order at the end. Example: [A, B, C] with [C, X, C]
    /// becomes [C, A, B].
    /// </summary>
    public void ReorderFolders(IEnumerable<string> orderedIds)
    {
        var map = _folders.ToDictionary(f => f.Id);
        var ordered = new List<MangaFolder>();
        foreach (var id in orderedIds)
        {
            if (map.Remove(id, out var f))
                ordered.Add(f);
        }
        // Any new folders not in the ordered list (shouldn't happen but safety)
        ordered.AddRange(_folders.Where(f => map.ContainsKey(f.Id)));
        _folders = ordered;
        Save();
    }

    public void RenameFolder(string folderId, string newName)
    {
        var folder = _folders.FirstOrDefault(f => f.Id == folderId);
        if (folder == null) return;
        folder.Name = newName;
        Save();
    }

    public void RecolorFolder(string folderId, string newColor)
    {
        var folder = _folders.FirstOrDefault(f => f.Id == folderId);
        if (folder == null) return;
        folder.Color = newColor;
        Save();
    }

    public string GetFolderForManga(string sourceId, string mangaId)
    {
        var key = $"{sourceId}::{mangaId}";
        // An assignment whose folder id is not in the list is ignored and the default folder's id
        // returned instead.
        if (_assignments.TryGetValue(key, out var folderId) && _folders.Any(f => f.Id == folderId))
            return folderId;
        return GetDefaultFolder().Id;
    }

    public void AssignMangaToFolder(string sourceId, string mangaId, string folderId)
    {
        var key = $"{sourceId}::{mangaId}";
        _assignments[key] = folderId;
        Save();
    }

    public int GetMangaCountForFolder(string folderId)
    {
        var folder = _folders.FirstOrDefault(f => f.Id == folderId);
        if (folder != null && folder.IsDefault)
        {
            // Return -1 as sentinel to mean "use Library count" (caller handles this)
            return -1;
        }
        // Counts stored assignment values equal to folderId, so unassigned manga count toward no
        // non-default folder.
        return _assignments.Values.Count(v => v == folderId);
    }

    public bool IsMangaInFolder(string sourceId, string mangaId, string folderId)
    {
        // Goes through GetFolderForManga, so an unassigned manga counts as being in the default
        // folder.
        return GetFolderForManga(sourceId, mangaId) == folderId;
    }

    public void RemoveMangaAssignment(string sourceId, string mangaId)
    {
        var key = $"{sourceId}::{mangaId}";
        // After removal the manga resolves to the default folder again.
        _assignments.Remove(key);
        Save();
    }

    private void Load()
    {
        try
        {
            if (File.Exists(_foldersPath))
            {
                var json = File.ReadAllText(_foldersPath);
                _folders = System.Text.Json.JsonSerializer.Deserialize<List<MangaFolder>>(json) ?? new();
            }
        }
        catch { _folders = new(); }

        try
        {
            if (File.Exists(_assignmentsPath))
            {
                var json = File.ReadAllText(_assignmentsPath);
                _assignments = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? new();
            }
        }
        catch { _assignments = new(); }
    }

    private void Save()
    {
        try
        {
            var options = new System.Text.Json.JsonSerializerOptions { WriteIndented = true };
            File.WriteAllText(_foldersPath, System.Text.Json.JsonSerializer.Serialize(_folders, options));
            File.WriteAllText(_assignmentsPath, System.Text.Json.JsonSerializer.Serialize(_assignments, options));
        }
        catch { }
    }
}
