/*
 * Draws a top-down thumbnail of a G-code toolpath. The injected reader parses the file into XY
 * segments with bounds, each segment goes into a travel path or a cut path, and both are drawn
 * into the square PNG that SkiaThumbnailer lays out from the XY extent. Parsing and drawing run on
 * the thread pool; cancellation is rethrown and other errors are logged and returned as a failed
 * result.
 */
using LandeNia.Core.Interfaces;
using LandeNia.Core.Models;
using LandeNia.Preview.Gcode;
using LandeNia.Preview.Rendering;
using Microsoft.Extensions.Logging;
using SkiaSharp;

namespace LandeNia.Preview.Providers;

public sealed class GcodePreviewProvider : IPreviewProvider
{
    private static readonly string[] Extensions = [".gcode", ".nc", ".ngc", ".tap"];
    private static readonly SKColor CutColor = new(47, 129, 247);
    /// <summary>
    /// Alpha 102 of 255 makes travel moves about 40% opaque.
    /// </summary>
    private static readonly SKColor TravelColor = new(154, 164, 178, 102);
    private readonly IGcodeReader _reader;
    private readonly ILogger<GcodePreviewProvider> _logger;

    public GcodePreviewProvider(IGcodeReader reader, ILogger<GcodePreviewProvider> logger)
    {
        _reader = reader;
        _logger = logger;
    }

    public IReadOnlyCollection<string> SupportedExtensions => Extensions;

    public bool CanHandle(string filePath) => Extensions.Contains(Path.GetExtension(filePath),
        StringComparer.OrdinalIgnoreCase);

    public Task<PreviewResult> GeneratePreviewAsync(string filePath, PreviewRequest request, CancellationToken ct) =>
        Task.Run(() =>
        {
            try
            {
                GcodeModel model = _reader.Read(filePath);
                ct.ThrowIfCancellationRequested();
                if (model.Segments.Count == 0 || !model.HasBounds)
                    return PreviewResult.Failed("gcode_empty", "No XY motion found");

                // Normalise to the XY bounding box, preserving aspect ratio (no
                // stretching). Laser jobs are planar, so X/Y is the whole picture.
                double rangeX = Math.Max(model.Width, 1e-9);
                // The tiny floor keeps a file that moves along only one axis, such as a straight X
                // line with zero height, from dividing by zero in ToPx.
                double rangeY = Math.Max(model.Height, 1e-9);

                var (width, height) = SkiaThumbnailer.RenderSquarePng(request.Size, request.OutputPath,
                    request.BackgroundHex ?? "#00000000",
                    (float)rangeX, (float)rangeY,
                    (canvas, dest) =>
                    {
                        // Stroke scales with output size: at 512 px it is about 2.3 px, and below
                        // 220 px the 1 px floor applies.
                        float stroke = Math.Max(1f, request.Size / 220f);
                        using var cut = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke,
                            StrokeWidth = stroke, StrokeCap = SKStrokeCap.Round, Color = CutColor };
                        using var travel = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke,
                            StrokeWidth = stroke * 0.6f, Color = TravelColor };

                        // Maps G-code coordinates into dest, measuring Y up from dest.Bottom
                        // because canvas Y grows downward while machine Y grows upward; a point at
                        // MinY lands on the bottom edge and one at MinY plus Height on the top
                        // edge.
                        SKPoint ToPx(double px, double py) => new(
                            (float)(dest.Left + (px - model.MinX) / rangeX * dest.Width),
                            (float)(dest.Bottom - (py - model.MinY) / rangeY * dest.Height));

                        using var cutBuilder = new SKPathBuilder();
                        using var travelBuilder = new SKPathBuilder();
                        foreach (GcodeSegment segment in model.Segments)
                        {
                            SKPathBuilder builder = segment.Travel ? travelBuilder : cutBuilder;
                            builder.AddPoly([ToPx(segment.X1, segment.Y1), ToPx(segment.X2, segment.Y2)], close: false);
                        }
                        using SKPath travelPath = travelBuilder.Snapshot();
                        using SKPath cutPath = cutBuilder.Snapshot();
                        canvas.DrawPath(travelPath, travel);
                        // Drawn after travel so cuts stay visible where both overlap.
                        canvas.DrawPath(cutPath, cut);
                    });
                return PreviewResult.Ok(request.OutputPath, width, height);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "G-code preview failed for {Path}", filePath);
                return PreviewResult.Failed("preview_failed", ex.Message);
            }
        }, ct);
}
