/*
 * Holds a 2D affine transform as a 3×3 matrix whose last row is fixed. Apply maps a point, and
 * Compose chains two transforms so that the inner one acts first.
 */
namespace DXFFix.Core.Dxf;

public readonly struct Transform2D
{
    public readonly double A, B, C, D, E, F; // [A C E; B D F; 0 0 1]

    public Transform2D(double a, double b, double c, double d, double e, double f)
    { A = a; B = b; C = c; D = d; E = e; F = f; }

    public static Transform2D Translate(double tx, double ty) => new(1, 0, 0, 1, tx, ty);
    public static Transform2D Scale(double sx, double sy) => new(sx, 0, 0, sy, 0, 0);
    public static Transform2D Rotate(double radians)
    {
        double cos = Math.Cos(radians), sin = Math.Sin(radians);
        // Columns (cos, sin) and (-sin, cos) turn positive angles counter-clockwise: π/2 maps
        // (1,0) to (0,1).
        return new Transform2D(cos, sin, -sin, cos, 0, 0);
    }

    public Pt Apply(Pt p) => new(A * p.X + C * p.Y + E, B * p.X + D * p.Y + F);

    /// <summary>Returns the transform that applies <paramref name="inner"/> first, then this one.</summary>
    public Transform2D Compose(Transform2D inner) => new(
        A * inner.A + C * inner.B, B * inner.A + D * inner.B,
        A * inner.C + C * inner.D, B * inner.C + D * inner.D,
        A * inner.E + C * inner.F + E, B * inner.E + D * inner.F + F);

    public static readonly Transform2D Identity = new(1, 0, 0, 1, 0, 0);
}
