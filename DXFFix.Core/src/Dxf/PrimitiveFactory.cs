/*
 * Converts supported DXF entities into Primitive records by sampling each curve into points in the
 * target coordinates, then letting Build measure length, bounding box and end points from those
 * samples. Arcs, circles and bulged polyline edges share ArcSamples, which applies the transform
 * to each point. Splines come from SplineTessellator, and unsupported entity types yield null.
 * Bulged is also used by HatchExtractor for polyline hatch boundaries.
 */
using IxMilia.Dxf.Entities;

namespace DXFFix.Core.Dxf;

public static class PrimitiveFactory
{
    private const double CurveTolerance = 0.1308996938995747;

    public static Primitive? Create(DxfEntity entity, Transform2D t)
    {
        switch (entity)
        {
            case DxfLine line:
                return Build(new[] { t.Apply(Pt.From(line.P1)), t.Apply(Pt.From(line.P2)) }, false, "LINE", entity);
            case DxfArc arc:
            {
                double start = arc.StartAngle * Math.PI / 180.0;
                double sweep = (arc.EndAngle - arc.StartAngle) * Math.PI / 180.0;
                // A sweep at or below zero wraps by a full turn, so an arc whose end angle equals
                // its start becomes a full circle, still marked open.
                if (sweep <= 1e-9) sweep += 2 * Math.PI;
                return Build(ArcSamples(arc.Center.X, arc.Center.Y, arc.Radius, start, sweep, t), false, "ARC", entity);
            }
            case DxfCircle circle:
                // The last sample lies at 2π, back on the first, so Build adds a closing point
                // only if rounding leaves it more than 1e-9 away.
                return Build(ArcSamples(circle.Center.X, circle.Center.Y, circle.Radius, 0, 2 * Math.PI, t), true, "CIRCLE", entity);
            case DxfLwPolyline lw:
                // The closed flag goes both to Bulged, which then bends the closing edge, and to
                // Build, which adds the closing segment.
                return Build(Bulged(lw.Vertices.Select(v => (new Pt(v.X, v.Y), v.Bulge)).ToList(), lw.IsClosed, t), lw.IsClosed, "LWPOLYLINE", entity);
            case DxfPolyline pl:
                return Build(Bulged(pl.Vertices.Select(v => (Pt.From(v.Location), v.Bulge)).ToList(), pl.IsClosed, t), pl.IsClosed, "POLYLINE", entity);
            case DxfSpline spline:
            {
                var samples = SplineTessellator.Tessellate(spline).Select(t.Apply).ToList();
                // A spline not flagged closed still counts as closed when it has more than two
                // samples and its ends lie within 1e-6.
                bool closed = spline.IsClosed || (samples.Count > 2 && samples[0].DistanceTo(samples[^1]) < 1e-6);
                return Build(samples, closed, "SPLINE", entity);
            }
            default:
                return null;
        }
    }

    /// <summary>
    /// Length is the polyline sum over the samples; a closed shape whose samples stop short of
    /// Start gets its closing segment back to Start, and End is set equal to Start.
    /// </summary>
    private static Primitive? Build(IReadOnlyList<Pt> samples, bool closed, string kind, DxfEntity source)
    {
        // Fewer than two samples, such as a polyline with one vertex, give no primitive.
        if (samples.Count < 2) return null;
        if (closed && samples[^1].DistanceTo(samples[0]) > 1e-9) samples = [.. samples, samples[0]];
        double length = 0;
        // The extremes start at their opposite limits; with at least two samples they are always
        // replaced.
        double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
        for (int i = 0; i < samples.Count; i++)
        {
            var p = samples[i];
            if (i > 0) length += samples[i - 1].DistanceTo(p);
            if (p.X < minX) minX = p.X;
            if (p.Y < minY) minY = p.Y;
            if (p.X > maxX) maxX = p.X;
            if (p.Y > maxY) maxY = p.Y;
        }
        var end = closed ? samples[0] : samples[^1];
        return new Primitive
        {
            Start = samples[0],
            End = end,
            Closed = closed,
            Length = length,
            Kind = kind,
            Samples = samples,
            Min = new Pt(minX, minY),
            Max = new Pt(maxX, maxY),
            Source = source
        };
    }

    /// <summary>
    /// Polyline vertices with each bulge resolved into arc samples (bulge = tan of a quarter of the
    /// included angle, positive counter-clockwise); a closed polyline's last bulge bends the
    /// closing edge.
    /// </summary>
    public static List<Pt> Bulged(IReadOnlyList<(Pt P, double Bulge)> v, bool closed, Transform2D t)
    {
        var pts = new List<Pt>();
        for (int i = 0; i < v.Count; i++)
        {
            pts.Add(t.Apply(v[i].P));
            // Straight edges add no arc samples, and neither does the last vertex of an open
            // polyline, which has no following edge.
            if (Math.Abs(v[i].Bulge) < 1e-9 || (i == v.Count - 1 && !closed)) continue;
            // Arc geometry uses the untransformed vertices; the index wraps so that the last
            // vertex of a closed polyline pairs with the first.
            var (a, b) = (v[i].P, v[(i + 1) % v.Count].P);
            double chord = a.DistanceTo(b);
            if (chord < 1e-12) continue;
            // Example: a = (0,0), b = (2,0) and bulge 1 give sweep π and off 0, so the centre is
            // (1,0), the radius 1 and the start angle π, and the arc ends at b.
            double sweep = 4 * Math.Atan(v[i].Bulge);
            // Centre lies off the chord's midpoint, along its left normal, by chord·(1-b²)/(4b).
            double off = chord * (1 - v[i].Bulge * v[i].Bulge) / (4 * v[i].Bulge);
            double cx = (a.X + b.X) / 2 - (b.Y - a.Y) / chord * off;
            double cy = (a.Y + b.Y) / 2 + (b.X - a.X) / chord * off;
            var arc = ArcSamples(cx, cy, a.DistanceTo(new Pt(cx, cy)), Math.Atan2(a.Y - cy, a.X - cx), sweep, t);
            // The first and last arc samples are dropped because they repeat a, already added, and
            // b, which is added as the next vertex or, for the closing edge, is already the first
            // point.
            pts.AddRange(arc.Skip(1).Take(arc.Count - 2));
        }
        return pts;
    }

    private static List<Pt> ArcSamples(double cx, double cy, double r, double startRad, double sweepRad, Transform2D t)
    {
        // At least two segments, so ArcSamples returns at least three points and the Take above
        // keeps at least one.
        int segments = Math.Max(2, (int)Math.Ceiling(Math.Abs(sweepRad) / CurveTolerance));
        var pts = new List<Pt>(segments + 1);
        for (int i = 0; i <= segments; i++)
        {
            double a = startRad + sweepRad * i / segments;
            pts.Add(t.Apply(new Pt(cx + r * Math.Cos(a), cy + r * Math.Sin(a))));
        }
        return pts;
    }
}
