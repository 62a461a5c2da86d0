/* Stand-in for the IxMilia.Dxf package: the curve entities and INSERT, with the members LandeNia's code uses. */
namespace IxMilia.Dxf.Entities;

public sealed class DxfLine(DxfPoint p1, DxfPoint p2) : DxfEntity
{
    internal DxfLine() : this(default, default)
    {
    }

    public DxfPoint P1 { get; set; } = p1;

    public DxfPoint P2 { get; set; } = p2;

    public override string EntityType => "LINE";

    internal override bool WrittenFromProperties => true;

    internal override void Apply(DxfCodePair p)
    {
        if (p.Code is 10 or 20 or 30) P1 = P1.With(p);
        else if (p.Code is 11 or 21 or 31) P2 = P2.With(p);
        else base.Apply(p);
    }

    /// <summary>
    /// Thickness and extrusion direction are neither read nor written here, unlike the IxMilia.Dxf
    /// DxfLine, which keeps and writes both.
    /// </summary>
    internal override void WriteBody(DxfWriter w)
    {
        w.Point(10, P1);
        w.Point(11, P2);
    }
}

public class DxfCircle(DxfPoint center, double radius) : DxfEntity
{
    internal DxfCircle() : this(default, 0)
    {
    }

    public DxfPoint Center { get; set; } = center;

    public double Radius { get; set; } = radius;

    public override string EntityType => "CIRCLE";

    internal override bool WrittenFromProperties => true;

    internal override void Apply(DxfCodePair p)
    {
        if (p.Code is 10 or 20 or 30) Center = Center.With(p);
        else if (p.Code == 40) Radius = p.Double;
        else base.Apply(p);
    }

    internal override void WriteBody(DxfWriter w)
    {
        w.Point(10, Center);
        w.Pair(40, Radius);
    }
}

/// <summary>
/// Arc from StartAngle to EndAngle, counter-clockwise, in degrees.
/// </summary>
public sealed class DxfArc(DxfPoint center, double radius, double startAngle, double endAngle) : DxfCircle(center, radius)
{
    internal DxfArc() : this(default, 0, 0, 360)
    {
    }

    public double StartAngle { get; set; } = startAngle;

    public double EndAngle { get; set; } = endAngle;

    public override string EntityType => "ARC";

    internal override void Apply(DxfCodePair p)
    {
        if (p.Code == 50) StartAngle = p.Double;
        else if (p.Code == 51) EndAngle = p.Double;
        else base.Apply(p);
    }

    internal override void WriteBody(DxfWriter w)
    {
        base.WriteBody(w);
        w.Pair(50, StartAngle);
        w.Pair(51, EndAngle);
    }
}

/// <summary>
/// Ellipse; MajorAxis is relative to Center, parameters are in radians. Written back as read.
/// </summary>
public sealed class DxfEllipse : DxfEntity
{
    /// <summary>
    /// No override of WrittenFromProperties, so Write sends back the raw pairs as read and changes
    /// to these properties are not saved, unlike IxMilia.Dxf, which writes an ellipse from its
    /// properties.
    /// </summary>
    internal DxfEllipse()
    {
    }

    public DxfPoint Center { get; set; }

    public DxfPoint MajorAxis { get; set; }

    public double MinorAxisRatio { get; set; } = 1;

    public double StartParameter { get; set; }

    public double EndParameter { get; set; } = 2 * Math.PI;

    public override string EntityType => "ELLIPSE";

    internal override void Apply(DxfCodePair p)
    {
        if (p.Code is 10 or 20 or 30) Center = Center.With(p);
        else if (p.Code is 11 or 21 or 31) MajorAxis = MajorAxis.With(p);
        else if (p.Code == 40) MinorAxisRatio = p.Double;
        else if (p.Code == 41) StartParameter = p.Double;
        else if (p.Code == 42) EndParameter = p.Double;
        else base.Apply(p);
    }
}

public sealed class DxfLwPolylineVertex
{
    public double X { get; set; }

    public double Y { get; set; }

    /// <summary>Tangent of a quarter of the arc's included angle to the next vertex; positive is counter-clockwise.</summary>
    public double Bulge { get; set; }

    public double StartingWidth { get; set; }

    public double EndingWidth { get; set; }
}

