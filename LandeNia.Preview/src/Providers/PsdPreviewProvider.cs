/*
 * Makes PSD previews on the thread pool from one of two sources: the JPEG thumbnail that the
 * injected IPsdReader extracts, or, when that is absent or does not decode, a composite bitmap
 * from IPsdCompositeReader requested at twice the output size. The chosen bitmap is drawn into the
 * square PNG laid out by SkiaThumbnailer over a white default background.
 */
using LandeNia.Core.Interfaces;
using LandeNia.Core.Models;
using LandeNia.Preview.Psd;
using LandeNia.Preview.Rendering;
using Microsoft.Extensions.Logging;
using SkiaSharp;

namespace LandeNia.Preview.Providers;

public sealed class PsdPreviewProvider : IPreviewProvider
{
    private static readonly string[] Extensions = [".psd"];
    private readonly IPsdReader _reader;
    private readonly IPsdCompositeReader _composite;
    private readonly ILogger<PsdPreviewProvider> _logger;

    public PsdPreviewProvider(IPsdReader reader, IPsdCompositeReader composite,
        ILogger<PsdPreviewProvider> logger)
    {
        _reader = reader;
        _composite = composite;
        _logger = logger;
    }

    public IReadOnlyCollection<string> SupportedExtensions => Extensions;

    public bool CanHandle(string filePath) =>
        Path.GetExtension(filePath).Equals(".psd", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns null both when the reader found no thumbnail and when SKBitmap.Decode cannot decode
    /// the bytes, which sends the caller on to the composite.
    /// </summary>
    private static SKBitmap? DecodeThumbnail(PsdInfo info) =>
        info.ThumbnailJpeg is not null ? SKBitmap.Decode(info.ThumbnailJpeg) : null;

    public Task<PreviewResult> GeneratePreviewAsync(string filePath, PreviewRequest request, CancellationToken ct) =>
        Task.Run(() =>
        {
            try
            {
                // Tier 1: embedded ImageResource thumbnail. Tier 2: decode the
                // stored composite. Neither means there is genuinely nothing to show.
                using var bitmap = DecodeThumbnail(_reader.Read(filePath))
                                   ?? _composite.Read(filePath, request.Size * 2);
                // Reached only when both sources give null; psd_no_thumbnail is returned without
                // logging.
                if (bitmap is null) return PreviewResult.Failed("psd_no_thumbnail");

                // Cancellation is checked only after both reads, just before the image is drawn.
                ct.ThrowIfCancellationRequested();
                using var image = SKImage.FromBitmap(bitmap);
                var (width, height) = SkiaThumbnailer.RenderSquarePng(request.Size, request.OutputPath,
                    request.BackgroundHex ?? "#FFFFFFFF",
                    bitmap.Width, bitmap.Height,
                    (canvas, dest) => canvas.DrawImage(image, dest, SkiaThumbnailer.Sampling));
                return PreviewResult.Ok(request.OutputPath, width, height);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "PSD preview failed for {Path}", filePath);
                return PreviewResult.Failed("preview_failed", ex.Message);
            }
        }, ct);
}
