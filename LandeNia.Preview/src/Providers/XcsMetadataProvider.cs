/*
 * Describes an xTool Creative Space file. The reader reports whether it is a zip package or a JSON
 * document and whether it carries an embedded preview, and ExtractAsync turns that into labeled
 * pairs. Without an embedded preview it asks CompanionPreviewResolver for a neighboring file and
 * names it. Reader exceptions are logged and give an empty result.
 */
using LandeNia.Core.Interfaces;
using LandeNia.Preview.Xcs;
using Microsoft.Extensions.Logging;

namespace LandeNia.Preview.Providers;

/// <summary>xTool Creative Space: container kind, preview source, companion file.</summary>
public sealed class XcsMetadataProvider : IMetadataProvider
{
    private static readonly string[] Extensions = { ".xcs" };
    private readonly IXcsReader _reader;
    private readonly ILogger<XcsMetadataProvider> _logger;

    public XcsMetadataProvider(IXcsReader reader, ILogger<XcsMetadataProvider> logger)
    {
        _reader = reader;
        _logger = logger;
    }

    public IReadOnlyCollection<string> SupportedExtensions => Extensions;

    public bool CanHandle(string filePath) =>
        filePath.EndsWith(".xcs", StringComparison.OrdinalIgnoreCase);

    public Task<AssetMetadataResult> ExtractAsync(string filePath, CancellationToken ct) =>
        Task.Run(() =>
        {
            try
            {
                var model = _reader.Read(filePath);
                var items = new List<KeyValuePair<string, string>>
                {
                    new("Container", model.IsZipPackage ? "Package (zip)" : "Document (json)"),
                    new("Preview", model.Preview is { Length: > 0 } ? "Embedded" : "None")
                };
                // The companion lookup runs only when Preview is null; a non-null but zero-length
                // preview shows "None" and skips the search.
                if (model.Preview is null && CompanionPreviewResolver.FindCompanion(filePath) is { } companion)
                    items.Add(new("Companion", Path.GetFileName(companion)));

                // No size or entity fields are set; the result carries only the extra pairs.
                return new AssetMetadataResult(Extra: items);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "xTool metadata failed for {Path}", filePath);
                return new AssetMetadataResult();
            }
        }, ct);
}
