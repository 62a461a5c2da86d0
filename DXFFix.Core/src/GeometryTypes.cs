namespace DXFFix.Core;

/// <summary>
/// 2D point in drawing units.
/// </summary>
public readonly record struct Pt(double X, double Y)
{
    public double DistanceTo(Pt o)
    {
        // Plain Euclidean distance in the XY plane; any Z on the source points is ignored by From.
        double dx = X - o.X, dy = Y - o.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    public static Pt From(IxMilia.Dxf.DxfPoint p) => new(p.X, p.Y);
}

/// <summary>
/// A linear segment between two points (for LINE-like primitives).
/// </summary>
public readonly record struct Seg(Pt A, Pt B)
{
    public double Length => A.DistanceTo(B);
}

/// <summary>
/// Spatial hash key for grid-based snapping without an external KD-tree.
/// Coordinates are rounded to tolerance buckets so near-equal
/// coordinates land in the same cell.
/// </summary>
internal static class SpatialKey
{
    /// <summary>
    /// Buckets are tol wide and centred on multiples of tol, so two points 0.4*tol apart can still
    /// fall in different cells when they straddle a bucket edge.
    /// </summary>
    public static (long, long) Cell(Pt p, double tol)
    {
        long gx = (long)Math.Round(p.X / tol);
        long gy = (long)Math.Round(p.Y / tol);
        return (gx, gy);
    }

    /// <summary>
    /// Key for an undirected segment: canonical orientation (smaller cell first)
    /// so (A,B) and (B,A) dedupe to the same key.
    /// </summary>
    public static (long, long, long, long) Undirected(Seg s, double tol)
    {
        var a = Cell(s.A, tol);
        var b = Cell(s.B, tol);
        // Cells are ordered by X cell and then by Y cell, so swapping A and B gives the same key.
        return Less(a, b) ? (a.Item1, a.Item2, b.Item1, b.Item2) : (b.Item1, b.Item2, a.Item1, a.Item2);
    }

    private static bool Less((long X, long Y) a, (long X, long Y) b)
        => a.X == b.X ? a.Y < b.Y : a.X < b.X;
}
