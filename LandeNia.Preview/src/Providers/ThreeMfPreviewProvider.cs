/*
 * Produces previews for .3mf files on the thread pool. After the injected reader parses the file,
 * a non-empty embedded thumbnail is tried first through EmbeddedImageRenderer; if it is missing or
 * fails to render, MeshRenderer draws the mesh itself, with threemf_empty as its empty-case code.
 * Cancellation is rethrown; other exceptions are logged and returned as preview_failed.
 */
using LandeNia.Core.Interfaces;
using LandeNia.Core.Models;
using LandeNia.Preview.Mesh;
using LandeNia.Preview.Rendering;
using Microsoft.Extensions.Logging;

namespace LandeNia.Preview.Providers;

public sealed class ThreeMfPreviewProvider : IPreviewProvider
{
    private static readonly string[] Extensions = [".3mf"];
    private readonly IThreeMfReader _reader;
    private readonly ILogger<ThreeMfPreviewProvider> _logger;

    public ThreeMfPreviewProvider(IThreeMfReader reader, ILogger<ThreeMfPreviewProvider> logger)
    {
        _reader = reader;
        _logger = logger;
    }

    public IReadOnlyCollection<string> SupportedExtensions => Extensions;

    public bool CanHandle(string filePath) =>
        Path.GetExtension(filePath).Equals(".3mf", StringComparison.OrdinalIgnoreCase);

    public Task<PreviewResult> GeneratePreviewAsync(string filePath, PreviewRequest request, CancellationToken ct) =>
        Task.Run(() =>
        {
            try
            {
                ThreeMfModel model = _reader.Read(filePath);
                ct.ThrowIfCancellationRequested();

                if (model.Thumbnail is { Length: > 0 } thumbnail)
                {
                    PreviewResult embedded = EmbeddedImageRenderer.Render(thumbnail, request, "threemf_thumbnail_unreadable");
                    // A failed thumbnail render is dropped and the mesh path is taken instead, so
                    // its failure code never reaches the caller.
                    if (embedded.Success) return embedded;
                }

                return MeshRenderer.Render(model, request, "threemf_empty");
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "3MF preview failed for {Path}", filePath);
                return PreviewResult.Failed("preview_failed", ex.Message);
            }
        }, ct);
}
