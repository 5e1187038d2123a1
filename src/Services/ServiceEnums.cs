namespace Tanuki.Services;

/// <summary>Saved by name (ToString / Enum.TryParse) in the app settings.</summary>
public enum ReadingMode { SinglePage, DoublePage, LongStrip }

/// <summary>Queued is the default: Enqueue never sets it, and the pump picks Queued jobs.</summary>
public enum DownloadJobState { Queued, Running, Completed, Failed }

public enum EpubParagraphStyle { Body, Heading, SubHeading, Quote }

public enum PlusStatus { Free, Active }
