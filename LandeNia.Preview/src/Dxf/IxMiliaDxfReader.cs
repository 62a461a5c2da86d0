/*
 * Loads a DXF file with IxMilia.Dxf and flattens its geometry into 2D point lists in a DxfModel,
 * along with version, units, layer names and per-type entity counts. Read walks the top-level
 * entities; each goes through ConvertSafe, which catches and logs any failure, into Convert, which
 * picks a tessellation helper by entity type. Emit and EmitHatch apply the current transform and
 * grow the model's bounds through Include, so every stored point is already in drawing
 * coordinates. Block inserts recurse through ExpandInsert with a composed transform and a depth
 * counter that stops at MaxInsertDepth.
 */
using DXFFix.Core.Dxf;
using IxMilia.Dxf;
using IxMilia.Dxf.Blocks;
using IxMilia.Dxf.Entities;
using Microsoft.Extensions.Logging;

namespace LandeNia.Preview.Dxf;

/// <summary>Reads a DXF file into a <see cref="DxfModel"/>.</summary>
public interface IDxfReader
{
    DxfModel Read(string path);
}

/// <summary>
/// Reads a DXF file into a <see cref="DxfModel"/> using the IxMilia.Dxf parser.
/// </summary>
public sealed class IxMiliaDxfReader(ILogger<IxMiliaDxfReader> logger) : IDxfReader
{
    /// Maximum angular step per chord, in radians — keeps arcs/circles visually smooth.
    private const double CurveTolerance = 7.5 * Math.PI / 180.0;

    /// Guard against pathological / malicious self-referential block definitions.
    private const int MaxInsertDepth = 16;

    public DxfModel Read(string path)
    {
        // Load is outside any catch, so an unreadable file throws out of Read; only per-entity
        // failures are swallowed.
        var file = DxfFile.Load(path);

        var model = new DxfModel
        {
            Version = file.Header.Version.ToString(),
            Units = MapUnits(file.Header.DefaultDrawingUnits.ToString()),
        };

        foreach (var layer in file.Layers)
            if (!string.IsNullOrEmpty(layer.Name)) model.Layers.Add(layer.Name);

        // Case-insensitive so an insert finds its block whatever the name's case; a later block
        // with the same name replaces an earlier one.
        var blocks = new Dictionary<string, DxfBlock>(StringComparer.OrdinalIgnoreCase);
        foreach (var block in file.Blocks)
            if (!string.IsNullOrEmpty(block.Name)) blocks[block.Name] = block;

        foreach (var entity in file.Entities)
        {
            // Counted before conversion, so entities that fail or yield nothing still count;
            // entities inside blocks are never counted.
            model.EntityCount++;
            model.CountEntity(entity.EntityType.ToString());
            ConvertSafe(entity, model, Transform2D.Identity, blocks, 0);
        }

        return model;
    }

    private void ConvertSafe(DxfEntity entity, DxfModel model, Transform2D transform,
        IReadOnlyDictionary<string, DxfBlock> blocks, int depth)
    {
        // ExpandInsert also comes through here for each block child, so a bad child drops only
        // itself, not its whole insert.
        try { Convert(entity, model, transform, blocks, depth); }
        catch (Exception ex)
        {
            // A single malformed entity must never sink the whole thumbnail.
            logger.LogDebug(ex, "Skipping DXF entity {Type}", entity.EntityType);
        }
    }

    private void Convert(DxfEntity entity, DxfModel model, Transform2D t,
        IReadOnlyDictionary<string, DxfBlock> blocks, int depth)
    {
        // Entity types with no case here add nothing to the model.
        switch (entity)
        {
            case DxfLine line:
                Emit(model, [P(line.P1), P(line.P2)], closed: false, t);
                break;

            case DxfArc arc:
                // Sweep wraps through 360, so an arc from 350° to 10° covers 20° rather than
                // -340°.
                Emit(model, Arc(arc.Center.X, arc.Center.Y, arc.Radius,
                    ToRadians(arc.StartAngle), Sweep(arc.StartAngle, arc.EndAngle)), closed: false, t);
                break;

            case DxfCircle circle:
                // A full turn at 7.5° per chord gives 48 segments, 49 points whose first and last
                // coincide.
                Emit(model, Arc(circle.Center.X, circle.Center.Y, circle.Radius,
                    0.0, 2.0 * Math.PI), closed: true, t);
                break;

            case DxfEllipse ellipse:
                Emit(model, Ellipse(ellipse), closed: IsFullEllipse(ellipse), t);
                break;

            case DxfLwPolyline lw:
                Emit(model, LwPolyline(lw), closed: lw.IsClosed, t);
                break;

            case IxMilia.Dxf.Entities.DxfPolyline pl:
                // Qualified to tell it apart from the model's own DxfPolyline. Bulges are
                // tessellated untransformed; Emit applies t afterwards, as in every other case.
                Emit(model, PrimitiveFactory.Bulged([.. pl.Vertices.Select(v => (P(v.Location), v.Bulge))], pl.IsClosed,
                    Transform2D.Identity), closed: pl.IsClosed, t);
                break;

            case DxfSpline spline:
                // SplineMath returns the fit points, or else the raw control points, when degree,
                // control count and knot count do not agree.
                Emit(model, SplineMath.Tessellate(spline.DegreeOfCurve,
                    [.. spline.ControlPoints.Select(c => (P(c.Point), c.Weight))],
                    spline.KnotValues,
                    [.. spline.FitPoints.Select(P)],
                    spline.IsRational), closed: spline.IsClosed, t);
                break;

            case DxfHatch hatch:
                EmitHatch(hatch, model, t);
                break;

            case DxfInsert insert:
                ExpandInsert(insert, model, t, blocks, depth);
                break;
        }
    }

