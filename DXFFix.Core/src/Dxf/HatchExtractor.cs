/*
 * Turns each boundary path of a hatch into a loop of points, applies the given transform and keeps
 * only loops of three or more points. Polyline paths are expanded through PrimitiveFactory.Bulged
 * as closed loops. Edge paths join the points of their edges: line endpoints, sampled circular and
 * elliptic arcs, and spline points from SplineTessellator.TessellateRaw.
 */
using IxMilia.Dxf.Entities;

namespace DXFFix.Core.Dxf;

public static class HatchExtractor
{
    /// <summary>
    /// Largest angle in radians that one sampled segment may span; Arc and Ellipse divide the sweep
    /// by it to get their segment count.
    /// </summary>
    private const double CurveTolerance = 0.1308996938995747;

    public static List<IReadOnlyList<Pt>> Loops(DxfHatch hatch, Transform2D t)
    {
        var loops = new List<IReadOnlyList<Pt>>();
        foreach (var path in hatch.BoundaryPaths)
        {
            var poly = Boundary(path);
            // The transform is applied only here, which is why Boundary works in untransformed
            // coordinates and passes Identity to Bulged; paths of an unrecognised type come back
            // empty and fail this count.
            if (poly.Count >= 3) loops.Add(poly.Select(t.Apply).ToList());
        }
        return loops;
    }

    private static List<Pt> Boundary(DxfHatch.BoundaryPathBase path)
    {
        var pts = new List<Pt>();
        if (path is DxfHatch.PolylineBoundaryPath poly)
        {
            pts.AddRange(PrimitiveFactory.Bulged(poly.Vertices.Select(v => (Pt.From(v.Location), v.Bulge)).ToList(), true, Transform2D.Identity));
            return pts;
        }
        if (path is not DxfHatch.NonPolylineBoundaryPath np) return pts;

        foreach (var edge in np.Edges)
        {
            // Edge types not matched below add no points.
            switch (edge)
            {
                case DxfHatch.LineBoundaryPathEdge l:
                    // Both ends are added for every line edge, so edges that meet leave a repeated
                    // point in the loop.
                    pts.Add(Pt.From(l.StartPoint));
                    pts.Add(Pt.From(l.EndPoint));
                    break;
                case DxfHatch.CircularArcBoundaryPathEdge a:
                    // A clockwise edge gives its angles mirrored: negated, they sweep clockwise.
                    int turn = a.IsCounterClockwise ? 1 : -1;
                    pts.AddRange(Arc(a.Center.X, a.Center.Y, a.Radius,
                        turn * a.StartAngle * Math.PI / 180, turn * Sweep(a.StartAngle, a.EndAngle)));
                    break;
                case DxfHatch.EllipticArcBoundaryPathEdge e:
                    pts.AddRange(Ellipse(e));
                    break;
                case DxfHatch.SplineBoundaryPathEdge s:
                    pts.AddRange(SplineTessellator.TessellateRaw(s.Degree,
                        s.ControlPoints.Select(c => (Pt.From(c.Point), c.Weight)).ToList(),
                        s.Knots, s.FitPoints.Select(Pt.From).ToList(), s.IsRational));
                    break;
            }
        }
        return pts;
    }

    private static double Sweep(double startDeg, double endDeg)
    {
        double sw = (endDeg - startDeg) * Math.PI / 180.0;
        // An end at or before the start wraps by a full turn: 350° to 10° gives -340°, then 20° in
        // radians; equal angles give a full circle.
        if (sw <= 1e-9) sw += 2 * Math.PI;
        return sw;
    }

    private static IEnumerable<Pt> Arc(double cx, double cy, double r, double startRad, double sweepRad)
    {
        // At least two segments, and both ends are included, so segments + 1 points.
        int segments = Math.Max(2, (int)Math.Ceiling(Math.Abs(sweepRad) / CurveTolerance));
        for (int i = 0; i <= segments; i++)
        {
            double a = startRad + sweepRad * i / segments;
            yield return new Pt(cx + r * Math.Cos(a), cy + r * Math.Sin(a));
        }
    }

    private static IEnumerable<Pt> Ellipse(DxfHatch.EllipticArcBoundaryPathEdge e)
    {
        double semiMajor = Math.Sqrt(e.MajorAxis.X * e.MajorAxis.X + e.MajorAxis.Y * e.MajorAxis.Y);
        double semiMinor = semiMajor * e.MinorAxisRatio;
        double rot = Math.Atan2(e.MajorAxis.Y, e.MajorAxis.X);
        double cosR = Math.Cos(rot), sinR = Math.Sin(rot);
        int turn = e.IsCounterClockwise ? 1 : -1;
        double start = turn * e.StartAngle * Math.PI / 180.0;
        double sweep = turn * Sweep(e.StartAngle, e.EndAngle);
        // Ellipses get at least eight segments. The angle is used as the ellipse's parametric
        // angle, and each point on the unrotated ellipse is then turned by the major axis
        // direction and moved to the centre.
        int segments = Math.Max(8, (int)Math.Ceiling(Math.Abs(sweep) / CurveTolerance));
        for (int i = 0; i <= segments; i++)
        {
            double a = start + sweep * i / segments;
            double lx = semiMajor * Math.Cos(a);
            double ly = semiMinor * Math.Sin(a);
            yield return new Pt(e.Center.X + lx * cosR - ly * sinR, e.Center.Y + lx * sinR + ly * cosR);
        }
    }
}
