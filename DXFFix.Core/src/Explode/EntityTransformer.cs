using DXFFix.Core.Dxf;
using IxMilia.Dxf;
using IxMilia.Dxf.Entities;

namespace DXFFix.Core.Explode;

/// <summary>Copia una entidad aplicándole un transform; devuelve null si no soportada.</summary>
internal static class EntityTransformer
{
    /// <summary>
    /// Copia una entidad aplicándole un transform afín; conserva los campos que la
    /// definen. Devuelve null si el tipo no se reescribe todavía (se cuenta como Omitido).
    /// </summary>
    public static DxfEntity? TryCopy(DxfEntity entity, Transform2D t)
    {
        // Square root of the absolute determinant; for non-uniform scale this is the geometric
        // mean, e.g. sx=2, sy=8 gives 4, so circles and arcs do not become ellipses.
        var s = Math.Sqrt(Math.Abs(t.A * t.D - t.B * t.C));        // escala uniforme (2D)
        // Angle of the transformed X axis; a reflection (negative determinant) maps an angle a to
        // theta - a, which reverses arcs and flips the sign of bulges.
        var theta = Math.Atan2(t.B, t.A) * 180.0 / Math.PI;        // rotación del transform (grados)
        var mirrored = t.A * t.D - t.B * t.C < 0;

        // Z is carried through untouched because the transform is purely 2D.
        DxfPoint P(DxfPoint p) { var q = t.Apply(new Pt(p.X, p.Y)); return new DxfPoint(q.X, q.Y, p.Z); }

        switch (entity)
        {
            case DxfLine line:
                return Style(new DxfLine(P(line.P1), P(line.P2)), line);

            // ARC / CIRCLE: centro → transform; radio × escala; ángulos del arco + theta.
            case DxfArc arc:
                // DxfArc derives from DxfCircle, so this case must come before the circle case or
                // arcs would become full circles.
                return Style(new DxfArc(P(arc.Center), arc.Radius * s,
                    mirrored ? theta - arc.EndAngle : arc.StartAngle + theta, mirrored ? theta - arc.StartAngle : arc.EndAngle + theta), arc);
            case DxfCircle cir:
                return Style(new DxfCircle(P(cir.Center), cir.Radius * s), cir);

            case DxfLwPolyline lw:
                return Style(new DxfLwPolyline(lw.Vertices.Select(v =>
                    {
                        var q = t.Apply(new Pt(v.X, v.Y));
                        // Widths are copied unchanged, so they are not scaled; a reflection flips the bulge.
                        return new DxfLwPolylineVertex { X = q.X, Y = q.Y, Bulge = mirrored ? -v.Bulge : v.Bulge, StartingWidth = v.StartingWidth, EndingWidth = v.EndingWidth };
                    })) { IsClosed = lw.IsClosed }, lw);

            case DxfPolyline pl:
                return Style(new DxfPolyline(pl.Vertices.Select(v =>
                    {
                        var q = t.Apply(Pt.From(v.Location));
                        return new DxfVertex(new DxfPoint(q.X, q.Y, v.Location.Z)) { Bulge = mirrored ? -v.Bulge : v.Bulge };
                    })) { IsClosed = pl.IsClosed }, pl);

            case DxfSpline sp:
                var ns = new DxfSpline { DegreeOfCurve = sp.DegreeOfCurve, IsClosed = sp.IsClosed,
                    IsPeriodic = sp.IsPeriodic, IsRational = sp.IsRational, IsPlanar = sp.IsPlanar, IsLinear = sp.IsLinear };
                // Knots are parametric and independent of position, so they are copied without
                // transformation.
                foreach (var k in sp.KnotValues) ns.KnotValues.Add(k);
                foreach (var cp in sp.ControlPoints) ns.ControlPoints.Add(new DxfControlPoint(P(cp.Point), cp.Weight));
                foreach (var p in sp.FitPoints) ns.FitPoints.Add(P(p));
                return Style(ns, sp);

            default:
                return null;
        }
    }

    private static T Style<T>(T dst, DxfEntity src) where T : DxfEntity
    {
        // Only layer and color are carried over; other style fields take the library defaults.
        dst.Layer = src.Layer;            // conserva layer y color del origen
        dst.Color = src.Color;
        return dst;
    }
}