    /// <summary>
    /// Hatch boundaries go into Hatches, not Polylines, yet still extend the bounds, so a
    /// hatch-only drawing has extents to render. A hatch whose paths all fail or have fewer than
    /// three points adds nothing.
    /// </summary>
    private static void EmitHatch(DxfHatch hatch, DxfModel model, Transform2D t)
    {
        var loops = new List<IReadOnlyList<Pt>>();
        foreach (var path in hatch.BoundaryPaths)
        {
            var loop = BoundaryLoop(path);
            if (loop is null || loop.Count < 3) continue;
            var mapped = new List<Pt>(loop.Count);
            foreach (var p in loop) { var m = t.Apply(p); mapped.Add(m); model.Include(m); }
            loops.Add(mapped);
        }
        if (loops.Count > 0) model.Hatches.Add(new HatchFill(loops));
    }

    /// <summary>
    /// Returns null for boundary path kinds it does not handle, and EmitHatch then skips them. Edge
    /// paths are concatenated in file order, so a corner shared by two line edges appears twice,
    /// which leaves the fill unchanged.
    /// </summary>
    private static List<Pt>? BoundaryLoop(DxfHatch.BoundaryPathBase path)
    {
        if (path is DxfHatch.PolylineBoundaryPath poly)
            return PrimitiveFactory.Bulged([.. poly.Vertices.Select(v => (P(v.Location), v.Bulge))], true, Transform2D.Identity);

        if (path is DxfHatch.NonPolylineBoundaryPath edges)
        {
            var loop = new List<Pt>();
            foreach (var edge in edges.Edges)
            {
                switch (edge)
                {
                    case DxfHatch.LineBoundaryPathEdge line:
                        loop.Add(P(line.StartPoint));
                        loop.Add(P(line.EndPoint));
                        break;
                    case DxfHatch.CircularArcBoundaryPathEdge arc:
                        // A clockwise edge gives its angles mirrored: negated, they sweep clockwise.
                        var turn = arc.IsCounterClockwise ? 1 : -1;
                        loop.AddRange(Arc(arc.Center.X, arc.Center.Y, arc.Radius,
                            turn * ToRadians(arc.StartAngle), turn * Sweep(arc.StartAngle, arc.EndAngle)));
                        break;
                    case DxfHatch.EllipticArcBoundaryPathEdge e:
                        loop.AddRange(EllipticArcEdge(e));
                        break;
                    case DxfHatch.SplineBoundaryPathEdge s:
                        loop.AddRange(SplineMath.Tessellate(s.Degree,
                            [.. s.ControlPoints.Select(c => (P(c.Point), c.Weight))],
                            s.Knots, [.. s.FitPoints.Select(P)], s.IsRational));
                        break;
                }
            }
            return loop;
        }

        return null;
    }

    /// <summary>
    /// The major-axis vector gives both size and tilt: (3, 4) means a semi-major of 5 rotated by
    /// atan2(4, 3), about 53°. Points are computed in the ellipse's own frame, then rotated and
    /// shifted to the centre.
    /// </summary>
    private static IEnumerable<Pt> EllipticArcEdge(DxfHatch.EllipticArcBoundaryPathEdge e)
    {
        var semiMajor = Math.Sqrt(e.MajorAxis.X * e.MajorAxis.X + e.MajorAxis.Y * e.MajorAxis.Y);
        var semiMinor = semiMajor * e.MinorAxisRatio;
        var rotation = Math.Atan2(e.MajorAxis.Y, e.MajorAxis.X);
        var cos = Math.Cos(rotation);
        var sin = Math.Sin(rotation);
        var turn = e.IsCounterClockwise ? 1 : -1;
        var start = turn * ToRadians(e.StartAngle);
        var sweep = turn * Sweep(e.StartAngle, e.EndAngle);
        // At least 8 segments so small sweeps still bend; a full turn gives 48.
        var segments = Math.Max(8, (int)Math.Ceiling(Math.Abs(sweep) / CurveTolerance));

        for (var i = 0; i <= segments; i++)
        {
            var a = start + sweep * i / segments;
            var ux = semiMajor * Math.Cos(a);
            var uy = semiMinor * Math.Sin(a);
            yield return new Pt(e.Center.X + ux * cos - uy * sin, e.Center.Y + ux * sin + uy * cos);
        }
    }

