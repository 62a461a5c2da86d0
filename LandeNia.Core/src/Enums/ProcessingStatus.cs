namespace LandeNia.Core.Enums;

/// <summary>
/// Lifecycle state of the local processing pipeline for one asset.
/// </summary>
public enum ProcessingStatus
{
    /// <summary>Indexed, preview and metadata not yet produced.</summary>
    Pending,

    /// <summary>Preview or metadata generation is running.</summary>
    Processing,

    /// <summary>Preview and metadata are available in the local cache.</summary>
    Ready,

    /// <summary>A processing step failed; details are on the asset record.</summary>
    Failed,

    /// <summary>No preview provider exists for this format.</summary>
    Unsupported,
}
