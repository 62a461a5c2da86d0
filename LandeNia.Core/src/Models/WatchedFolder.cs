/*
 * Mutable settings for one folder that is watched for new files and tied to a library by
 * LibraryId.
 */
namespace LandeNia.Core.Models;

public sealed class WatchedFolder
{
    public long Id { get; set; }
    public long LibraryId { get; set; }
    public string Path { get; set; } = string.Empty;
    /// <summary>
    /// New folders default to recursive and enabled.
    /// </summary>
    public bool Recursive { get; set; } = true;
    public bool Enabled { get; set; } = true;
    public DateTimeOffset? LastScanAt { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
}
