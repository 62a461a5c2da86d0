/*
 * Uses the preview image that IXcsReader extracts from an xTool project, drawing it through
 * EmbeddedImageRenderer; if it is missing or unreadable, a companion export is rendered instead,
 * and failing that the result is xcs_no_preview.
 */
using LandeNia.Preview.Rendering;
using LandeNia.Preview.Xcs;
using LandeNia.Core.Interfaces;
using LandeNia.Core.Models;
using Microsoft.Extensions.Logging;

namespace LandeNia.Preview.Providers;

/// <summary>
/// xTool Creative Space ships a PNG preview inside its manifest; fall back to
/// a companion export with the same base name (<c>name.png</c>) when none is embedded.
/// </summary>
public sealed class XcsPreviewProvider : IPreviewProvider
{
    private static readonly string[] Extensions = [".xcs"];

    private readonly IXcsReader _reader;
    private readonly CompanionPreviewResolver _companions;
    private readonly ILogger<XcsPreviewProvider> _logger;

    public XcsPreviewProvider(IXcsReader reader, CompanionPreviewResolver companions, ILogger<XcsPreviewProvider> logger)
    {
        _reader = reader;
        _companions = companions;
        _logger = logger;
    }

    public IReadOnlyCollection<string> SupportedExtensions => Extensions;

    public bool CanHandle(string filePath) =>
        Path.GetExtension(filePath).Equals(".xcs", StringComparison.OrdinalIgnoreCase);

    public async Task<PreviewResult> GeneratePreviewAsync(string filePath, PreviewRequest request, CancellationToken ct)
    {
        try
        {
            // If the reader throws, the catch below returns preview_failed and no companion lookup
            // is attempted.
            var model = await Task.Run(() => _reader.Read(filePath), ct);
            if (model.Preview is { Length: > 0 } preview)
            {
                var rendered = EmbeddedImageRenderer.Render(preview, request, "xcs_preview_unreadable");
                // An unreadable embedded preview is not returned; the companion lookup gets a
                // chance first.
                if (rendered.Success)
                {
                    return rendered;
                }
            }

            // Null from the resolver covers both a missing companion file and a companion that no
            // provider could render.
            return await _companions.TryRenderCompanionAsync(filePath, request, ct)
                ?? PreviewResult.Failed("xcs_no_preview", "xTool project carries no embedded preview");
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "xTool preview failed for {Path}", filePath);
            return PreviewResult.Failed("preview_failed", ex.Message);
        }
    }
}
