/* Stand-in for the IxMilia.Dxf package: HATCH with its boundary paths; written back as read. */
namespace IxMilia.Dxf.Entities;

/// <summary>
/// Filled region; BoundaryPaths holds each loop (group 91 counts them, group 92 flags a polyline path).
/// </summary>
public sealed class DxfHatch : DxfEntity
{
    internal DxfHatch()
    {
    }

    public IList<BoundaryPathBase> BoundaryPaths { get; } = new List<BoundaryPathBase>();

    public override string EntityType => "HATCH";

    /// <summary>
    /// Only the boundary paths are parsed; pattern and fill pairs go through Apply and are dropped,
    /// and the hatch is written back from its raw pairs, where IxMilia.Dxf writes it from its
    /// properties.
    /// </summary>
    internal override void Read(List<DxfCodePair> record)
    {
        var r = new Cursor(record);
        while (!r.End)
        {
            var p = r.Next();
            if (p.Code != 91)
            {
                Apply(p);
                continue;
            }

            for (var n = p.Int; n > 0 && !r.End; n--)
            {
                BoundaryPaths.Add(ReadPath(r));
            }
        }
    }

    private static BoundaryPathBase ReadPath(Cursor r)
    {
        BoundaryPathBase path;
        if ((r.Int(92) & 2) != 0)
        {
            var poly = new PolylineBoundaryPath();
            r.Int(72);
            r.Int(73);
            for (var n = r.Int(93); n > 0; n--)
            {
                poly.Vertices.Add(new DxfVertex(r.Point(10)) { Bulge = r.Num(42) });
            }

            path = poly;
        }
        else
        {
            var edges = new NonPolylineBoundaryPath();
            for (var n = r.Int(93); n > 0; n--)
            {
                var type = r.Int(72);
                edges.Edges.Add(type switch
                {
                    1 => new LineBoundaryPathEdge { StartPoint = r.Point(10), EndPoint = r.Point(11) },
                    2 => new CircularArcBoundaryPathEdge
                    {
                        Center = r.Point(10), Radius = r.Num(40), StartAngle = r.Num(50), EndAngle = r.Num(51),
                        IsCounterClockwise = r.Num(73, 1) != 0,
                    },
                    3 => new EllipticArcBoundaryPathEdge
                    {
                        Center = r.Point(10), MajorAxis = r.Point(11), MinorAxisRatio = r.Num(40), StartAngle = r.Num(50), EndAngle = r.Num(51),
                        IsCounterClockwise = r.Num(73, 1) != 0,
                    },
                    _ => ReadSpline(r),
                });
            }

            path = edges;
        }

        for (var n = r.Int(97); n > 0; n--)
        {
            r.Take(330);
        }

        return path;
    }

    private static SplineBoundaryPathEdge ReadSpline(Cursor r)
    {
        var s = new SplineBoundaryPathEdge { Degree = r.Int(94), IsRational = r.Int(73) != 0 };
        r.Take(74);
        int knots = r.Int(95), points = r.Int(96);
        for (var i = 0; i < knots; i++) s.Knots.Add(r.Num(40));
        for (var i = 0; i < points; i++) s.ControlPoints.Add(new DxfControlPoint(r.Point(10), r.Num(42, 1)));
        for (var n = r.Int(97); n > 0; n--) s.FitPoints.Add(r.Point(11));
        r.Point(12);
        r.Point(13);
        return s;
    }

    /// <summary>Reads the record in order; a code that is absent where expected reads as its default.</summary>
    private sealed class Cursor(List<DxfCodePair> pairs)
    {
        private int _index = 1;

        public bool End => _index >= pairs.Count;

        public DxfCodePair Next() => pairs[_index++];

        public string? Take(int code) => !End && pairs[_index].Code == code ? pairs[_index++].Value : null;

        public double Num(int code, double absent = 0) => Take(code) is { } v ? new DxfCodePair(code, v).Double : absent;

        public int Int(int code) => (int)Num(code);

        public DxfPoint Point(int code) => new(Num(code), Num(code + 10), 0);
    }

    public abstract class BoundaryPathBase
    {
    }

    public sealed class PolylineBoundaryPath : BoundaryPathBase
    {
        public IList<DxfVertex> Vertices { get; } = new List<DxfVertex>();
    }

    public sealed class NonPolylineBoundaryPath : BoundaryPathBase
    {
        public IList<BoundaryPathEdgeBase> Edges { get; } = new List<BoundaryPathEdgeBase>();
    }

    public abstract class BoundaryPathEdgeBase
    {
    }

    public sealed class LineBoundaryPathEdge : BoundaryPathEdgeBase
    {
        public DxfPoint StartPoint { get; set; }

        public DxfPoint EndPoint { get; set; }
    }

    /// <summary>Angles in degrees; a clockwise edge (group 73 = 0) gives them mirrored, measured clockwise.</summary>
    public sealed class CircularArcBoundaryPathEdge : BoundaryPathEdgeBase
    {
        public DxfPoint Center { get; set; }

        public double Radius { get; set; }

        public double StartAngle { get; set; }

        public double EndAngle { get; set; }

        public bool IsCounterClockwise { get; set; } = true;
    }

    /// <summary>MajorAxis is relative to Center; angles in degrees, mirrored as for a circular arc when clockwise.</summary>
    public sealed class EllipticArcBoundaryPathEdge : BoundaryPathEdgeBase
    {
        public DxfPoint Center { get; set; }

        public DxfPoint MajorAxis { get; set; }

        public double MinorAxisRatio { get; set; }

        public double StartAngle { get; set; }

        public double EndAngle { get; set; }

        public bool IsCounterClockwise { get; set; } = true;
    }

    public sealed class SplineBoundaryPathEdge : BoundaryPathEdgeBase
    {
        public int Degree { get; set; }

        public bool IsRational { get; set; }

        public IList<double> Knots { get; } = new List<double>();

        public IList<DxfControlPoint> ControlPoints { get; } = new List<DxfControlPoint>();

        public IList<DxfPoint> FitPoints { get; } = new List<DxfPoint>();
    }
}
