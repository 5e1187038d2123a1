namespace Tanuki.Models;

/// <summary>
/// What every built-in source offers: details, chapters and pages of a title, and the browsing
/// half (home sections, view more, search and its tags). Paging tokens are the Metadata of the
/// previous PagedResults; null asks for the first page.
/// </summary>
public interface IMangaSource
{
    SourceInfo Info { get; }
    Task<SourceManga> GetMangaDetailsAsync(string mangaId);
    Task<List<Chapter>> GetChaptersAsync(string mangaId);
    Task<ChapterDetails> GetChapterDetailsAsync(string mangaId, string chapterId);
    Task<PagedResults> GetSearchResultsAsync(SearchRequest query, object? metadata = null);
    Task<List<TagSection>> GetSearchTagsAsync();
    Task<List<HomeSection>> GetHomePageSectionsAsync();
    Task<PagedResults> GetViewMoreItemsAsync(string sectionId, object? metadata = null);
}

[Flags]
public enum SourceIntents
{
    None = 0,
    MangaChapters = 1,
    HomepageSections = 2,
    NovelChapters = 4,
    AudiobookTracks = 8
}

public enum SourceContentType { Manga, Novel, Audiobook }

public enum MangaStatus { Unknown, Ongoing, Completed, Hiatus, Cancelled }

public enum HomeSectionType { SingleRowNormal, Featured }

public sealed class SourceInfo
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string Version { get; init; }
    public required string Author { get; init; }
    public required string Description { get; init; }
    public string? WebsiteBaseUrl { get; init; }
    public SourceIntents Intents { get; init; }
    public SourceContentType ContentType { get; init; } = SourceContentType.Manga;
}

public sealed class SourceManga
{
    public required string Id { get; init; }
    public required MangaInfo MangaInfo { get; init; }
}

public sealed class MangaInfo
{
    public required string Title { get; init; }
    public List<string> Titles { get; init; } = [];
    public string? Author { get; init; }
    public string? Artist { get; init; }
    public string? Description { get; init; }
    public string? Image { get; init; }
    public MangaStatus Status { get; init; }
    public List<Tag> Tags { get; init; } = [];
    public string? Language { get; init; }
}

public sealed class PartialSourceManga
{
    public required string MangaId { get; init; }
    public required string Title { get; init; }
    public string? Image { get; init; }
    public string? Subtitle { get; init; }
}

/// <summary>Saved inside download_queue.json, so it keeps public setters for System.Text.Json.</summary>
public sealed class Chapter
{
    public string Id { get; set; } = "";
    public string MangaId { get; set; } = "";
    public double ChapterNumber { get; set; }
    public double? VolumeNumber { get; set; }
    public string? Name { get; set; }
    public string? Language { get; set; }
    public string? ScanlationGroup { get; set; }
    public int PageCount { get; set; }
    public DateTime? PublishedAt { get; set; }
    public int SortingIndex { get; set; }
}

public sealed class ChapterDetails
{
    public required string Id { get; init; }
    public required string MangaId { get; init; }
    public List<string> Pages { get; init; } = [];
    public string? EpubUrl { get; init; }
    public string? AudioUrl { get; init; }
    public TimeSpan? AudioDuration { get; init; }
}

public sealed class PagedResults
{
    public List<PartialSourceManga> Results { get; init; } = [];
    /// <summary>The token of the next page; null means there are no more pages.</summary>
    public object? Metadata { get; init; }
}

public sealed class HomeSection
{
    public required string Id { get; init; }
    public required string Title { get; init; }
    public List<PartialSourceManga> Items { get; init; } = [];
    public bool ContainsMoreItems { get; init; }
    public HomeSectionType Type { get; set; }
}

public sealed class TagSection
{
    public required string Id { get; init; }
    public required string Label { get; init; }
    public List<Tag> Tags { get; init; } = [];
}

public sealed class Tag
{
    public required string Id { get; init; }
    public required string Label { get; init; }
}

public sealed class SearchRequest
{
    public string? Title { get; init; }
    public List<Tag> IncludedTags { get; init; } = [];
    public List<Tag> ExcludedTags { get; init; } = [];
}

/// <summary>A row of the source catalogue: the source's own SourceInfo values plus its category.</summary>
public sealed class ExtensionEntry
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string Version { get; init; }
    public required string Author { get; init; }
    public required string Description { get; init; }
    public string WebsiteBaseUrl { get; init; } = "";
    public required string RepoName { get; init; }
}
