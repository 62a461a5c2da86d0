namespace DXFFix.Core.Dxf;

/// <summary>
/// Localiza entidades geométricas superpuestas duplicadas — p. ej. dos polilíneas encimadas que al
/// cortar el perímetro forman zonas delimitadas por trazos internos.
///
/// Se comparan tipo, cierre, longitud y caja envolvente, y luego por muestreo: los puntos de cada
/// entidad caen sobre la otra, y viceversa.
/// </summary>
public static class DuplicateFinder
{
    /// <summary>Por cada primitiva: true si es una réplica exacta de otra de índice menor (se conserva la primera de cada grupo).</summary>
    public static bool[] Flags(IReadOnlyList<Primitive> prims, Diagnostics.Tolerances tol)
    {
        var n = prims.Count;
        var dup = new bool[n];
        // Earlier indices win: the first member of each group stays unflagged and all later
        // matches are flagged.
        for (var i = 0; i < n; i++)
        {
            if (dup[i])
            {
                continue;                                    // ya es réplica de otra (la más antigua del grupo)
            }

            for (var j = i + 1; j < n; j++)
            {
                // Already-flagged items are skipped so each duplicate is attributed to a single
                // keeper.
                if (!dup[j] && AreDuplicates(prims[i], prims[j], tol))
                {
                    dup[j] = true;
                }
            }
        }

        return dup;
    }

    private static bool AreDuplicates(Primitive a, Primitive b, Diagnostics.Tolerances tol)
    {
        // Different kinds or open versus closed never match, so a closed polyline and the same
        // shape left open are kept.
        if (a.Kind != b.Kind || a.Closed != b.Closed)
        {
            return false;
        }

        // 1) Longitudes parecidas (ambos pueden estar orientados en distinto sentido → no se usa el punto de inicio).
        double la = a.Length, lb = b.Length;
        // Lengths may differ by 1.5% of the longer, or tol.Micro if larger; e.g. 100 and 101.4
        // still pass.
        if (Math.Abs(la - lb) > Math.Max(tol.Micro, 0.015 * Math.Max(la, lb)))
        {
            return false;
        }

        // Exigimos que sean casi la misma entidad: distinta forma pero similar extensión se trata distinto.
        var closeTol = Math.Max(tol.MatchTol, 0.004 * Math.Max(Diagonal(a), Diagonal(b)));

        // 2) Centro y tamaño de la caja envolvente dentro de la holgura.
        var slack = closeTol * 4.0 + 0.5;
        var ca = Center(a);
        var cb = Center(b);
        var sa = Size(a);
        var sb = Size(b);
        if (Math.Abs(ca.X - cb.X) > slack || Math.Abs(ca.Y - cb.Y) > slack
            || Math.Abs(sa.X - sb.X) > slack || Math.Abs(sa.Y - sb.Y) > slack)
        {
            return false;
        }

        // 3) Los puntos muestreados de cada uno quedan sobre la geometría del otro.
        return Covers(a, b, closeTol) && Covers(b, a, closeTol);
    }

    private static Pt Center(Primitive p) => new((p.Min.X + p.Max.X) / 2.0, (p.Min.Y + p.Max.Y) / 2.0);
    private static Pt Size(Primitive p) => new(p.Max.X - p.Min.X, p.Max.Y - p.Min.Y);
    private static double Diagonal(Primitive p) => Math.Sqrt((p.Max.X - p.Min.X) * (p.Max.X - p.Min.X) + (p.Max.Y - p.Min.Y) * (p.Max.Y - p.Min.Y));

    /// <summary>El 90% de los puntos de <paramref name="a"/> están a ≤ tol de algún segmento de <paramref name="b"/>.</summary>
    private static bool Covers(Primitive a, Primitive b, double tol)
    {
        var sa = a.Samples;
        var sb = b.Samples;
        // A target with fewer than two samples has no segment to measure against.
        if (sa.Count == 0 || sb.Count < 2)
        {
            return false;
        }

        // Samples are strided to about 40 tests, e.g. 400 samples gives step 10.
        var step = Math.Max(1, sa.Count / 40);              // a lo sumo ~40 puntos (evita O(n·m) en contornos densos)
        var tol2 = tol * tol;
        int total = 0, hit = 0;
        for (var i = 0; i < sa.Count; i += step)
        {
            total++;
            var p = sa[i];
            var best = double.MaxValue;
            for (var k = 1; k < sb.Count; k++)
            {
                var d = SegmentDistanceSquared(p, sb[k - 1], sb[k]);
                if (d < best)
                {
                    best = d;
                }

                if (best <= tol2)
                {
                    break;
                }
            }

            // The closing edge from the last sample back to the first is only tested for closed
            // targets.
            if (best > tol2 && b.Closed)
            {
                best = Math.Min(best, SegmentDistanceSquared(p, sb[^1], sb[0]));    // arista de cierre de la polilínea
            }

            if (best <= tol2)
            {
                hit++;
            }
        }

        // 90% coverage tolerates a few stray samples near corners or ends.
        return hit >= 0.90 * total;
    }

    private static double SegmentDistanceSquared(Pt p, Pt a, Pt b)
    {
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        var len2 = dx * dx + dy * dy;
        // A zero-length segment collapses to its first point instead of dividing by zero.
        var t = len2 <= 0 ? 0.0 : Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2, 0.0, 1.0);
        var ex = p.X - (a.X + t * dx);
        var ey = p.Y - (a.Y + t * dy);
        return ex * ex + ey * ey;
    }
}
