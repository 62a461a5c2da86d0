namespace LandeNia.App.ViewModels;

/// <summary>A watched folder flattened for display.</summary>
public sealed record WatchedFolderRow(long Id, string Path);
