namespace LandeNia.Preview.Raw;

/// <summary>
/// A camera RAW file's embedded preview and the camera identity it may carry,
/// read from the container rather than the pixels.
/// </summary>
public sealed class RawModel
{
    /// <summary>The preview JPEG's bytes, unset when the file embeds none.</summary>
    /// <remarks>
    /// A normal outcome, not an error: plenty of RAW files are exported without one.
    /// </remarks>
    public byte[]? Preview { get; set; }

    /// <summary>Camera maker from EXIF, null when the file has none.</summary>
    public string? Make { get; set; }

    /// <summary>Camera model from EXIF, null when the file has none.</summary>
    public string? Model { get; set; }
}
