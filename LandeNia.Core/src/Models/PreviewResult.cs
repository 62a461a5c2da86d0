namespace LandeNia.Core.Models;

/// <summary>Outcome of a preview attempt. Failures carry an error code.</summary>
public sealed record PreviewResult(
    bool Success,
    string? CachePath,
    int Width,
    int Height,
    string? ErrorCode = null,
    string? ErrorMessage = null)
{
    public static PreviewResult Ok(string path, int width, int height)
        => new(true, path, width, height);

    public static PreviewResult Failed(string code, string? message = null)
        => new(false, null, 0, 0, code, message);
}
