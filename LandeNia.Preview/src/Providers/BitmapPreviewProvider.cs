/*
 * Generates a PNG thumbnail for common raster files on a thread-pool thread: SkiaSharp's codec
 * decodes the file at a reduced power-of-two scale, a TIFF decoder takes over when no codec can be
 * created, and SkiaThumbnailer draws the result into the request's output path. Cancellation
 * propagates as an exception, while any other error is logged and returned as preview_failed.
 */
using LandeNia.Preview.Rendering;
using LandeNia.Core.Interfaces;
using LandeNia.Core.Models;
using Microsoft.Extensions.Logging;
using SkiaSharp;

namespace LandeNia.Preview.Providers;

/// <summary>
/// Decodes standard raster formats with SkiaSharp and downsamples with Skia’s codec using
/// <see cref="SkiaThumbnailer"/>.
/// </summary>
public sealed class BitmapPreviewProvider : IPreviewProvider
{
    private static readonly string[] Extensions = [".png", ".jpg", ".jpeg", ".webp", ".bmp", ".tif", ".tiff"];

    private readonly ILogger<BitmapPreviewProvider> _logger;

    public BitmapPreviewProvider(ILogger<BitmapPreviewProvider> logger) => _logger = logger;

    public IReadOnlyCollection<string> SupportedExtensions => Extensions;

    public bool CanHandle(string filePath) =>
        Extensions.Contains(Path.GetExtension(filePath), StringComparer.OrdinalIgnoreCase);

    public Task<PreviewResult> GeneratePreviewAsync(string filePath, PreviewRequest request, CancellationToken ct) =>
        Task.Run(() =>
        {
            try
            {
                // Passing true makes the Skia stream own the file stream, so disposing it also
                // closes the file handle.
                using var stream = new SKManagedStream(File.OpenRead(filePath), true);
                using var codec = SKCodec.Create(stream);
                if (codec is null)
                {
                    // Uncompressed / LZW / PackBits TIFF — outside libSkiaSharp’s decoder, covers
                    // most camera and scanner TIFFs.
                    using var decodedTiff = TiffDecoder.Decode(filePath);
                    // A null from the TIFF decoder means neither decoder could read the file; a
                    // decoded TIFF is drawn over a fixed transparent background rather than
                    // request.BackgroundHex.
                    return decodedTiff is not null
                        ? SkiaThumbnailer.RenderBitmap(decodedTiff, request, "#00000000")
                        : PreviewResult.Failed("decode_failed", "Codec could not be created");
                }

                // Captured before sampling: RenderSquarePng receives the source dimensions, not
                // the reduced bitmap's.
                var info = codec.Info;

                using var decoded = DecodeSampled(codec, request.Size);
                if (decoded is null)
                {
                    return PreviewResult.Failed("decode_failed");
                }

                // Checked after the costly decode and before any output is written; the exception
                // is rethrown by the catch below instead of becoming a failed result.
                ct.ThrowIfCancellationRequested();

                using var image = SKImage.FromBitmap(decoded);
                var (w, h) = SkiaThumbnailer.RenderSquarePng(
                    request.Size,
                    request.OutputPath,
                    request.BackgroundHex ?? "#00000000",
                    info.Width,
                    info.Height,
                    (canvas, dest) => canvas.DrawImage(image, dest, SkiaThumbnailer.Sampling));

                return PreviewResult.Ok(request.OutputPath, w, h);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Image preview failed for {Path}", filePath);
                return PreviewResult.Failed("preview_failed", ex.Message);
            }
        }, ct);

    /// <summary>
    /// Asks libSkiaSharp to decode at a power-of-two scale so a tiny thumbnail of a 20 MP photo
    /// never materialises the full-resolution pixel buffer.
    /// </summary>
    private static SKBitmap? DecodeSampled(SKCodec codec, int target)
    {
        var info = codec.Info;
        var longest = Math.Max(info.Width, info.Height);
        var sample = 1;
        // Doubles the divisor while the next halving still leaves the longest edge at or above the
        // target, capped at 64; e.g. a 5472-pixel edge with target 256 stops at sample 16 (342
        // px), since 32 would give 171.
        while (longest / (sample * 2) >= target && sample < 64)
        {
            sample *= 2;
        }

        // The codec reports the dimensions it can actually produce for that scale, and the
        // destination buffer is sized from them.
        var scaled = codec.GetScaledDimensions(1f / sample);
        var destInfo = new SKImageInfo(scaled.Width, scaled.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
        var bitmap = new SKBitmap(destInfo);
        var result = codec.GetPixels(destInfo, bitmap.GetPixels());
        // IncompleteInput is accepted as well as Success, so a truncated file can still yield a
        // thumbnail; any other result disposes the bitmap and returns null.
        if (result is SKCodecResult.Success or SKCodecResult.IncompleteInput)
        {
            return bitmap;
        }

        bitmap.Dispose();
        return null;
    }
}