    /// <summary>
    /// Inserts that are too deep, unnamed or that name a missing block are ignored without a log
    /// entry.
    /// </summary>
    private void ExpandInsert(DxfInsert insert, DxfModel model, Transform2D parent,
        IReadOnlyDictionary<string, DxfBlock> blocks, int depth)
    {
        if (depth >= MaxInsertDepth || string.IsNullOrEmpty(insert.Name)) return;
        if (!blocks.TryGetValue(insert.Name, out var block)) return;

        // A zero scale factor would flatten the block onto a line, so it is read as 1.
        var sx = insert.XScaleFactor == 0 ? 1.0 : insert.XScaleFactor;
        var sy = insert.YScaleFactor == 0 ? 1.0 : insert.YScaleFactor;

        // row-major composition: placement * rotation * scale, then block-local origin offset.
        var t = Transform2D.Translate(insert.Location.X, insert.Location.Y)
            .Compose(Transform2D.Rotate(ToRadians(insert.Rotation)))
            .Compose(Transform2D.Scale(sx, sy))
            .Compose(Transform2D.Translate(-block.BasePoint.X, -block.BasePoint.Y));

        // Counts below 1 still produce one copy.
        var rows = Math.Max(1, (int)insert.RowCount);
        var cols = Math.Max(1, (int)insert.ColumnCount);

        for (var r = 0; r < rows; r++)
            for (var c = 0; c < cols; c++)
            {
                // The array runs along the insert's rotated axes.
                var step = Transform2D.Rotate(ToRadians(insert.Rotation)).Apply(new Pt(c * insert.ColumnSpacing, r * insert.RowSpacing));
                var offset = Transform2D.Translate(step.X, step.Y);
                // Following the order described above t, the cell offset is applied after t and
                // before the parent, so the spacing is not scaled by the insert's own scale
                // factors.
                var instance = parent.Compose(offset).Compose(t);

                foreach (var e in block.Entities)
                    ConvertSafe(e, model, instance, blocks, depth + 1);
            }
    }

    private static void Emit(DxfModel model, IReadOnlyList<Pt> points, bool closed, Transform2D t)
    {
        // A single point has no length to draw and does not touch the bounds.
        if (points.Count < 2) return;

        var mapped = new List<Pt>(points.Count);
        foreach (var p in points) { var m = t.Apply(p); mapped.Add(m); model.Include(m); }
        model.Polylines.Add(new DxfPolyline(mapped, closed));
    }

    // ----- primitive helpers -----

    private static Pt P(DxfPoint p) => new(p.X, p.Y);

    private static double ToRadians(double degrees) => degrees * Math.PI / 180.0;

    /// DXF arcs sweep counter-clockwise from start to end, wrapping past 360.
    private static double Sweep(double startDeg, double endDeg)
    {
        var sweep = (endDeg - startDeg) * Math.PI / 180.0;
        // Equal angles mean a full circle: start 0° and end 0° give 2π. A negative difference gets
        // one turn added, so 350° to 10° becomes 20°.
        if (sweep <= 1e-9) sweep += 2.0 * Math.PI;
        return sweep;
    }

    private static List<Pt> Arc(double cx, double cy, double radius, double startRad, double sweepRad)
    {
        // One chord per 7.5° of sweep, at least two; a 90° arc gives 12 segments and 13 points,
        // both ends included.
        var segments = Math.Max(2, (int)Math.Ceiling(Math.Abs(sweepRad) / CurveTolerance));
        var points = new List<Pt>(segments + 1);
        for (var i = 0; i <= segments; i++)
        {
            var a = startRad + sweepRad * i / segments;
            points.Add(new Pt(cx + radius * Math.Cos(a), cy + radius * Math.Sin(a)));
        }
        return points;
    }

