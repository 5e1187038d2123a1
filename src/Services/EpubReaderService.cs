/*
 * Two plain holders for a chapter and its paragraphs sit beside a service that stores user-defined
 * extension categories and a source-id-to-category map as indented JSON under AppPaths.DataRoot.
 * The constructor builds both paths and loads them once; each mutating method changes the
 * in-memory list or dictionary and then calls Save, which rewrites both files. Category names are
 * compared ignoring case, while source ids are dictionary keys compared exactly.
 */
namespace Tanuki.Services;

public sealed class EpubChapter
{
    public int Index { get; set; }
    public string Title { get; set; } = "";
    public List<EpubParagraph> Paragraphs { get; set; } = new();
}

public sealed class EpubParagraph
{
    public EpubParagraphStyle Style { get; set; }
    public string Text { get; set; } = "";
}

public sealed class ExtensionCategoryService
{
    private readonly string _categoriesPath;
    private readonly string _assignmentsPath;

    private List<string> _customCategories = new();
    /// <summary>
    /// Keyed by source id with the default comparer, so lookups are case-sensitive; a source with
    /// no entry gets whatever default the caller passes to GetCategoryForSource.
    /// </summary>
    private Dictionary<string, string> _assignments = new();

    public IReadOnlyList<string> CustomCategories => _customCategories;
    public IReadOnlyDictionary<string, string> Assignments => _assignments;

    public ExtensionCategoryService()
    {
        var dir = AppPaths.DataRoot;
        Directory.CreateDirectory(dir);
        _categoriesPath = Path.Combine(dir, "extension_categories.json");
        _assignmentsPath = Path.Combine(dir, "extension_category_assignments.json");
        Load();
    }

    public string GetCategoryForSource(string sourceId, string defaultCategory)
    {
        return _assignments.TryGetValue(sourceId, out var cat) ? cat : defaultCategory;
    }

    public void AssignSourceToCategory(string sourceId, string categoryName)
    {
        _assignments[sourceId] = categoryName;
        Save();
    }

    public void RemoveAssignment(string sourceId)
    {
        _assignments.Remove(sourceId);
        Save();
    }

    /// <summary>
    /// The duplicate check ignores case, but a non-empty result is the caller's trimmed text: with
    /// "Comics" stored, CreateCategory(" comics ") saves nothing and returns "comics". Blank input
    /// returns an empty string.
    /// </summary>
    public string CreateCategory(string name)
    {
        var trimmed = name.Trim();
        if (string.IsNullOrEmpty(trimmed)) return "";
        if (!_customCategories.Contains(trimmed, StringComparer.OrdinalIgnoreCase))
        {
            _customCategories.Add(trimmed);
            Save();
        }
        return trimmed;
    }

    public void DeleteCategory(string name)
    {
        _customCategories.RemoveAll(c => c.Equals(name, StringComparison.OrdinalIgnoreCase));
        // Move any assigned sources back to the default category
        var toRemove = _assignments.Where(kv => kv.Value.Equals(name, StringComparison.OrdinalIgnoreCase))
            .Select(kv => kv.Key).ToList();
        foreach (var key in toRemove) _assignments.Remove(key);
        Save();
    }

    public void RenameCategory(string oldName, string newName)
    {
        // Only the first case-insensitive match is replaced, with newName stored untrimmed;
        // assignments are rewritten even when no custom category matched.
        var idx = _customCategories.FindIndex(c => c.Equals(oldName, StringComparison.OrdinalIgnoreCase));
        if (idx >= 0) _customCategories[idx] = newName;
        // Update assignments pointing to old name
        var updates = _assignments.Where(kv => kv.Value.Equals(oldName, StringComparison.OrdinalIgnoreCase))
            .Select(kv => kv.Key).ToList();
        foreach (var key in updates) _assignments[key] = newName;
        Save();
    }

    /// <summary>
    /// Each file is read in its own try: a missing file leaves that collection empty, and a
    /// malformed one resets only that collection, so the other still loads.
    /// </summary>
    private void Load()
    {
        try
        {
            if (File.Exists(_categoriesPath))
            {
                var json = File.ReadAllText(_categoriesPath);
                _customCategories = System.Text.Json.JsonSerializer.Deserialize<List<string>>(json) ?? new();
            }
        }
        catch { _customCategories = new(); }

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

    /// <summary>
    /// Both files are written on every call; any I/O or serialization error is swallowed, leaving
    /// memory ahead of disk.
    /// </summary>
    private void Save()
    {
        try
        {
            var options = new System.Text.Json.JsonSerializerOptions { WriteIndented = true };
            File.WriteAllText(_categoriesPath, System.Text.Json.JsonSerializer.Serialize(_customCategories, options));
            File.WriteAllText(_assignmentsPath, System.Text.Json.JsonSerializer.Serialize(_assignments, options));
        }
        catch { }
    }
}
