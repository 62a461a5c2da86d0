/*
 * Produces an EPS thumbnail from the TIFF preview embedded in a binary EPS header when one exists,
 * decoding it and drawing it over white; otherwise it defers to CompanionPreviewResolver, and only
 * when that finds nothing renderable does it fail as unsupported. Header parsing runs on a
 * thread-pool thread.
 */
using System.Buffers.Binary;
using LandeNia.Preview.Rendering;
using LandeNia.Core.Interfaces;
using LandeNia.Core.Models;
using Microsoft.Extensions.Logging;

namespace LandeNia.Preview.Providers;

/// <summary>
/// EPS is a language, not parseable offline — but design exports ship a binary "EPSF"
/// header whose TIFF preview yields a thumbnail. Without one, the provider falls back
/// to a PNG/SVG companion with the same base name.
/// </summary>
public sealed class EpsPreviewProvider : IPreviewProvider
{
    private static readonly string[] Extensions = [".eps"];
    private const uint EpsfMagic = 0xC6D3D0C5;
    private const int HeaderSize = 30;
    /// <summary>
    /// Upper bound of 64 MiB on the embedded preview, checked before its buffer is allocated.
    /// </summary>
    private const int MaxPreviewBytes = 64 * 1024 * 1024;

    private readonly CompanionPreviewResolver _companions;
    private readonly ILogger<EpsPreviewProvider> _logger;

    public EpsPreviewProvider(CompanionPreviewResolver companions, ILogger<EpsPreviewProvider> logger)
    {
        _companions = companions;
        _logger = logger;
    }

    public IReadOnlyCollection<string> SupportedExtensions => Extensions;

    public bool CanHandle(string filePath) =>
        Path.GetExtension(filePath).Equals(".eps", StringComparison.OrdinalIgnoreCase);

    public async Task<PreviewResult> GeneratePreviewAsync(string filePath, PreviewRequest request, CancellationToken ct)
    {
        try
        {
            var tiff = await Task.Run(() => ExtractTiffPreview(filePath), ct);
            // A missing preview, or one the TIFF decoder rejects, falls through to the companion
            // lookup.
            if (tiff is { Length: > 0 })
            {
                using var bitmap = TiffDecoder.Decode(tiff);
                if (bitmap is not null)
                {
                    return SkiaThumbnailer.RenderBitmap(bitmap, request, "#FFFFFFFF");
                }
            }

            return await _companions.TryRenderCompanionAsync(filePath, request, ct)
                ?? PreviewResult.Failed("unsupported", "EPS has no embedded raster preview");
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "EPS preview failed for {Path}", filePath);
            return PreviewResult.Failed("preview_failed", ex.Message);
        }
    }

    private static byte[]? ExtractTiffPreview(string filePath)
    {
        using var stream = File.OpenRead(filePath);
        Span<byte> header = stackalloc byte[HeaderSize];
        // A short file or a different leading 32-bit value means there is no binary header, so
        // there is nothing to extract.
        if (stream.Read(header) < HeaderSize || BinaryPrimitives.ReadUInt32LittleEndian(header) != EpsfMagic)
        {
            return null;
        }

        // Bytes 20 to 23 hold the TIFF section's start and bytes 24 to 27 its length, both
        // little-endian.
        var offset = BinaryPrimitives.ReadInt32LittleEndian(header[20..]);
        var length = BinaryPrimitives.ReadInt32LittleEndian(header[24..]);
        // The sum is taken in long so a large offset plus length cannot overflow int; e.g. offset
        // 1000 with length 5000 in a 4000-byte file is rejected because 6000 exceeds the stream
        // length.
        if (offset <= 0 || length <= 0 || length > MaxPreviewBytes || offset + (long)length > stream.Length)
        {
            return null;
        }

        var buffer = new byte[length];
        stream.Seek(offset, SeekOrigin.Begin);
        stream.ReadExactly(buffer);
        return buffer;
    }
}
