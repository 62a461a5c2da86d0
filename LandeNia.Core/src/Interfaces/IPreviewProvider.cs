using LandeNia.Core.Models;

namespace LandeNia.Core.Interfaces;

/// <summary>
/// Contract every preview provider must implement.
/// </summary>
public interface IPreviewProvider
{
    /// <summary>Extensions this provider understands (lower-case, with dot).</summary>
    IReadOnlyCollection<string> SupportedExtensions { get; }

    /// <summary>Returns true when this provider supports the file's extension (lower-case, with dot).</summary>
    bool CanHandle(string filePath);

    /// <summary>
    /// Generates a preview for the file and reports how it was produced.
    /// Cancellation must stop work promptly for the UI.
    /// Providers must not throw for format problems — return a result describing the
    /// outcome instead. Exceptions are for unexpected failures.
    /// </summary>
    Task<PreviewResult> GeneratePreviewAsync(
        string filePath,
        PreviewRequest request,
        CancellationToken cancellationToken);
}
