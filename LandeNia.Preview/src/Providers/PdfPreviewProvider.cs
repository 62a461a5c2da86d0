/*
 * Renders the first page of a PDF into the shared square thumbnail. The whole file is read into
 * memory, rasterised with PDFtoImage on a white background, and the resulting bitmap is drawn into
 * the destination rectangle that SkiaThumbnailer computes. RenderFirstPage is static and internal
 * and takes its logger as a parameter, so it can be called without a provider instance.
 */
using LandeNia.Core.Interfaces;
using LandeNia.Core.Models;
using LandeNia.Preview.Rendering;
using Microsoft.Extensions.Logging;
using PDFtoImage;
using SkiaSharp;

namespace LandeNia.Preview.Providers;

public sealed class PdfPreviewProvider : IPreviewProvider
{
    private const int PreviewDpi = 300;
    private static readonly string[] Extensions = [".pdf"];
    private readonly ILogger<PdfPreviewProvider> _logger;

    public PdfPreviewProvider(ILogger<PdfPreviewProvider> logger)
    {
        _logger = logger;
    }

    public IReadOnlyCollection<string> SupportedExtensions => Extensions;

    public bool CanHandle(string filePath) =>
        Path.GetExtension(filePath).Equals(".pdf", StringComparison.OrdinalIgnoreCase);

    public Task<PreviewResult> GeneratePreviewAsync(string filePath, PreviewRequest request, CancellationToken ct) =>
        Task.Run(() => RenderFirstPage(filePath, request, _logger), ct);

    /// <summary>
    /// Takes no cancellation token: once started it runs to completion, and any exception is logged
    /// and returned as preview_failed.
    /// </summary>
    internal static PreviewResult RenderFirstPage(string filePath, PreviewRequest request, ILogger logger)
    {
        try
        {
            var data = File.ReadAllBytes(filePath);
            // Render at twice the target width so the downscale in the
            // shared thumbnailer stays crisp.
            var options = new RenderOptions(Dpi: PreviewDpi, Width: request.Size * 2, WithAspectRatio: true, BackgroundColor: SKColors.White);
            using var bitmap = PDFtoImage.Conversion.ToImage(data, options: options);
            if (bitmap is null)
                return PreviewResult.Failed("pdf_render_failed");
            using var image = SKImage.FromBitmap(bitmap);
            var (width, height) = SkiaThumbnailer.RenderSquarePng(request.Size, request.OutputPath,
                request.BackgroundHex ?? "#FFFFFFFF",
                bitmap.Width, bitmap.Height,
                (canvas, dest) => canvas.DrawImage(image, dest, SkiaThumbnailer.Sampling));
            return PreviewResult.Ok(request.OutputPath, width, height);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "PDF preview failed for {Path}", filePath);
            return PreviewResult.Failed("preview_failed", ex.Message);
        }
    }
}
