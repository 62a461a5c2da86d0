/*
 * Tries to decode HEIC/HEIF bytes through EmbeddedImageRenderer, and when the file is absent,
 * larger than 64 MiB or undecodable, renders a same-named companion instead; if neither works it
 * returns an unsupported result.
 */
using SkiaSharp;
using LandeNia.Preview.Rendering;
using LandeNia.Core.Interfaces;
using LandeNia.Core.Models;
using Microsoft.Extensions.Logging;

namespace LandeNia.Preview.Providers;

/// <summary>
/// HEIC/HEIF decodes where the platform's image decoder supports it; everywhere else the
/// companion fallback covers iPhone exports that carry a JPG/PNG sibling.
/// </summary>
public sealed class HeicPreviewProvider : IPreviewProvider
{
    private static readonly string[] Extensions = [".heic", ".heif"];
    private const long MaxDecodeBytes = 64L * 1024 * 1024;

    private readonly CompanionPreviewResolver _companions;
    private readonly ILogger<HeicPreviewProvider> _logger;

    public HeicPreviewProvider(CompanionPreviewResolver companions, ILogger<HeicPreviewProvider> logger)
    {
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
            var info = new FileInfo(filePath);
            // The size check comes before ReadAllBytesAsync because the whole file is loaded into
            // memory; an oversized or missing file skips decoding and goes straight to the
            // companion.
            if (info.Exists && info.Length <= MaxDecodeBytes)
            {
                var bytes = await File.ReadAllBytesAsync(filePath, ct);
                var heic = EmbeddedImageRenderer.Render(bytes, request, "heic_decode_unavailable");
                // A failed decode result is discarded, so its heic_decode_unavailable code never
                // reaches the caller; the companion outcome or the unsupported failure replaces
                // it.
                if (heic.Success)
                {
                    return heic;
                }
            }

            return await _companions.TryRenderCompanionAsync(filePath, request, ct)
                ?? PreviewResult.Failed("unsupported", "HEIC decode unavailable — no companion export found");
        }
        catch (OperationCanceledException)
        {
            // Cancellation, including from ReadAllBytesAsync, propagates instead of being logged
            // as a failure.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "HEIC preview failed for {Path}", filePath);
            return PreviewResult.Failed("preview_failed", ex.Message);
        }
    }
}
