/*
 * Rasterises an SVG through Svg.Skia on the thread pool: the file is loaded into a picture, its
 * cull rectangle is taken as the drawing's bounds, and the picture is scaled into the square PNG
 * that SkiaThumbnailer lays out from those bounds, on a transparent background unless one is
 * requested. Load failure and empty bounds return their own failure codes; cancellation is
 * rethrown and other exceptions are logged.
 */
using LandeNia.Core.Interfaces;
using LandeNia.Core.Models;
using LandeNia.Preview.Rendering;
using Microsoft.Extensions.Logging;
using Svg.Skia;

namespace LandeNia.Preview.Providers;

public sealed class SvgPreviewProvider : IPreviewProvider
{
    private static readonly string[] Extensions = [".svg"];
    private readonly ILogger<SvgPreviewProvider> _logger;

    public SvgPreviewProvider(ILogger<SvgPreviewProvider> logger)
    {
        _logger = logger;
    }

    public IReadOnlyCollection<string> SupportedExtensions => Extensions;

    public bool CanHandle(string filePath) =>
        Path.GetExtension(filePath).Equals(".svg", StringComparison.OrdinalIgnoreCase);

    public Task<PreviewResult> GeneratePreviewAsync(string filePath, PreviewRequest request, CancellationToken ct) =>
        Task.Run(() =>
        {
            try
            {
                using var svg = new SKSvg();
                var picture = svg.Load(filePath);
                if (picture is null)
                    return PreviewResult.Failed("svg_load_failed");

                var cull = picture.CullRect;
                // Zero or negative width or height would make the scale factors below infinite or
                // meaningless, so such pictures fail early.
                if (cull.Width <= 0 || cull.Height <= 0)
                    return PreviewResult.Failed("svg_empty_bounds");

                ct.ThrowIfCancellationRequested();

                var (width, height) = SkiaThumbnailer.RenderSquarePng(request.Size, request.OutputPath,
                    request.BackgroundHex ?? "#00000000",
                    cull.Width, cull.Height,
                    (canvas, dest) =>
                    {
                        // Fit the whole picture (origin-aware) into the square.
                        canvas.Save();
                        canvas.Translate(dest.Left, dest.Top);
                        // The transforms act on the drawing in reverse order: shift the cull
                        // origin to 0,0, scale, then move into dest; for a cull spanning x 10 to
                        // 110 drawn into a 200-wide dest, x=10 lands on dest.Left and x=110 on
                        // dest.Left plus 200.
                        canvas.Scale(dest.Width / cull.Width, dest.Height / cull.Height);
                        canvas.Translate(-cull.Left, -cull.Top);
                        canvas.DrawPicture(picture);
                        canvas.Restore();
                    });
                return PreviewResult.Ok(request.OutputPath, width, height);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "SVG preview failed for {Path}", filePath);
                return PreviewResult.Failed("preview_failed", ex.Message);
            }
        }, ct);
}
