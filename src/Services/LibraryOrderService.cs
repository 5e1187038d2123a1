/*
 * Persists two orderings under AppPaths.DataRoot: the library as a list of "sourceId::mangaId"
 * keys, and, per category name, a list of extension ids. Mutators edit the in-memory list and then
 * call Save, which writes both JSON files, each in its own try so one failed write does not stop
 * the other. Move operations remove the item before locating the target, so positions are counted
 * in the list without the moved item.
 */
namespace Tanuki.Services;

public sealed class LibraryOrderService
{
    private readonly string _libraryPath;
    private readonly string _extensionPath;

    private List<string> _libraryOrder = new();
    private Dictionary<string, List<string>> _extensionOrder = new();

    public IReadOnlyList<string> LibraryOrder => _libraryOrder;

    public LibraryOrderService()
    {
        var dir = AppPaths.DataRoot;
        Directory.CreateDirectory(dir);
        _libraryPath = Path.Combine(dir, "library_order.json");
        _extensionPath = Path.Combine(dir, "extension_order.json");
        Load();
    }

    // --- Library order ---

    public int GetLibraryIndex(string sourceId, string mangaId)
    {
        var key = $"{sourceId}::{mangaId}";
        var idx = _libraryOrder.IndexOf(key);
        // Untracked items get int.MaxValue, so sorting by this index puts them after every tracked
        // item; IndexOf makes each lookup linear in the list length.
        return idx >= 0 ? idx : int.MaxValue;
    }

    public void SetLibraryOrder(IEnumerable<(string sourceId, string mangaId)> order)
    {
        _libraryOrder = order.Select(o => $"{o.sourceId}::{o.mangaId}").ToList();
        Save();
    }

    /// <summary>
    /// Prepends the given manga, in the order supplied (newest first), to the
    /// persisted library order, skipping any that are already tracked.
    /// Existing entries keep their relative order. Returns whether the list
    /// actually changed.
    /// </summary>
    public bool RegisterDownloads(IEnumerable<(string sourceId, string mangaId)> newestFirst)
    {
        // Seeding the set with existing keys also drops repeats within the input. Example: order
        // [a, b] with input [c, a, d, c] becomes [c, d, a, b].
        var existing = new HashSet<string>(_libraryOrder);
        var newKeys = new List<string>();
        foreach (var (sourceId, mangaId) in newestFirst)
        {
            var key = $"{sourceId}::{mangaId}";
            if (existing.Add(key))
                newKeys.Add(key);
        }

        if (newKeys.Count == 0)
            return false;

        _libraryOrder.InsertRange(0, newKeys);
        Save();
        return true;
    }

    public void MoveBefore(string sourceId, string mangaId, string targetSourceId, string targetMangaId)
    {
        var key = $"{sourceId}::{mangaId}";
        var targetKey = $"{targetSourceId}::{targetMangaId}";
        if (key == targetKey) return;

        // Example: in [a, b, c], moving a before c leaves [b, c], finds c at 1 and yields [b, a,
        // c]. An untracked target sends the item to the end.
        _libraryOrder.Remove(key);
        var targetIdx = _libraryOrder.IndexOf(targetKey);
        if (targetIdx < 0) targetIdx = _libraryOrder.Count;
        _libraryOrder.Insert(targetIdx, key);
        Save();
    }

    public void ReorderLibraryItem(string sourceId, string mangaId, int targetIndex)
    {
        var key = $"{sourceId}::{mangaId}";
        _libraryOrder.Remove(key);
        // Only the upper bound is clamped, against the list after removal: moving a in [a, b, c]
        // to index 5 clamps to 2 and gives [b, c, a].
        if (targetIndex > _libraryOrder.Count) targetIndex = _libraryOrder.Count;
        _libraryOrder.Insert(targetIndex, key);
        Save();
    }

    // --- Extension order ---

    public IReadOnlyList<string> GetExtensionOrder(string category)
    {
        // Returns the stored list itself when present, so later moves show through it; an unknown
        // category gets a fresh empty list that is not stored.
        return _extensionOrder.TryGetValue(category, out var list) ? list : new List<string>();
    }

    public void SetExtensionOrder(string category, IEnumerable<string> extensionIds)
    {
        _extensionOrder[category] = extensionIds.ToList();
        Save();
    }

    public void MoveExtensionBefore(string category, string extensionId, string targetExtensionId)
    {
        if (extensionId == targetExtensionId) return;

        // A category with no saved order gets a list registered on demand, so the first move
        // creates its entry in the file.
        if (!_extensionOrder.TryGetValue(category, out var list))
        {
            list = new List<string>();
            _extensionOrder[category] = list;
        }

        list.Remove(extensionId);
        var targetIdx = list.IndexOf(targetExtensionId);
        if (targetIdx < 0) targetIdx = list.Count;
        list.Insert(targetIdx, extensionId);
        Save();
    }

    public void MoveExtensionToEnd(string category, string extensionId)
    {
        if (!_extensionOrder.TryGetValue(category, out var list))
        {
            list = new List<string>();
            _extensionOrder[category] = list;
        }

        // Removing first keeps the id from appearing twice when it is already listed.
        list.Remove(extensionId);
        list.Add(extensionId);
        Save();
    }

    public void ReorderExtension(string category, string extensionId, int targetIndex)
    {
        if (!_extensionOrder.TryGetValue(category, out var list))
        {
            list = new List<string>();
            _extensionOrder[category] = list;
        }

        list.Remove(extensionId);
        if (targetIndex > list.Count) targetIndex = list.Count;
        list.Insert(targetIndex, extensionId);
        Save();
    }

    // --- Persistence ---

    private void Load()
    {
        try
        {
            if (File.Exists(_libraryPath))
            {
                var json = File.ReadAllText(_libraryPath);
                _libraryOrder = System.Text.Json.JsonSerializer.Deserialize<List<string>>(json) ?? new();
            }
        }
        catch { _libraryOrder = new(); }

        try
        {
            if (File.Exists(_extensionPath))
            {
                var json = File.ReadAllText(_extensionPath);
                // A malformed file resets only its own ordering.
                _extensionOrder = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, List<string>>>(json) ?? new();
            }
        }
        catch { _extensionOrder = new(); }
    }

    private void Save()
    {
        var options = new System.Text.Json.JsonSerializerOptions { WriteIndented = true };
        try { File.WriteAllText(_libraryPath, System.Text.Json.JsonSerializer.Serialize(_libraryOrder, options)); } catch { }
        try { File.WriteAllText(_extensionPath, System.Text.Json.JsonSerializer.Serialize(_extensionOrder, options)); } catch { }
    }
}
