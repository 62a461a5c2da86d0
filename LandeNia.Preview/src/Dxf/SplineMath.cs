/*
 * Turns NURBS spline data into a polyline by sampling evenly across the parameter domain.
 * Tessellate checks that degree, control count and knot count fit together, falling back to fit
 * points or the control polygon otherwise, and builds weighted homogeneous control coordinates.
 * Each sample goes through DeBoor, which uses FindSpan's binary search to pick the knot span and
 * blends the p + 1 control points that affect it; dividing by the blended weight gives the
 * Cartesian point.
 */
namespace LandeNia.Preview.Dxf;

/// <summary>
/// Evaluates a NURBS curve by De Boor recursion, sampling a fixed number of points per span.
/// </summary>
internal static class SplineMath
{
    public static List<Pt> Tessellate(
        int degree,
        IReadOnlyList<(Pt Point, double Weight)> control,
        IEnumerable<double> knots,
        IReadOnlyList<Pt> fit,
        bool rational,
        int samplesPerSpan = 12)
    {
        var n = control.Count - 1;
        var u = knots.ToArray();

        // A valid curve needs control count + degree + 1 knots: a cubic with four control points
        // needs 8.
        if (degree < 1 || control.Count <= degree || u.Length != n + degree + 2)
            return fit.Count > 0 ? [.. fit] : control.Select(c => c.Point).ToList();

        // NURBS sample in homogeneous coordinates: (w*x, w*y, w). B-splines = all weights 1.
        var promoteToHomogeneous = rational || control.Any(c => c.Weight != 0 && c.Weight != 1);
        var px = new double[control.Count];
        var py = new double[control.Count];
        var pw = new double[control.Count];
        for (var i = 0; i < control.Count; i++)
        {
            // A zero weight is read as 1 so no control point drops out.
            var w = promoteToHomogeneous ? (control[i].Weight == 0 ? 1.0 : control[i].Weight) : 1.0;
            px[i] = control[i].Point.X * w;
            py[i] = control[i].Point.Y * w;
            pw[i] = w;
        }

        // Example: knots [0,0,0,0,1,1,1,1] for a cubic give tMin = u[3] = 0 and tMax = u[4] = 1.
        var tMin = u[degree];
        var tMax = u[n + 1];
        if (tMax - tMin <= 1e-12) return control.Select(c => c.Point).ToList();

        // Example: four cubic control points give (4 - 3) * 12 = 12, raised to the minimum of 24,
        // so 25 points.
        var spans = Math.Clamp((n + 1 - degree) * samplesPerSpan, 24, 4000);
        var points = new List<Pt>(spans + 1);

        for (var s = 0; s <= spans; s++)
        {
            // The last sample is set to tMax exactly so rounding cannot stop short of the curve's
            // end.
            var t = s == spans ? tMax : tMin + (tMax - tMin) * s / spans;
            var (hx, hy, hw) = DeBoor(n, degree, u, px, py, pw, t);
            points.Add(new Pt(hx / hw, hy / hw));
        }
        return points;
    }

    private static (double X, double Y, double W) DeBoor(
        int n, int p, double[] u, double[] px, double[] py, double[] pw, double t)
    {
        var span = FindSpan(n, p, t, u);

        var x = new double[p + 1];
        var y = new double[p + 1];
        var w = new double[p + 1];
        for (var j = 0; j <= p; j++)
        {
            var index = span - p + j;
            x[j] = px[index];
            y[j] = py[index];
            w[j] = pw[index];
        }

        for (var r = 1; r <= p; r++)
            for (var j = p; j >= r; j--)
            {
                var idx = j + span - p;
                var denom = u[idx + p - r + 1] - u[idx];
                // Repeated knots give a zero-length interval; alpha 0 avoids dividing by it.
                var alpha = denom <= 0 ? 0.0 : (t - u[idx]) / denom;

                x[j] = (1 - alpha) * x[j - 1] + alpha * x[j];
                y[j] = (1 - alpha) * y[j - 1] + alpha * y[j];
                w[j] = (1 - alpha) * w[j - 1] + alpha * w[j];
            }

        return (x[p], y[p], w[p] == 0 ? 1.0 : w[p]);
    }

    private static int FindSpan(int n, int p, double t, double[] u)
    {
        // At the end of the domain the last span is used, since the half-open search below would
        // find none.
        if (t >= u[n + 1]) return n;
        if (t <= u[p]) return p;

        var low = p;
        var high = n + 1;
        var mid = (low + high) / 2;
        while (t < u[mid] || t >= u[mid + 1])
        {
            if (t < u[mid]) high = mid;
            else low = mid;
            mid = (low + high) / 2;
        }
        return mid;
    }
}
