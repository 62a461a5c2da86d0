/*
 * Generates previews for LightBurn projects: the injected reader parses the file on the thread
 * pool, and a non-empty stored thumbnail is rendered through EmbeddedImageRenderer. When there is
 * no thumbnail or it fails to render, the companion resolver is tried, and only if that also
 * yields nothing is no_embedded_preview returned. Cancellation is rethrown; other exceptions,
 * including ones from the reader or resolver, are logged and become a preview_failed result.
 */
using LandeNia.Core.Interfaces;
using LandeNia.Core.Models;
using LandeNia.Preview.Lightburn;
using LandeNia.Preview.Rendering;
using Microsoft.Extensions.Logging;

namespace LandeNia.Preview.Providers;

public sealed class LightburnPreviewProvider : IPreviewProvider
{
    private static readonly string[] Extensions = [".lbrn", ".lbrn2"];
    private readonly ILightburnReader _reader;
    private readonly CompanionPreviewResolver _companions;
    private readonly ILogger<LightburnPreviewProvider> _logger;

    public LightburnPreviewProvider(ILightburnReader reader, CompanionPreviewResolver companions,
        ILogger<LightburnPreviewProvider> logger)
    {
        _reader = reader;
        _companions = companions;
        _logger = logger;
    }

    public IReadOnlyCollection<string> SupportedExtensions => Extensions;

    public bool CanHandle(string filePath) =>
        Extensions.Contains(Path.GetExtension(filePath), StringComparer.OrdinalIgnoreCase);

    public async Task<PreviewResult> GeneratePreviewAsync(string filePath, PreviewRequest request, CancellationToken ct)
    {
        try
        {
            var project = await Task.Run(() => _reader.Read(filePath), ct);
            if (project.Thumbnail is { Length: > 0 } thumbnail)
            {
                PreviewResult embedded = EmbeddedImageRenderer.Render(thumbnail, request, "lightburn_thumbnail_unreadable");
                // A failed render is not returned, so an unreadable thumbnail still gets the
                // companion fallback and its failure code is discarded.
                if (embedded.Success) return embedded;
            }

            // No usable embedded thumbnail; fall back to a companion export.
            var fromCompanion = await _companions.TryRenderCompanionAsync(filePath, request, ct);
            return fromCompanion ?? PreviewResult.Failed("no_embedded_preview", "LightBurn project has no stored preview");
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "LightBurn preview failed for {Path}", filePath);
            return PreviewResult.Failed("preview_failed", ex.Message);
        }
    }
}
