/*
 * Produces a preview for .cdr files by first looking for a PNG or JPEG preview image packaged
 * inside the file when it is a ZIP archive, and handing its bytes to EmbeddedImageRenderer. If
 * there is no such entry, the file cannot be read as a ZIP, or the embedded image fails to render,
 * the companion resolver is asked for a preview from a nearby export. Cancellation propagates to
 * the caller; any other exception is logged and turned into a failed result.
 */
using System.IO.Compression;
using LandeNia.Core.Interfaces;
using LandeNia.Core.Models;
using LandeNia.Preview.Rendering;
using Microsoft.Extensions.Logging;

namespace LandeNia.Preview.Providers;

public sealed class CdrPreviewProvider : IPreviewProvider
{
    private static readonly string[] Extensions = [".cdr"];
    private readonly CompanionPreviewResolver _companions;
    private readonly ILogger<CdrPreviewProvider> _logger;

    // Decoding a rogue oversized preview entry would blow memory.
    private const long MaxPreviewBytes = 8 * 1024 * 1024;

    public CdrPreviewProvider(CompanionPreviewResolver companions, ILogger<CdrPreviewProvider> logger)
    {
        _companions = companions;
        _logger = logger;
    }

    public IReadOnlyCollection<string> SupportedExtensions => Extensions;

    public bool CanHandle(string filePath) =>
        Path.GetExtension(filePath).Equals(".cdr", StringComparison.OrdinalIgnoreCase);

    public async Task<PreviewResult> GeneratePreviewAsync(string filePath, PreviewRequest request, CancellationToken ct)
    {
        try
        {
            // ZIP scanning and decompression are synchronous, so they run on the thread pool; a
            // null or empty result skips straight to the companion fallback.
            var packaged = await Task.Run(() => TryReadPackagedPreview(filePath), ct);
            if (packaged is { Length: > 0 })
            {
                PreviewResult result = EmbeddedImageRenderer.Render(packaged, request, "cdr_preview_unreadable");
                if (result.Success) return result;
            }

            // No usable packaged preview; fall back to a companion export.
            var fromCompanion = await _companions.TryRenderCompanionAsync(filePath, request, ct);
            // A null from the resolver means no companion was found, and the result then carries
            // the code "unsupported".
            return fromCompanion ?? PreviewResult.Failed("unsupported", "No embedded CorelDRAW preview");
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "CDR preview failed for {Path}", filePath);
            return PreviewResult.Failed("preview_failed", ex.Message);
        }
    }

    private static byte[]? TryReadPackagedPreview(string filePath)
    {
        try
        {
            using var zip = ZipFile.OpenRead(filePath);
            // Takes the first entry, in archive order, whose full path contains "preview" in any
            // case and ends in .png or .jpg; an entry ending in .jpeg is not matched.
            ZipArchiveEntry? entry = zip.Entries.FirstOrDefault(e =>
                e.FullName.Contains("preview", StringComparison.OrdinalIgnoreCase) &&
                (e.FullName.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ||
                 e.FullName.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase)));
            // Skip empty or oversized entries rather than loading them into memory.
            if (entry is null || entry.Length > MaxPreviewBytes || entry.Length == 0) return null;
            using Stream stream = entry.Open();
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            return ms.ToArray();
        }
        catch (InvalidDataException)
        {
            // Not a ZIP container (older CDR formats).
            return null;
        }
    }
}
