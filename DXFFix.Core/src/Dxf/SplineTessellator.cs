/*
 * Evaluates a B-spline or NURBS curve into a polyline. Tessellate reads a DxfSpline's fields and
 * hands them to TessellateRaw. TessellateRaw checks the knot count, stores control points in
 * weighted form and samples the parameter range evenly. Each sample is evaluated by DeBoor after
 * FindSpan has located its knot span. Layouts that fail the check fall back to fit points or to
 * the raw control points.
 */
using IxMilia.Dxf;
using IxMilia.Dxf.Entities;

namespace DXFFix.Core.Dxf;

/// <summary>
/// NURBS evaluation via de Boor's algorithm, including rational weights.
/// Only the parameter range [knots[p], knots[n+1]] is evaluated, independent
/// of any leading/trailing padding knots.
/// </summary>
public static class SplineTessellator
{
    public static IReadOnlyList<Pt> Tessellate(DxfSpline spline, int samplesPerSpan = 12)
    {
        return TessellateRaw(
            spline.DegreeOfCurve,
            spline.ControlPoints.Select(c => (Pt.From(c.Point), c.Weight)).ToList(),
            spline.KnotValues,
            spline.FitPoints.Select(Pt.From).ToList(),
            spline.IsRational,
            samplesPerSpan);
    }

    /// <summary>
    /// Generic evaluation used for both DxfSpline entities and hatch
    /// boundary spline edges, which use the same knot/control layout but a
    /// different container type.
    /// </summary>
    public static IReadOnlyList<Pt> TessellateRaw(
        int degree, IReadOnlyList<(Pt Point, double Weight)> control, IEnumerable<double> knots,
        IReadOnlyList<Pt> fit, bool rational, int samplesPerSpan = 12)
    {
        int n = control.Count - 1;
        double[] U = knots.ToArray();

        // A valid layout has control count + degree + 1 knots: 4 control points of degree 3 need
        // 8.
        bool structurallyValid = degree >= 1 && control.Count > degree && U.Length == n + degree + 2;
        if (!structurallyValid)
            return fit.Count > 0 ? fit.ToList() : control.Select(c => c.Point).ToList();

        // Weights are used when the curve is flagged rational or when any weight is other than 0
        // or 1; a zero weight is then treated as 1.
        bool rat = rational || control.Any(c => c.Weight != 0 && c.Weight != 1);

        var px = new double[control.Count];
        var py = new double[control.Count];
        var pw = new double[control.Count];
        for (int i = 0; i < control.Count; i++)
        {
            double w = rat ? (control[i].Weight == 0 ? 1.0 : control[i].Weight) : 1.0;
            // Coordinates are multiplied by the weight so DeBoor can blend x, y and w alike;
            // dividing by w afterwards returns to plane coordinates.
            px[i] = control[i].Point.X * w;
            py[i] = control[i].Point.Y * w;
            pw[i] = w;
        }

        double uStart = U[degree];
        double uEnd = U[n + 1];
        if (uEnd - uStart <= 1e-12) return control.Select(c => c.Point).ToList();

        // Spans times samplesPerSpan, clamped to 24..4000: 4 points of degree 3 give one span and
        // 12 samples, raised to 24, so 25 points.
        int total = Math.Clamp((n + 1 - degree) * samplesPerSpan, 24, 4000);
        var result = new List<Pt>(total + 1);
        for (int s = 0; s <= total; s++)
        {
            // The last sample is set to uEnd exactly so that rounding cannot stop it short.
            double t = s == total ? uEnd : uStart + (uEnd - uStart) * s / total;
            var (x, y, w) = DeBoor(n, degree, U, px, py, pw, t);
            result.Add(new Pt(x / w, y / w));
        }
        return result;
    }

    /// <summary>De Boor evaluation of a NURBS curve at parameter t (weighted form).</summary>
    private static (double X, double Y, double W) DeBoor(
        int n, int p, double[] u, double[] px, double[] py, double[] pw, double t)
    {
        // k satisfies u[k] ≤ t < u[k+1], and only control points k-p through k affect the point at
        // t.
        int k = FindSpan(n, p, t, u);

        var dx = new double[p + 1];
        var dy = new double[p + 1];
        var dw = new double[p + 1];
        for (int j = 0; j <= p; j++)
        {
            int idx = k - p + j;
            dx[j] = px[idx];
            dy[j] = py[idx];
            dw[j] = pw[idx];
        }

        for (int r = 1; r <= p; r++)
        {
            // j runs downward so that dx[j-1] still holds the previous level when dx[j] is updated
            // in place.
            for (int j = p; j >= r; j--)
            {
                int i = j + k - p;
                double den = u[i + p - r + 1] - u[i];
                // A zero-length knot interval, from repeated knots, gives alpha 0 instead of a
                // division by zero.
                double alpha = den > 0 ? (t - u[i]) / den : 0;
                dx[j] = (1 - alpha) * dx[j - 1] + alpha * dx[j];
                dy[j] = (1 - alpha) * dy[j - 1] + alpha * dy[j];
                dw[j] = (1 - alpha) * dw[j - 1] + alpha * dw[j];
            }
        }

        return (dx[p], dy[p], dw[p] == 0 ? 1 : dw[p]);
    }

    private static int FindSpan(int n, int p, double t, double[] u)
    {
        // A t at or beyond the end maps to the last span n, so uEnd stays evaluable; a t at or
        // before the start maps to span p.
        if (t >= u[n + 1]) return n;
        if (t <= u[p]) return p;

        int lo = p, hi = n + 1;
        int mid = (lo + hi) / 2;
        // Binary search over [p, n+1] until u[mid] ≤ t < u[mid+1].
        while (t < u[mid] || t >= u[mid + 1])
        {
            if (t < u[mid]) hi = mid; else lo = mid;
            mid = (lo + hi) / 2;
        }
        return mid;
    }
}
