namespace LandeNia.Core.Interfaces;

/// <summary>
/// Lightweight per-file metadata enrichment. Separate from <see cref="IPreviewProvider"/>:
/// metadata is a cheap header read (dimensions, page count, format yes/no), never a
/// render benchmark.
/// </summary>
public interface IMetadataProvider
{
    /// <summary>Extensions this provider understands (lower-case, with dot).</summary>
    IReadOnlyCollection<string> SupportedExtensions { get; }

    bool CanHandle(string filePath);

    /// <summary>Always returns a result (never null): empty fields instead of an
    /// exception when the file cannot be header-read — the asset pipeline decides
    /// whether that is a "failed" status or just "not enough information".</summary>
    Task<AssetMetadataResult> ExtractAsync(string filePath, CancellationToken cancellationToken);
}
