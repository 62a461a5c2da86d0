/*
 * Reads HEIC/HEIF dimensions and brand through the injected reader on the thread pool. Width and
 * height fill the result's size fields, and the brand becomes the only extra pair. Reader
 * exceptions are logged as warnings and yield an empty result instead of propagating.
 */
using LandeNia.Core.Interfaces;
using LandeNia.Preview.Heic;
using Microsoft.Extensions.Logging;

namespace LandeNia.Preview.Providers;

/// <summary>HEIC/HEIF: dimensions and brand.</summary>
public sealed class HeicMetadataProvider : IMetadataProvider
{
    private static readonly string[] Extensions = { ".heic", ".heif" };
    private readonly IHeicReader _reader;
    private readonly ILogger<HeicMetadataProvider> _logger;

    public HeicMetadataProvider(IHeicReader reader, ILogger<HeicMetadataProvider> logger)
    {
        _reader = reader;
        _logger = logger;
    }

    public IReadOnlyCollection<string> SupportedExtensions => Extensions;

    public bool CanHandle(string filePath) =>
        Extensions.Contains(Path.GetExtension(filePath), StringComparer.OrdinalIgnoreCase);

    public Task<AssetMetadataResult> ExtractAsync(string filePath, CancellationToken ct) =>
        Task.Run(() =>
        {
            try
            {
                var model = _reader.Read(filePath);
                var items = new List<KeyValuePair<string, string>>();
                // A null, empty or whitespace brand is left out entirely, so the extra list can be
                // empty while the dimensions are still returned.
                if (!string.IsNullOrWhiteSpace(model.Brand)) items.Add(new("Brand", model.Brand!));
                return new AssetMetadataResult(model.Width, model.Height, Extra: items);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "HEIC metadata failed for {Path}", filePath);
                return new AssetMetadataResult();
            }
        }, ct);
}