public sealed class DxfLwPolyline(IEnumerable<DxfLwPolylineVertex> vertices) : DxfEntity
{
    internal DxfLwPolyline() : this([])
    {
    }

    public IList<DxfLwPolylineVertex> Vertices { get; } = vertices.ToList();

    public bool IsClosed { get; set; }

    public override string EntityType => "LWPOLYLINE";

    internal override bool WrittenFromProperties => true;

    internal override void Apply(DxfCodePair p)
    {
        // Elevation (38) and constant width (43) fall through to the base and are dropped, so they
        // are not written back; the IxMilia.Dxf DxfLwPolyline keeps them as Elevation and
        // ConstantWidth.
        if (p.Code == 70) IsClosed = (p.Int & 1) != 0;
        else if (p.Code == 10) Vertices.Add(new DxfLwPolylineVertex { X = p.Double });
        else if (Vertices.Count == 0 || p.Code is not (20 or 40 or 41 or 42)) base.Apply(p);
        else if (p.Code == 20) Vertices[^1].Y = p.Double;
        else if (p.Code == 40) Vertices[^1].StartingWidth = p.Double;
        else if (p.Code == 41) Vertices[^1].EndingWidth = p.Double;
        else Vertices[^1].Bulge = p.Double;
    }

    internal override void WriteBody(DxfWriter w)
    {
        w.Pair(90, Vertices.Count);
        w.Pair(70, IsClosed ? 1 : 0);
        foreach (var v in Vertices)
        {
            w.Pair(10, v.X);
            w.Pair(20, v.Y);
            if (v.StartingWidth != 0 || v.EndingWidth != 0)
            {
                w.Pair(40, v.StartingWidth);
                w.Pair(41, v.EndingWidth);
            }

            if (v.Bulge != 0) w.Pair(42, v.Bulge);
        }
    }
}

/// <summary>
/// A VERTEX of a POLYLINE (also a HATCH polyline boundary point).
/// </summary>
public sealed class DxfVertex(DxfPoint location)
{
    public DxfPoint Location { get; set; } = location;

    public double Bulge { get; set; }
}

/// <summary>
/// POLYLINE with its VERTEX records up to SEQEND, as one entity.
/// </summary>
public sealed class DxfPolyline(IEnumerable<DxfVertex> vertices) : DxfEntity
{
    internal DxfPolyline() : this([])
    {
    }

    public IList<DxfVertex> Vertices { get; } = vertices.ToList();

    public bool IsClosed { get; set; }

    public override string EntityType => "POLYLINE";

    internal override bool WrittenFromProperties => true;

    internal override void Apply(DxfCodePair p)
    {
        if (p.Code == 70) IsClosed = (p.Int & 1) != 0;
        else base.Apply(p);
    }

    internal void ReadVertex(List<DxfCodePair> record)
    {
        var v = new DxfVertex(default);
        foreach (var p in record)
        {
            if (p.Code is 10 or 20 or 30) v.Location = v.Location.With(p);
            else if (p.Code == 42) v.Bulge = p.Double;
        }

        Vertices.Add(v);
    }

    internal override void WriteBody(DxfWriter w)
    {
        w.Pair(66, 1);
        // The POLYLINE point is written as zero whatever the file held, so an elevation read in is
        // not kept; IxMilia.Dxf keeps it as the polyline's Elevation.
        w.Point(10, default);
        w.Pair(70, IsClosed ? 1 : 0);
        foreach (var v in Vertices)
        {
            w.Pair(0, "VERTEX");
            w.Pair(8, Layer);
            w.Point(10, v.Location);
            if (v.Bulge != 0) w.Pair(42, v.Bulge);
        }

        w.Pair(0, "SEQEND");
        w.Pair(8, Layer);
    }
}

public sealed record DxfControlPoint(DxfPoint Point, double Weight);

/// <summary>
/// NURBS curve: knots, weighted control points and fit points.
/// </summary>
public sealed class DxfSpline : DxfEntity
{
    private readonly List<DxfPoint> _readPoints = [];
    private readonly List<double> _readWeights = [];

    public int DegreeOfCurve { get; set; } = 3;

    public bool IsClosed { get; set; }

    public bool IsPeriodic { get; set; }

    public bool IsRational { get; set; }

    public bool IsPlanar { get; set; }

    public bool IsLinear { get; set; }

    public IList<double> KnotValues { get; } = new List<double>();

