namespace DXFFix.Core.Dxf;

/// <summary>
/// Shape signatures used to match similar primitives.
/// </summary>
internal static class PrimitiveSignatures
{
    /// <summary>
    /// Shape signature, quantized at <paramref name="tol"/>: kind, closed
    /// flag, arc length, bbox center and bbox dimensions, in that order.
    /// It is not orientation-invariant.
    /// </summary>
    public static string Shape(Primitive p, double tol)
    {
        // Rounds to the nearest multiple of tol, so values within half a tol of the same step
        // share a signature; with tol 0.01, 2.004 and 1.996 both give 200.
        long Q(double v) => (long)Math.Round(v / tol);
        double cx = 0.5 * (p.Min.X + p.Max.X);
        double cy = 0.5 * (p.Min.Y + p.Max.Y);
        double dx = p.Max.X - p.Min.X;
        double dy = p.Max.Y - p.Min.Y;
        return $"{p.Kind}|{p.Closed}|{Q(p.Length)}|{Q(cx)}|{Q(cy)}|{Q(dx)}|{Q(dy)}";
    }

}
