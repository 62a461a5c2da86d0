/*
 * Turns a parsed drawing into a square PNG, or returns null when it has no bounds or nothing to
 * draw. It passes the drawing's extents to SkiaThumbnailer.RenderSquarePng and draws inside that
 * helper's callback onto the given canvas and destination rectangle. Drawing runs in three passes,
 * each later pass painted over the earlier: hatch fills at low alpha, then one even-odd tint for
 * all closed polylines, then every polyline stroked in black as a single path. The local Map
 * function places each model point in the destination rectangle, and all three passes use it.
 */
using LandeNia.Preview.Rendering;
using SkiaSharp;

namespace LandeNia.Preview.Dxf;

/// <summary>
/// Renders a <see cref="DxfModel"/> into a square PNG thumbnail through the shared Skia
/// square-canvas helper, fitting the drawing's extents to the canvas.
/// </summary>
internal static class DxfRenderer
{
    public static (int Width, int Height)? Render(DxfModel model, int size, string outputPath, string backgroundHex)
    {
        if (!model.HasBounds || (model.Polylines.Count == 0 && model.Hatches.Count == 0)) return null;

        // A zero-size axis, such as the width of a single vertical line, becomes 1 so the helper
        // never gets a zero range; Map then puts every point at the middle of that axis (u or v =
        // 0.5).
        var rangeX = model.Width > 1e-9 ? model.Width : 1.0;
        var rangeY = model.Height > 1e-9 ? model.Height : 1.0;

        return SkiaThumbnailer.RenderSquarePng(size, outputPath, backgroundHex ?? "#00000000", (float)rangeX, (float)rangeY, (canvas, dest) =>
        {
            using var ink = new SKPaint { Style = SKPaintStyle.Stroke, Color = SKColors.Black, StrokeWidth = 1.4f, IsAntialias = true, StrokeJoin = SKStrokeJoin.Round, StrokeCap = SKStrokeCap.Round };

            if (model.Hatches.Count > 0)
            {
                using var fill = new SKPaint { Style = SKPaintStyle.Fill, Color = new SKColor(108, 85, 247, 64), IsAntialias = true };
                foreach (var hatch in model.Hatches)
                {
                    // Even-odd filling per hatch lets an inner loop punch a hole through its outer
                    // loop; each hatch is drawn on its own, so overlapping hatches stack their
                    // alpha.
                    using var pb = new SKPathBuilder { FillType = SKPathFillType.EvenOdd };
                    foreach (var loop in hatch.Loops)
                    {
                        // Fewer than three points enclose no area.
                        if (loop.Count < 3) continue;
                        var pts = new SKPoint[loop.Count];
                        for (var i = 0; i < loop.Count; i++) pts[i] = Map(loop[i]);
                        pb.AddPoly(pts, close: true);
                    }
                    using var path = pb.Snapshot();
                    canvas.DrawPath(path, fill);
                }
            }

            // Translucent tint for closed polylines; the even-odd fill keeps nested rings open
            // as holes, so a drawing of a filled polygon still reads as one.
            using (var tint = new SKPaint { Style = SKPaintStyle.Fill, Color = new SKColor(108, 85, 247, 150), IsAntialias = true })
            using (var pb = new SKPathBuilder { FillType = SKPathFillType.EvenOdd })
            {
                var any = false;
                foreach (var pl in model.Polylines)
                {
                    if (!pl.Closed || pl.Points.Count < 3) continue;
                    var tintPts = new SKPoint[pl.Points.Count];
                    for (var i = 0; i < pl.Points.Count; i++) tintPts[i] = Map(pl.Points[i]);
                    pb.AddPoly(tintPts, close: true);
                    any = true;
                }
                if (any)
                {
                    using var path = pb.Snapshot();
                    canvas.DrawPath(path, tint);
                }
            }

            // Strokes come last so outlines sit over both tints; two-point and open polylines are
            // drawn here even though the tint pass skipped them.
            using var pathBuilder = new SKPathBuilder();
            foreach (var pl in model.Polylines)
            {
                if (pl.Points.Count < 2) continue;
                var pts = new SKPoint[pl.Points.Count];
                for (var i = 0; i < pl.Points.Count; i++) pts[i] = Map(pl.Points[i]);
                pathBuilder.AddPoly(pts, close: pl.Closed);
            }
            using var merged = pathBuilder.Snapshot();
            canvas.DrawPath(merged, ink);

            // DXF Y increases upward; the renderer's canvas Y increases downward.
            SKPoint Map(Pt p)
            {
                var u = model.Width > 1e-9 ? (p.X - model.MinX) / rangeX : 0.5;
                var v = model.Height > 1e-9 ? (p.Y - model.MinY) / rangeY : 0.5;
                // Example: a point at MinY gives v = 0 and lands on dest.Bottom, while one at MinY
                // + Height gives v = 1 and lands on dest.Top.
                return new SKPoint((float)(dest.Left + u * dest.Width), (float)(dest.Bottom - v * dest.Height));
            }
        });
    }
}
