/*
 * Gives camera RAW files a PNG thumbnail. The reader parses the file on the thread pool, and a
 * non-empty embedded preview is decoded by EmbeddedImageRenderer and returned only on success.
 * Otherwise the companion resolver is tried, and raw_no_preview is the answer when that too yields
 * nothing. Cancellation is rethrown; other errors are logged and returned as preview_failed.
 */
using LandeNia.Core.Interfaces;
using LandeNia.Core.Models;
using LandeNia.Preview.Raw;
using LandeNia.Preview.Rendering;
using Microsoft.Extensions.Logging;

namespace LandeNia.Preview.Providers;

/// <summary>Camera RAW: the container's embedded preview, else a companion render.</summary>
public sealed class RawPreviewProvider : IPreviewProvider
{
    private static readonly string[] Extensions =
    {
        ".dng", ".cr2", ".cr3", ".nef", ".arw", ".orf", ".rw2", ".raf", ".pef", ".srw", ".raw"
    };

    private readonly IRawReader _reader;
    private readonly CompanionPreviewResolver _companions;
    private readonly ILogger<RawPreviewProvider> _logger;

    public RawPreviewProvider(IRawReader reader, CompanionPreviewResolver companions, ILogger<RawPreviewProvider> logger)
    {
        _reader = reader;
        _companions = companions;
        _logger = logger;
    }

    public IReadOnlyCollection<string> SupportedExtensions => Extensions;

    /// <summary>
    /// The match ignores case, so ".NEF" is handled like ".nef".
    /// </summary>
    public bool CanHandle(string filePath) =>
        Extensions.Contains(Path.GetExtension(filePath), StringComparer.OrdinalIgnoreCase);

    public async Task<PreviewResult> GeneratePreviewAsync(string filePath, PreviewRequest request, CancellationToken ct)
    {
        try
        {
            var model = await Task.Run(() => _reader.Read(filePath), ct);
            // A null or zero-length preview skips decoding and goes straight to the companion
            // route.
            if (model.Preview is { Length: > 0 })
            {
                var fromBytes = EmbeddedImageRenderer.Render(model.Preview, request, "raw_preview_unreadable");
                // A failed decode is dropped rather than returned, so a companion file still gets
                // its chance.
                if (fromBytes.Success)
                    return fromBytes;
            }

            return await _companions.TryRenderCompanionAsync(filePath, request, ct)
                ?? PreviewResult.Failed("raw_no_preview", "No embedded preview found in RAW file");
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "RAW preview failed for {Path}", filePath);
            return PreviewResult.Failed("preview_failed", ex.Message);
        }
    }
}