    private static List<Pt> Ellipse(DxfEllipse e)
    {
        var cx = e.Center.X;
        var cy = e.Center.Y;
        var semiMajor = Math.Sqrt(e.MajorAxis.X * e.MajorAxis.X + e.MajorAxis.Y * e.MajorAxis.Y);
        var semiMinor = semiMajor * e.MinorAxisRatio;
        var rotation = Math.Atan2(e.MajorAxis.Y, e.MajorAxis.X);
        var cos = Math.Cos(rotation);
        var sin = Math.Sin(rotation);

        // Ellipse parameters are already radians and are used directly, unlike arc angles, which
        // are converted.
        var start = e.StartParameter;
        var sweep = e.EndParameter - e.StartParameter;
        if (sweep <= 1e-9) sweep += 2.0 * Math.PI;
        var segments = Math.Max(8, (int)Math.Ceiling(Math.Abs(sweep) / CurveTolerance));

        var points = new List<Pt>(segments + 1);
        for (var i = 0; i <= segments; i++)
        {
            var a = start + sweep * i / segments;
            var ux = semiMajor * Math.Cos(a);
            var uy = semiMinor * Math.Sin(a);
            points.Add(new Pt(cx + ux * cos - uy * sin, cy + ux * sin + uy * cos));
        }
        return points;
    }

    /// <summary>
    /// True when the parameters span 2π or are equal; Ellipse draws a full turn in both cases.
    /// </summary>
    private static bool IsFullEllipse(DxfEllipse e) =>
        Math.Abs(e.EndParameter - e.StartParameter - 2.0 * Math.PI) < 1e-6
        || Math.Abs(e.EndParameter - e.StartParameter) < 1e-9;

    /// <summary>
    /// Walks the vertices, adding each one and then, if it has a bulge, the arc points up to the
    /// next vertex; for a closed polyline the last vertex's bulge arcs back to the first. A vertex
    /// is skipped only when it exactly equals the previous point, such as a repeated vertex or an
    /// arc end that lands precisely on it.
    /// </summary>
    private static List<Pt> LwPolyline(DxfLwPolyline lw)
    {
        var vertices = lw.Vertices;
        var points = new List<Pt>();
        if (vertices.Count == 0) return points;

        for (var i = 0; i < vertices.Count; i++)
        {
            var current = vertices[i];
            var p1 = new Pt(current.X, current.Y);
            if (points.Count == 0 || points[^1] != p1) points.Add(p1);

            var isLast = i == vertices.Count - 1;
            // An open polyline's last vertex has no following segment, so its bulge is ignored.
            if (isLast && !lw.IsClosed) break;

            var next = isLast ? vertices[0] : vertices[i + 1];
            var p2 = new Pt(next.X, next.Y);

            if (Math.Abs(current.Bulge) > 1e-9)
                points.AddRange(BulgeArc(p1, p2, current.Bulge));
        }
        return points;
    }

    /// <summary>
    /// Yields the points after p1 up to and including p2, so the caller supplies p1 itself. A bulge
    /// is the tangent of a quarter of the included angle, and its sign sets the turning direction.
    /// </summary>
    private static IEnumerable<Pt> BulgeArc(Pt p1, Pt p2, double bulge)
    {
        var dx = p2.X - p1.X;
        var dy = p2.Y - p1.Y;
        var chord = Math.Sqrt(dx * dx + dy * dy);
        if (chord < 1e-9) yield break;

        // Example: bulge 1 gives an included angle of π, a semicircle; the radius is chord / 2,
        // and cos(π/2) = 0 puts the centre on the chord midpoint.
        var includedAngle = 4.0 * Math.Atan(bulge);
        var radius = chord / (2.0 * Math.Sin(includedAngle / 2.0));
        var halfAngle = includedAngle / 2.0;

        // Perpendicular offset from the chord midpoint to the arc centre.
        var nx = -dy / chord;
        var ny = dx / chord;
        var cx = (p1.X + p2.X) / 2.0 + nx * (radius * Math.Cos(halfAngle));
        var cy = (p1.Y + p2.Y) / 2.0 + ny * (radius * Math.Cos(halfAngle));

        var startAng = Math.Atan2(p1.Y - cy, p1.X - cx);
        // The signed radius placed the centre on the correct side; sampling needs only its size.
        var r = Math.Abs(radius);
        var segments = Math.Max(2, (int)Math.Ceiling(Math.Abs(includedAngle) / CurveTolerance));

        for (var i = 1; i <= segments; i++)
        {
            var a = startAng + includedAngle * i / segments;
            yield return new Pt(cx + r * Math.Cos(a), cy + r * Math.Sin(a));
        }
    }

    /// <summary>
    /// Enum names map to short unit symbols; Unitless gives null, and any other name passes through
    /// lowercased.
    /// </summary>
    private static string? MapUnits(string drawingUnits) => drawingUnits switch
    {
        "Millimeters" => "mm",
        "Centimeters" => "cm",
        "Meters" => "m",
        "Inches" => "in",
        "Feet" => "ft",
        "Unitless" => null,
        _ => drawingUnits.ToLowerInvariant(),
    };
}
