using LandeNia.Preview.Archive;
using LandeNia.Preview.Rendering;
using LandeNia.Core.Interfaces;
using LandeNia.Core.Models;
using Microsoft.Extensions.Logging;

namespace LandeNia.Preview.Providers;

/// <summary>
/// Indexes zip archives; a loose image in the container becomes their thumbnail,
/// otherwise a companion export or a rendering of the content listing is used.
/// </summary>
public sealed class ArchivePreviewProvider : IPreviewProvider
{
    private static readonly string[] Extensions = [".zip"];

    private readonly IArchiveReader _reader;
    private readonly CompanionPreviewResolver _companions;
    private readonly ILogger<ArchivePreviewProvider> _logger;

    public ArchivePreviewProvider(IArchiveReader reader, CompanionPreviewResolver companions, ILogger<ArchivePreviewProvider> logger)
    {
        _reader = reader;
        _companions = companions;
        _logger = logger;
    }

    public IReadOnlyCollection<string> SupportedExtensions => Extensions;

    public bool CanHandle(string filePath) =>
        Path.GetExtension(filePath).Equals(".zip", StringComparison.OrdinalIgnoreCase);

    public async Task<PreviewResult> GeneratePreviewAsync(string filePath, PreviewRequest request, CancellationToken ct)
    {
        try
        {
            var model = await Task.Run(() => _reader.Read(filePath), ct);

            // A loose image in the container serves as the archive's own thumbnail.
            if (model.Preview is { Length: > 0 } preview)
            {
                var rendered = EmbeddedImageRenderer.Render(preview, request, "archive_cover_unreadable");
                if (rendered.Success)
                {
                    return rendered;
                }
            }

            if (await _companions.TryRenderCompanionAsync(filePath, request, ct) is { } companion)
            {
                return companion;
            }

            // No cover and no exported sibling: the content listing is the preview.
            return ArchiveContentsRenderer.Render(model, Path.GetFileNameWithoutExtension(filePath), request);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Archive preview failed for {Path}", filePath);
            return PreviewResult.Failed("preview_failed", ex.Message);
        }
    }
}
