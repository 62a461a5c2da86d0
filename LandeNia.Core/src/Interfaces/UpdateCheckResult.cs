using LandeNia.Core.Models;

namespace LandeNia.Core.Interfaces;

/// <summary>
/// The outcome of asking the update endpoint "is there a newer version?".
/// When <see cref="IsUpdateAvailable"/> is false there is simply no manifest.
/// </summary>
public sealed record UpdateCheckResult(
    bool IsUpdateAvailable,
    string CurrentVersion,
    UpdateManifest? Manifest,
    string? Error = null);