    public IList<DxfControlPoint> ControlPoints { get; } = new List<DxfControlPoint>();

    public IList<DxfPoint> FitPoints { get; } = new List<DxfPoint>();

    public override string EntityType => "SPLINE";

    internal override bool WrittenFromProperties => true;

    /// <summary>Weights (41) pair with control points (10) by position, whichever comes first.</summary>
    internal override void Read(List<DxfCodePair> record)
    {
        base.Read(record);
        for (var i = 0; i < _readPoints.Count; i++)
        {
            ControlPoints.Add(new DxfControlPoint(_readPoints[i], i < _readWeights.Count ? _readWeights[i] : 1));
        }
    }

    /// <summary>
    /// Start and end tangents (groups 12 and 13) fall through to the base and are lost, where the
    /// IxMilia.Dxf DxfSpline reads and writes them as StartTangent and EndTangent.
    /// </summary>
    internal override void Apply(DxfCodePair p)
    {
        switch (p.Code)
        {
            case 70:
                var f = p.Int;
                (IsClosed, IsPeriodic, IsRational, IsPlanar, IsLinear) = ((f & 1) != 0, (f & 2) != 0, (f & 4) != 0, (f & 8) != 0, (f & 16) != 0);
                break;
            case 71: DegreeOfCurve = p.Int; break;
            case 40: KnotValues.Add(p.Double); break;
            case 41: _readWeights.Add(p.Double); break;
            case 10: _readPoints.Add(new DxfPoint(p.Double, 0, 0)); break;
            case 20 or 30 when _readPoints.Count > 0: _readPoints[^1] = _readPoints[^1].With(p); break;
            case 11: FitPoints.Add(new DxfPoint(p.Double, 0, 0)); break;
            case 21 or 31 when FitPoints.Count > 0: FitPoints[^1] = FitPoints[^1].With(p); break;
            default: base.Apply(p); break;
        }
    }

    internal override void WriteBody(DxfWriter w)
    {
        w.Pair(70, (IsClosed ? 1 : 0) | (IsPeriodic ? 2 : 0) | (IsRational ? 4 : 0) | (IsPlanar ? 8 : 0) | (IsLinear ? 16 : 0));
        w.Pair(71, DegreeOfCurve);
        w.Pair(72, KnotValues.Count);
        w.Pair(73, ControlPoints.Count);
        w.Pair(74, FitPoints.Count);
        foreach (var k in KnotValues) w.Pair(40, k);
        var weighted = ControlPoints.Any(c => c.Weight != 1);
        foreach (var c in ControlPoints)
        {
            w.Point(10, c.Point);
            if (weighted) w.Pair(41, c.Weight);
        }

        foreach (var f in FitPoints) w.Point(11, f);
    }
}

/// <summary>
/// Block reference, with its ATTRIB records up to SEQEND; written back as read.
/// </summary>
public sealed class DxfInsert : DxfEntity
{
    internal DxfInsert()
    {
    }

    public string Name { get; set; } = "";

    public DxfPoint Location { get; set; }

    /// <summary>Degrees, counter-clockwise.</summary>
    public double Rotation { get; set; }

    public double XScaleFactor { get; set; } = 1;

    public double YScaleFactor { get; set; } = 1;

    public int RowCount { get; set; } = 1;

    public int ColumnCount { get; set; } = 1;

    public double RowSpacing { get; set; }

    public double ColumnSpacing { get; set; }

    public override string EntityType => "INSERT";

    /// <summary>
    /// Group 43 (Z scale) is not read, and an INSERT is written back from its raw pairs, so edits
    /// to these properties are not saved; IxMilia.Dxf has ZScaleFactor and writes an INSERT from
    /// its properties.
    /// </summary>
    internal override void Apply(DxfCodePair p)
    {
        switch (p.Code)
        {
            case 2: Name = p.Text; break;
            case 10 or 20 or 30: Location = Location.With(p); break;
            case 41: XScaleFactor = p.Double; break;
            case 42: YScaleFactor = p.Double; break;
            case 50: Rotation = p.Double; break;
            case 70: ColumnCount = p.Int; break;
            case 71: RowCount = p.Int; break;
            case 44: ColumnSpacing = p.Double; break;
            case 45: RowSpacing = p.Double; break;
            default: base.Apply(p); break;
        }
    }
}
