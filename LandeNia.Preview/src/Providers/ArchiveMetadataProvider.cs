/*
 * Turns a zip archive into display metadata. The injected reader parses the file into a model, and
 * ExtractAsync maps its counts, total uncompressed size, cover presence and first top-level names
 * into label/value pairs. The work runs on the thread pool, and an exception from reading or
 * mapping is logged and becomes an empty result instead of propagating.
 */
using LandeNia.Core.Interfaces;
using LandeNia.Preview.Archive;
using Microsoft.Extensions.Logging;

namespace LandeNia.Preview.Providers;

/// <summary>Archive inspector: counts, sizes, contents - and the embedded cover when there is one.</summary>
public sealed class ArchiveMetadataProvider : IMetadataProvider
{
    private static readonly string[] Extensions = { ".zip" };
    private readonly IArchiveReader _reader;
    private readonly ILogger<ArchiveMetadataProvider> _logger;

    public ArchiveMetadataProvider(IArchiveReader reader, ILogger<ArchiveMetadataProvider> logger)
    {
        _reader = reader;
        _logger = logger;
    }

    public IReadOnlyCollection<string> SupportedExtensions => Extensions;

    /// <summary>
    /// Matches on the suffix alone, which agrees with SupportedExtensions because that array holds
    /// only ".zip".
    /// </summary>
    public bool CanHandle(string filePath) =>
        filePath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase);

    public Task<AssetMetadataResult> ExtractAsync(string filePath, CancellationToken ct) =>
        Task.Run(() =>
        {
            try
            {
                var model = _reader.Read(filePath);
                var entries = new List<KeyValuePair<string, string>>
                {
                    new("Files", model.FileCount.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)),
                    new("Entries", model.EntryCount.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)),
                    new("Uncompressed", MetadataFormat.Size(model.TotalUncompressed)),
                    new("Cover", model.Preview is { Length: > 0 } ? "Embedded" : "None")
                };
                // At most eight top-level names are listed; an archive with twelve shows the first
                // eight, with no marker for the rest.
                if (model.TopLevel.Count > 0)
                    entries.Add(new("Contains", string.Join(", ", model.TopLevel.Take(8))));

                return new AssetMetadataResult(EntityCount: model.FileCount, Extra: entries);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Archive metadata failed for {Path}", filePath);
                return new AssetMetadataResult();
            }
        }, ct);
}
