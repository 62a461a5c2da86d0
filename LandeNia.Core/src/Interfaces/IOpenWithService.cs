using LandeNia.Core.Models;

namespace LandeNia.Core.Interfaces;

/// <summary>
/// Per-file-extension external apps ("Open with…") with exactly one default. Stored as one
/// JSON value under the setting <c>open_with</c>.
/// </summary>
public interface IOpenWithService
{
    /// <summary>All registered apps for the extension (extension lower-case with dot).</summary>
    IReadOnlyList<ExternalApp> GetAppsFor(string extension);

    /// <summary>The default app for the extension, or <c>null</c> when none is registered.</summary>
    ExternalApp? GetDefaultFor(string extension);

    /// <summary>Registers an app (derives the friendly name from the executable when
    /// none is given); the first registered app becomes the default automatically.</summary>
    ExternalApp AddApp(string extension, string exePath, string? friendlyName = null);

    void SetDefault(string extension, string appPath);

    void RemoveApp(string extension, string appPath);
}
