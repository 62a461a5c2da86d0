/*
 * Turns an embroidery machine file into a square PNG thumbnail. The injected reader parses the
 * stitches on the thread pool. A model with bounds, at least two stitches and a plausible width
 * and height is drawn by Render. Anything else goes to the companion resolver, and only when that
 * also yields nothing is the result the embroidery_empty failure. Cancellation propagates, while
 * any other exception is logged and returned as preview_failed.
 */
using LandeNia.Core.Interfaces;
using LandeNia.Core.Models;
using LandeNia.Preview.Embroidery;
using LandeNia.Preview.Rendering;
using Microsoft.Extensions.Logging;
using SkiaSharp;

namespace LandeNia.Preview.Providers;

/// <summary>Embroidery: stitch points rendered as color-changed runs.</summary>
public sealed class EmbroideryPreviewProvider : IPreviewProvider
{
    /// <summary>
    /// CanHandle matches these case-insensitively, so "DESIGN.PES" qualifies; SupportedExtensions
    /// exposes the same array.
    /// </summary>
    private static readonly string[] Extensions = { ".pes", ".dst", ".jef", ".exp" };

    /// <summary>
    /// Ten colours, picked by a run's colour number modulo the array length, so colour 12 draws
    /// with the third entry.
    /// </summary>
    private static readonly SKColor[] Palette =
    {
        new(0x2F, 0x81, 0xF7), new(0xE0, 0x4F, 0x5F), new(0x3F, 0xB9, 0x50), new(0xF2, 0x99, 0x2E),
        new(0x9A, 0x5C, 0xF7), new(0x1F, 0xB6, 0xB6), new(0xD9, 0x4A, 0xA8), new(0x8A, 0x8F, 0x98),
        new(0xC8, 0xA6, 0x2E), new(0x5A, 0x6B, 0xF7)
    };

    private readonly IEmbroideryReader _reader;
    private readonly CompanionPreviewResolver _companions;
    private readonly ILogger<EmbroideryPreviewProvider> _logger;

    public EmbroideryPreviewProvider(IEmbroideryReader reader, CompanionPreviewResolver companions, ILogger<EmbroideryPreviewProvider> logger)
    {
        _reader = reader;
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
            var model = await Task.Run(() => _reader.Read(filePath), ct);
            ct.ThrowIfCancellationRequested();

            // A single stitch cannot form a line, so at least two are required before drawing.
            if (model.HasBounds && model.Stitches.Count > 1 && CoordinatesAreSane(model))
                return Render(model, request);

            // A null from the resolver means no companion could be rendered, which turns into the
            // embroidery_empty failure.
            return await _companions.TryRenderCompanionAsync(filePath, request, ct)
                ?? PreviewResult.Failed("embroidery_empty", "No stitch geometry found");
        }
        catch (OperationCanceledException)
        {
            // Rethrown so a cancelled request surfaces as cancellation rather than as a failed
            // preview.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Embroidery preview failed for {Path}", filePath);
            return PreviewResult.Failed("preview_failed", ex.Message);
        }
    }

    // A corrupt file shouldn't render; bounds implausible for embroidery collapse the scale.
    private static bool CoordinatesAreSane(EmbroideryModel model)
    {
        var width = model.Width;
        var height = model.Height;
        // Both limits are exclusive: a design 0 wide (every stitch in one column) or 200 000 wide
        // is refused and handed to the companion route.
        return width > 0 && width < 200_000 && height > 0 && height < 200_000;
    }

    private static PreviewResult Render(EmbroideryModel model, PreviewRequest request)
    {
        // Map divides by these ranges, and the tiny floor keeps that division finite.
        var rangeX = Math.Max(model.Width, 1e-9);
        var rangeY = Math.Max(model.Height, 1e-9);
        // The callback maps model coordinates linearly into dest. With MinX 0, width 100 and dest
        // spanning x 10 to 210, a stitch at x 50 lands at 110; y is measured upward from
        // dest.Bottom.
        var (width, height) = SkiaThumbnailer.RenderSquarePng(
            request.Size, request.OutputPath, request.BackgroundHex ?? "#00000000",
            (float)rangeX, (float)rangeY,
            (canvas, dest) =>
            {
                // Y axis flips: machine space grows upward.
                SKPoint Map(double px, double py) => new(
                    (float)(dest.Left + (px - model.MinX) / rangeX * dest.Width),
                    (float)(dest.Bottom - (py - model.MinY) / rangeY * dest.Height));

                // The stroke grows with the thumbnail but never drops below 0.8: size 512 gives
                // about 1.71, while size 120 gives 0.4 and so takes 0.8.
                var stroke = Math.Max(0.8f, request.Size / 300f);
                int i = 0;
                var stitches = model.Stitches;
                // Each pass gathers one run of consecutive stitches that share a colour into a
                // single path with one paint. A colour that comes back later becomes a separate
                // run.
                while (i < stitches.Count)
                {
                    var colorIndex = stitches[i].Color;
                    var path = new SKPathBuilder();
                    bool open = false;
                    int j = i;
                    while (j < stitches.Count && stitches[j].Color == colorIndex)
                    {
                        var stitch = stitches[j];
                        if (stitch.Jump)
                        {
                            open = false; // jump: lift the needle, open a new run
                        }
                        else
                        {
                            var point = Map(stitch.X, stitch.Y);
                            // The first point of a run, and the first point after a jump, only
                            // moves the pen, so no line joins separate runs or crosses a jump.
                            if (!open)
                            {
                                path.MoveTo(point);
                                open = true;
                            }
                            else
                            {
                                path.LineTo(point);
                            }
                        }
                        j++;
                    }
                    using var snapshot = path.Snapshot();
                    using var paint = new SKPaint
                    {
                        IsAntialias = true,
                        Style = SKPaintStyle.Stroke,
                        StrokeWidth = stroke,
                        StrokeCap = SKStrokeCap.Round,
                        StrokeJoin = SKStrokeJoin.Round,
                        Color = Palette[colorIndex % Palette.Length]
                    };
                    canvas.DrawPath(snapshot, paint);
                    // j always passes i because stitches[i] matches its own colour, so the outer
                    // loop always advances.
                    i = j;
                }
            });

        // The reported dimensions are whatever RenderSquarePng returned for the written file.
        return PreviewResult.Ok(request.OutputPath, width, height);
    }
}
