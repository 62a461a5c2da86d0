using System.Collections.Generic;
using LandeNia.Core.Models;
using LandeNia.Preview.Mesh;
using SkiaSharp;

namespace LandeNia.Preview.Rendering;

/// <summary>
/// Renders a triangle soup isometrically with flat shading and a painter's sort,
/// the technique that takes an STL from a gray disc to a recognizable part.
/// </summary>
/// <remarks>
/// Camera, size and rotation freedom are left out on purpose: a thumbnail wants
/// a high canned viewpoint with zero configuration, and flat shading over a face
/// list that is sorted once is what keeps the per-item cost bounded.
/// </remarks>
internal static class MeshRenderer
{
    private const double Cos30 = 0.86602540378443864676;
    private const double Sin30 = 0.5;

    private static readonly Vec3 Light = new Vec3(-0.4, -0.5, 0.9).Normalized();

    /// <summary>
    /// The decimation threshold.
    /// </summary>
    /// <remarks>
    /// Above this the renderer keeps every step-th triangle rather than all of
    /// them, because past a few hundred thousand faces the sort and allocation
    /// dominate while the result, at thumbnail size, is indistinguishable.
    /// Uniform subsampling keeps the silhouette intact for dense parts and showing
    /// fewer faces on a densely tessellated surface is the same visual compromise
    /// every viewer makes.
    /// </remarks>
    private const int MaxRenderTriangles = 300_000;

    /// <summary>Rasterizes the model to a square PNG, shading each face from its normal.</summary>
    public static PreviewResult Render(MeshModel model, PreviewRequest request, string emptyErrorCode)
    {
        List<Triangle> tris = model.Triangles;
        if (tris.Count == 0 || !model.HasBounds)
            return PreviewResult.Failed(emptyErrorCode);

        int step = tris.Count <= MaxRenderTriangles
            ? 1
            : tris.Count / MaxRenderTriangles;

        // The whole model's projected bounds are needed before any triangle can
        // be placed, so the first pass does that arithmetic as it collects the
        // faces. Normalization is a whole-model quantity by definition.
        double minX = double.MaxValue;
        double minY = double.MaxValue;
        double maxX = double.MinValue;
        double maxY = double.MinValue;

        var order = new List<int>();
        for (int i = 0; i < tris.Count; i += step)
        {
            order.Add(i);
            foreach (Vec3 v in new[] { tris[i].A, tris[i].B, tris[i].C })
            {
                Project(v, out double x, out double y);
                if (x < minX) minX = x;
                if (x > maxX) maxX = x;
                if (y < minY) minY = y;
                if (y > maxY) maxY = y;
            }
        }

        // Back-to-front by summed centroid depth, farthest first. A simple sort key;
        // interpenetrating or extremely large triangles can overdraw, an accepted limitation
        // bounded by the decimation above.
        order.Sort((i, j) => Depth(tris[j]).CompareTo(Depth(tris[i])));

        double rangeX = System.Math.Max(maxX - minX, 1e-9);
        double rangeY = System.Math.Max(maxY - minY, 1e-9);

        (int W, int H) = SkiaThumbnailer.RenderSquarePng(
            request.Size, request.OutputPath,
            request.BackgroundHex ?? "#00000000",
            (float)rangeX, (float)rangeY,
            (canvas, dest) =>
        {
            // Raw triangles rather than SKPath triangles: a path per face is the
            // dominant cost once faces number in the hundreds of thousands, and
            // DrawVertices batches the whole model into one call.
            var positions = new SkiaSharp.SKPoint[order.Count * 3];
            var colors = new SkiaSharp.SKColor[order.Count * 3];

            int n = 0;
            foreach (int idx in order)
            {
                Triangle t = tris[idx];
                SkiaSharp.SKColor color = Shade(t);
                positions[n] = ToScreen(t.A, dest, minX, minY, rangeX, rangeY);
                colors[n++] = color;
                positions[n] = ToScreen(t.B, dest, minX, minY, rangeX, rangeY);
                colors[n++] = color;
                positions[n] = ToScreen(t.C, dest, minX, minY, rangeX, rangeY);
                colors[n++] = color;
            }

            using SkiaSharp.SKVertices vertices = SkiaSharp.SKVertices.CreateCopy(
                SkiaSharp.SKVertexMode.Triangles, positions, colors);
            // Antialiasing off: along a shared edge two opaque faces cover the
            // same pixels, and AA partial coverage composites as a grayish ring
            // at every seam. The seams are the only thing AA would smooth and
            // they are the artifact.
            using var paint = new SkiaSharp.SKPaint { IsAntialias = false, Color = SkiaSharp.SKColors.White };
            canvas.DrawVertices(vertices, SkiaSharp.SKBlendMode.Modulate, paint);
        });

        return PreviewResult.Ok(request.OutputPath, W, H);
    }

    // (u, v) are the screen-independent coordinates of the isometric view:
    // x and y run along 30-degree axes while a z change moves straight up,
    // which reads as an isometric drawing, the whole point of a CAD thumbnail.
    private static void Project(Vec3 v, out double u, out double v2)
    {
        u = (v.X - v.Y) * Cos30;
        v2 = (v.X + v.Y) * Sin30 + v.Z;
    }

    private static SkiaSharp.SKPoint ToScreen(Vec3 v, SkiaSharp.SKRect dest,
                                               double minX, double minY, double rangeX, double rangeY)
    {
        Project(v, out double u, out double v2);
        // Normalize each axis against its own range so the model fills the
        // destination rectangle, and flip Y so model-up is screen-up.
        double nx = (u - minX) / rangeX;
        double ny = (v2 - minY) / rangeY;
        return new SkiaSharp.SKPoint(
            (float)(dest.Left + nx * dest.Width),
            (float)(dest.Bottom - ny * dest.Height));
    }

    /// <summary>Ambient plus Lambert: back faces are never black, which a flat model wants.</summary>
    /// <remarks>
    /// The floor matters more than the key light. With a pure Lambert term
    /// faces perpendicular to the light go to black, and on a rounded surface
    /// that reads as a hole rather than as shading—the floor keeps every face
    /// distinguishable in silhouette.
    /// </remarks>
    private static SkiaSharp.SKColor Shade(Triangle t)
    {
        Vec3 normal = (t.B - t.A).Cross(t.C - t.A).Normalized();
        double lambert = System.Math.Abs(normal.X * Light.X
                                         + normal.Y * Light.Y
                                         + normal.Z * Light.Z);
        double shade = System.Math.Clamp(0.25 + 0.75 * lambert, 0.25, 1.0);

        // A cool neutral: enough tint to read as metal, not so saturated that
        // the shading is lost in it.
        byte v = (byte)System.Math.Clamp(70 + 175 * shade, 0, 255);
        return new SkiaSharp.SKColor(v, v, (byte)System.Math.Clamp(v + 8, 0, 255));
    }

    /// <summary>A ranking for the painter's sort, not a geometric depth.</summary>
    /// <remarks>
    /// The projection puts +x+y and +z up-screen, so the camera looks along (1, 1, -1):
    /// the summed x + y - z of the corners grows with distance from it.
    /// </remarks>
    private static double Depth(Triangle t) =>
        t.A.X + t.A.Y - t.A.Z + t.B.X + t.B.Y - t.B.Z + t.C.X + t.C.Y - t.C.Z;
}
