namespace LandeNia.Core.Models;

/// <summary>Progress report while a scan runs.</summary>
public sealed record ScanProgress(int Processed, int? Total, string CurrentPath);
