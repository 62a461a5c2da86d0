/*
 * Mesh basics shared by the STL, OBJ and 3MF readers and the mesh renderer: a 3-D vector,
 * a triangle, and a triangle soup that tracks whether it holds any finite point.
 */
namespace LandeNia.Preview.Mesh;

/// <summary>A point or direction in model space.</summary>
public readonly record struct Vec3(double X, double Y, double Z)
{
    public static Vec3 operator -(Vec3 a, Vec3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

    public Vec3 Cross(Vec3 o) => new(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);

    /// <summary>Unit-length copy; a zero vector stays zero.</summary>
    public Vec3 Normalized()
    {
        double length = Math.Sqrt(X * X + Y * Y + Z * Z);
        return length > 1e-12 ? new(X / length, Y / length, Z / length) : this;
    }
}

/// <summary>One face of a mesh.</summary>
public readonly record struct Triangle(Vec3 A, Vec3 B, Vec3 C);

/// <summary>A triangle soup; <see cref="HasBounds"/> turns true once a finite point was included.</summary>
public abstract class MeshModel
{
    public List<Triangle> Triangles { get; } = new();

    public bool HasBounds { get; private set; }

    public void Add(Vec3 a, Vec3 b, Vec3 c)
    {
        Triangles.Add(new Triangle(a, b, c));
        Include(a);
        Include(b);
        Include(c);
    }

    public void Include(Vec3 v)
    {
        if (double.IsFinite(v.X) && double.IsFinite(v.Y) && double.IsFinite(v.Z)) HasBounds = true;
    }
}
